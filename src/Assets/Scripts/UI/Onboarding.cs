/*
 * Runs a per-account, six-step tutorial card by polling. Update, called every frame by its owner,
 * decides whether the coach is wanted, loads the saved step when the account changes, checks the
 * current step's completion and redraws the card. A completed step is held for DoneHoldSeconds
 * with a check mark, then advances and is saved to PlayerPrefs under a key built from the account
 * id. Session event handlers set the collected and sold flags that Completed reads, and
 * ResetStepState clears them whenever the step changes. Dismiss marks the account, hides the card,
 * deletes the saved step and posts the dismissal to the server.
 */
namespace Selbevan.Client;

using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

/// <summary>Six-step new-player coach: Move → Fight → Collect → Sell →
/// Shop → More. One card, anchored top-center under the top bar,
/// dismissible. Progress is persisted per account locally and the
/// dismiss flag is sent to the server.</summary>
public class Onboarding
{
    enum Step { Move, Fight, Collect, Sell, Shop, More }
    /// <summary>
    /// Indexed by the Step value, so its order must match the enum.
    /// </summary>
    static readonly string[] Keys = { "move", "fight", "collect", "sell", "shop", "more" };
    const int StepCount = 6;
    /// <summary>
    /// Distance in world units; Completed compares it squared.
    /// </summary>
    const float MoveDistance = 80f;
    const float DoneHoldSeconds = 1.1f;

    public readonly VisualElement Root;
    readonly GameSession session;
    readonly SelbevanApp app;

    readonly VisualElement card, dot, check;
    readonly Label progress, title, text;
    readonly Button skip, gotIt;

    /// <summary>
    /// The rendered* fields cache the last drawn state so Render can skip repeated work;
    /// renderedStep = -1 forces the first draw.
    /// </summary>
    int step;
    long accountId;
    bool renderedDone;
    string renderedLocale = "";
    int renderedStep = -1;
    /// <summary>
    /// Zero means no completion hold is running; otherwise it is the unscaled time at which the
    /// step advances.
    /// </summary>
    float doneUntil;

    // Per-step memory.
    bool hasOrigin;
    double originX, originY;
    bool collected, sold;

    public Onboarding(GameSession session, SelbevanApp app)
    {
        this.session = session;
        this.app = app;

        Root = Ui.Layer("layer");
        Root.style.alignItems = Align.Center;
        Root.style.paddingTop = 148f;
        Root.style.paddingLeft = Root.style.paddingRight = Theme.SP16;
        Ui.Show(Root, false);

        card = Ui.In(K.Box("glass", "r-l"), Root);
        card.style.maxWidth = 420;
        card.style.width = Length.Percent(100);
        card.style.paddingLeft = card.style.paddingRight = Theme.SP18;
        card.style.paddingTop = Theme.SP14;
        card.style.paddingBottom = Theme.SP12;

        var row = Ui.In(K.Row(), card);
        dot = Ui.In(K.Box("no-shrink"), row);
        dot.pickingMode = PickingMode.Ignore;
        dot.style.width = dot.style.height = Theme.SP6;
        dot.style.borderTopLeftRadius = dot.style.borderTopRightRadius =
            dot.style.borderBottomLeftRadius = dot.style.borderBottomRightRadius = Theme.SP3;
        dot.style.backgroundColor = Theme.Accent;
        dot.style.marginRight = Theme.SP10;
        check = Ui.In(K.Icon("check", Theme.SP14, Theme.Success), row);
        check.style.marginRight = Theme.SP8;
        title = Ui.In(K.Text("", "t-14", "t-medium", "grow", "nowrap"), row);
        progress = Ui.In(K.Text("", "t-12", "c-muted", "ml-12", "no-shrink"), row);

        text = Ui.In(K.Text("", "t-13", "c-2", "wrap", "mt-8"), card);

        var actions = Ui.In(K.Row("mt-8"), card);
        Ui.In(K.Spacer(), actions);
        skip = new Button(Dismiss);
        skip.RemoveFromClassList("unity-button");
        Ui.In(Ui.Cls(skip, "a-link"), actions);
        skip.style.marginTop = 0;
        skip.style.fontSize = 12f;
        // Both the skip link and the got-it button end the tutorial through Dismiss.
        gotIt = Ui.In(Ui.Cls(K.Button("", Dismiss, K.Tone.Secondary, K.Size.S), "ml-8"), actions);
        skip.focusable = gotIt.focusable = false;

        PageTouch.Mark(Root);
        if (PageTouch.Phone)
        {
            PageTouch.SafePadding(Root);
            Root.style.alignItems = Align.FlexStart;
            card.style.maxWidth = 290;
            card.style.marginTop = 64;
            card.style.marginLeft = 8;
            card.style.paddingTop = Theme.SP6;
            // On phones the card ignores touches except on its buttons, which are moved into the
            // header row while the action row is hidden.
            card.pickingMode = PickingMode.Ignore;
            row.pickingMode = PickingMode.Ignore;
            skip.RemoveFromHierarchy();
            gotIt.RemoveFromHierarchy();
            row.Add(skip);
            row.Add(gotIt);
            Ui.Show(actions, false);
            text.style.marginTop = Theme.SP2;
        }

        // The flag can be set during any step, but ResetStepState clears it when a step advances,
        // so only a collect during the Collect step counts.
        session.Collected += _ => collected = true;
        session.ShopResultReceived += result =>
        {
            // A sale counts only when the reason is "ok" or empty.
            if (result.Kind == ShopActionKind.Sell && (result.Reason == "ok" || string.IsNullOrEmpty(result.Reason)))
                sold = true;
        };
    }

