/*
 * Shows a full-screen scrim when the session raises Died, and hides it again on Respawned or
 * whenever the phase leaves Playing. OnDied fills in the title, the cargo line and the respawn
 * deadline. Update, which the owner must call every frame, then redraws the countdown number and
 * the ring from the unscaled clock while the root is visible.
 */
namespace Selbevan.Client;

using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

/// <summary>Full-screen scrim on death: legible message, the respawn
/// countdown ring (timed from the sector's respawn delay), and the
/// reminder that money is unaffected.</summary>
public class DeathOverlay
{
    public readonly VisualElement Root;
    readonly GameSession session;
    readonly Label title, lost, seconds;
    readonly RingMeter ring;
    /// <summary>
    /// respawnAt is a deadline on Time.unscaledTime; respawnTotal is the ring's denominator and
    /// starts at 5 seconds.
    /// </summary>
    float respawnAt, respawnTotal = 5f;

    public DeathOverlay(GameSession session)
    {
        this.session = session;

        Root = K.Box("k-scrim");
        // The scrim element itself takes no pointer events.
        Root.pickingMode = PickingMode.Ignore;

        var col = Ui.In(K.Col("center"), Root);
        col.style.alignItems = Align.Center;

        // Countdown ring.
        var ringHolder = Ui.In<VisualElement>(K.Box(), col);
        ringHolder.style.width = ringHolder.style.height = 132f;
        ringHolder.style.alignItems = Align.Center;
        ringHolder.style.justifyContent = Justify.Center;
        ring = Ui.In(new RingMeter(132f), ringHolder);
        // Absolute positioning lets the seconds label sit centred on top of the ring inside the
        // same 132-pixel holder.
        ring.style.position = Position.Absolute;
        seconds = Ui.In(K.Text("", "t-40", "t-light"), ringHolder);

        title = Ui.In(K.Text("", "t-30", "t-light", "mt-24"), col);
        lost = Ui.In(K.Text("", "c-2", "wrap", "center-text", "mt-8"), col);
        lost.style.maxWidth = 460f;
        Ui.In(K.Text(I18n.T("death.moneySafe"), "c-credits", "mt-8"), col);

        if (PageTouch.Phone)
        {
            PageTouch.SafePadding(Root, 12f);
            Ui.Cls(title, "wrap", "center-text");
            title.style.maxWidth = lost.style.maxWidth = Length.Percent(92);
        }

        Ui.Show(Root, false);

        session.Died += OnDied;
        session.Respawned += () => Ui.Show(Root, false);
        session.PhaseChanged += () =>
        {
            if (session.Phase != SessionPhase.Playing) Ui.Show(Root, false);
        };
    }

    void OnDied(long lostCargo, string killer)
    {
        // A danger-zone death cause takes precedence over a killer name, and an empty killer falls
        // back to the generic title.
        title.text = session.LastDeathCause == "danger_zone" ? I18n.T("death.titleHazard") :
            string.IsNullOrEmpty(killer) ? I18n.T("death.title") : I18n.T("death.titleKilledBy", ("killer", killer));
        lost.text = lostCargo > 0 ? I18n.T("death.lostCargo", ("count", lostCargo)) : I18n.T("death.noCargoLost");
        // A missing Welcome or a non-positive RespawnSeconds falls back to 5, so a delay of 8
        // gives an 8-second countdown.
        respawnTotal = session.Welcome != null && session.Welcome.RespawnSeconds > 0 ? (float)session.Welcome.RespawnSeconds : 5f;
        // Unscaled time keeps the countdown independent of Time.timeScale.
        respawnAt = Time.unscaledTime + respawnTotal;
        Ui.Show(Root, true);
    }

    public void Update()
    {
        if (Root.style.display == DisplayStyle.None) return;
        var remaining = Mathf.Max(0f, respawnAt - Time.unscaledTime);
        // Rounding up means 4.2 seconds left shows "5", and the display only reaches "0" at the
        // deadline.
        seconds.text = Mathf.CeilToInt(remaining).ToString();
        // Fill is the elapsed fraction: with a total of 5 and 2 seconds remaining, 1 - 2/5 = 0.6.
        ring.Set(1f - remaining / respawnTotal);
    }
}