    /// <summary>
    /// For example, account id 42 stores its progress under "onboarding.step.42".
    /// </summary>
    static string PrefKey(long id) => "onboarding.step." + id;

    bool Wanted
    {
        get
        {
            var account = session.Account;
            // The coach is wanted only while playing, with a known account that has not dismissed
            // it and has chosen a faction.
            return session.Phase == SessionPhase.Playing &&
                account != null && !account.onboarding_dismissed &&
                !string.IsNullOrEmpty(account.faction_id);
        }
    }

    public void Update()
    {
        if (!Wanted)
        {
            if (Root.style.display != DisplayStyle.None) Ui.Show(Root, false);
            // Clearing the id on logout forces the saved step to be reloaded at the next login,
            // even for the same account.
            if (session.Phase == SessionPhase.LoggedOut) accountId = 0;
            return;
        }

        if (accountId != session.Account.id)
        {
            accountId = session.Account.id;
            // Clamping keeps bad stored values in range: a saved 9 becomes 5, and a missing key
            // gives 0.
            step = Mathf.Clamp(PlayerPrefs.GetInt(PrefKey(accountId), 0), 0, StepCount - 1);
            ResetStepState();
        }

        // While the hold runs, completion is not re-checked; once it expires the step advances by
        // one and is saved.
        if (doneUntil > 0f)
        {
            if (Time.unscaledTime >= doneUntil)
            {
                doneUntil = 0f;
                step++;
                PlayerPrefs.SetInt(PrefKey(accountId), step);
                ResetStepState();
            }
        }
        else if (step < (int)Step.More && Completed((Step)step))
        {
            doneUntil = Time.unscaledTime + DoneHoldSeconds;
        }

        // The card is hidden behind overlays and while the ship is dead, but progress checks and
        // Render still run.
        Ui.Show(Root, !app.OverlayOpen && session.SelfAlive);
        Render();
    }

    void ResetStepState()
    {
        hasOrigin = false;
        collected = sold = false;
    }

    bool Completed(Step current)
    {
        switch (current)
        {
            case Step.Move:
                // The first call on a live ship records the origin and returns false. Later calls
                // compare squared distance, so moving 60 and 60 gives 7200 ≥ 6400 and completes
                // the step.
                if (!session.HasSelf || !session.SelfAlive) return false;
                if (!hasOrigin)
                {
                    hasOrigin = true;
                    originX = session.Self.X;
                    originY = session.Self.Y;
                    return false;
                }
                var dx = session.Self.X - originX;
                var dy = session.Self.Y - originY;
                return dx * dx + dy * dy >= MoveDistance * MoveDistance;
            case Step.Fight:
                // Needs a selected target and either weapon firing in the same frame.
                return session.TargetId != 0 && (session.Firing || session.Firing2);
            case Step.Collect:
                // Already carrying cargo also completes this step, even without a new collect
                // event.
                return collected || session.Player != null && GameSession.CargoUnits(session.Player) > 0;
            case Step.Sell:
                return sold;
            case Step.Shop:
                return app.Deck.IsOpen && app.Deck.CurrentId == "shop";
        }
        return false;
    }

    void Render()
    {
        bool done = doneUntil > 0f;
        // Rebuilds the text only when the step, the done state or the locale has changed.
        if (renderedStep == step && renderedDone == done && renderedLocale == I18n.Locale) return;
        renderedStep = step;
        renderedDone = done;
        renderedLocale = I18n.Locale;

        bool more = step == (int)Step.More;
        var key = "ui.onboarding." + Keys[step];
        title.text = I18n.T(key + ".title");
        // On touch devices a ".touch" text variant is used when the locale defines one.
        text.text = I18n.T(SelbevanApp.Touch && I18n.Has(key + ".touch") ? key + ".touch" : key + ".text");
        // For example, step index 2 shows "3 / 6".
        progress.text = (step + 1) + " / " + StepCount;

        Ui.Show(dot, !done);
        Ui.Show(check, done);

        skip.text = I18n.T("ui.onboarding.skip");
        // The last step swaps the skip link for the got-it button.
        Ui.Show(skip, !more);

        K.SetButtonText(gotIt, I18n.T("onboarding.gotIt"));
        Ui.Show(gotIt, more);
    }

    async void Dismiss()
    {
        var acc = session.Account;
        // Returns without sending anything when there is no account or it is already dismissed.
        if (acc == null || acc.onboarding_dismissed) return;

        // Setting the flag locally first makes Wanted false on the next Update, before the server
        // replies.
        acc.onboarding_dismissed = true;
        Ui.Show(Root, false);
        PlayerPrefs.DeleteKey(PrefKey(acc.id));
        await session.Api.PostJson("/api/onboarding-dismissed", "");
    }
}
