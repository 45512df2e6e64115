using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    // The command launcher (Ctrl+K / Cmd+K): find any page, command or app
    // and run it without touching the keyboard's hotkeys. Contextual: while
    // docked, station actions (sell, repairs) become commands; when a portal is
    // targeted, "enter portal" appears. Type to filter, Enter to run the top
    // result, Esc or Ctrl+K to close.
    public class Launcher
    {
        public readonly VisualElement Root;   // Full-screen veil; click outside closes

        private readonly GameSession session;
        private readonly SelbevanApp app;
        private readonly TextField search;
        private readonly VisualElement hits;
        private readonly VisualElement apps;
        private bool open;

        // On phones the launcher is the hub overlay (app grid); the text input
        // and keyboard shortcuts are desktop niceties there.
        private static bool Phone => SelbevanApp.Device == DeviceClass.Phone;

        // Whether the launcher/hub overlay is up (the desktop keeps its own
        // flag; the phone hub is the deck's).
        public bool IsOpen => Phone ? app.Deck != null && app.Deck.HubOpen : open;

        /// <summary>
        /// Builds the veil, the search panel, the result list and the app grid. The veil starts
        /// hidden.
        /// </summary>
        public Launcher(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;

            Root = K.Box("veil");
            if (SelbevanApp.Touch) Ui.Cls(Root, "touch", Phone ? "phone" : "tablet");
            Ui.Show(Root, false);
            // Only clicks on the veil itself close it; clicks inside the panel have another
            // target.
            Root.RegisterCallback<ClickEvent>(evt => { if (evt.target == Root) Close(); });

            VisualElement panel = Ui.In(K.Box("l-panel", "glass"), Root);
            search = new TextField { maxLength = 60 };
            Ui.In(Ui.Cls(search, "l-search"), panel);
            search.textEdition.placeholder = I18n.T("ui.search");
            search.RegisterValueChangedCallback(_ => Render());
            // Registered in the trickle-down phase so Enter, Escape and Tab are handled before the
            // text field reacts to them. Enter with no match does nothing, and Tab closes instead
            // of moving focus.
            search.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
                {
                    evt.StopPropagation();   // A newline would shift focus
                    if (results.Count > 0) { Run(results[0].Run); }
                }
                else if (evt.keyCode == KeyCode.Escape || evt.keyCode == KeyCode.Tab)
                {
                    evt.StopPropagation();
                    Close();
                }
            }, TrickleDown.TrickleDown);

            hits = Ui.In(K.Box(), panel);
            hits.style.paddingTop = 6;
            apps = Ui.In(K.Box("l-apps"), panel);
        }

        // Desktop: the search input, focused ("/ commands"). Phone: the app hub.
        public void Open()
        {
            // On phones the open flag is never set; IsOpen follows the deck hub instead.
            if (Phone) { app.Deck.OpenHub(); return; }

            open = true;
            Ui.Show(Root, true);
            search.value = "";
            Render();
            session.ReleaseAllFiring();   // Typing "d…" must not arm the weapon
            // Touch devices get no focus. Elsewhere, focus follows 30 ms later.
            if (!SelbevanApp.Touch) { search.schedule.Execute(() => search.Focus()).StartingIn(30); }
        }

        public void Close()
        {
            if (Phone) { if (app.Deck != null && app.Deck.HubOpen) { app.Deck.Close(); } return; }
            // Repeated calls on the desktop do nothing.
            if (!open) { return; }
            open = false;
            Ui.Show(Root, false);
            app.BlurText();
        }

        private void Run(Action action)
        {
            // Closing first means the blur in Close happens before the action, so any focus the
            // action sets is kept.
            Close();
            action();
        }

        private readonly List<(string Label, string Hint, string Icon, Action Run)> results = new();

        // Rebuilds the result list from the query (matched against `Candidates`).
        private void Render()
        {
            // Matching is a case-insensitive substring test on the label only; hints are not
            // searched.
            string query = (search.value ?? "").Trim().ToLowerInvariant();
            results.Clear();
            hits.Clear();
            apps.Clear();

            if (query.Length > 0)
            {
                foreach (var c in Candidates())
                {
                    if (c.Label.ToLowerInvariant().Contains(query)) { results.Add(c); }
                }
                // Only six rows show, but results keeps every match. Enter runs results[0], which
                // is the highlighted first row.
                for (int i = 0; i < results.Count && i < 6; i++)
                {
                    var hit = results[i];
                    var row = Ui.In(Ui.Cls(new Button(() => Run(hit.Run)), "l-hit"), hits);
                    row.RemoveFromClassList("unity-button");   // UI Toolkit default
                    if (i == 0) { row.AddToClassList("l-hit--on"); }   // Top match; Enter runs it
                    Ui.In(K.Icon(hit.Icon, 18, Theme.TextSecondary), row);
                    Ui.In(K.Text(hit.Label, "grow", "ml-12"), row);
                    if (!string.IsNullOrEmpty(hit.Hint)) { Ui.In(K.Text(hit.Hint, "c-credits", "t-medium"), row); }
                    if (i == 0 && !SelbevanApp.Touch) { Ui.In(K.Key("↵"), row).style.marginLeft = 10; }
                }
                if (results.Count == 0) { Ui.In(K.Text(I18n.T("ui.noResults"), "c-muted", "pad-12"), hits); }
                return;
            }

            // Empty query: every page as an app (the dock's "all apps" lens).
            foreach (var page in app.Deck.Pages)
            {
                if (!page.Available) { continue; }
                string id = page.Id;
                var tile = Ui.In(Ui.Cls(new Button(() => Run(() => app.OpenPage(id))), "l-app"), apps);
                tile.RemoveFromClassList("unity-button");   // UI Toolkit default
                Ui.In(K.Icon(page.Icon, 22, Theme.TextSecondary), tile);
                Ui.In(K.Text(I18n.T("ui.page." + id), "l-app__label"), tile);
                if (page.Hotkey.Length > 0 && !SelbevanApp.Touch)
                { Ui.In(Ui.Cls(K.Key(page.Hotkey), "l-app__key"), tile); }
            }
        }

        // Everything the player can run right now. Pages are always available;
        // station actions only exist while docked; portals only while targeted.
        private IEnumerable<(string Label, string Hint, string Icon, Action Run)> Candidates()
        {
            // Candidate order is the ranking. Pages come first, so a matching page label wins
            // Enter over a command.
            foreach (var page in app.Deck.Pages)
            {
                if (!page.Available) { continue; }
                string id = page.Id;
                yield return (I18n.T("ui.page." + id), "", page.Icon, () => app.OpenPage(id));
            }

            PlayerState player = session.Player;
            if (player != null && player.AtStation)
            {
                // Selling is offered only with cargo aboard, with the estimate as the hint.
                if (GameSession.CargoUnits(player) > 0)
                {
                    // The label reuses the sell text with an empty amount and its separator
                    // stripped, since the amount shows as the hint.
                    yield return (I18n.T("actions.sellFor", ("proceeds", "")).Replace(" · ", "").Trim(),
                        I18n.Number(session.SellEstimate()), "wallet", () => session.Shop(new ShopAction { Kind = ShopActionKind.Sell }));
                }
                foreach (var (kind, labelKey) in new[]
                {
                    (ShopActionKind.RepairHull, "stationServices.hull"),
                    (ShopActionKind.RepairShield, "stationServices.shield"),
                    (ShopActionKind.RepairEnergy, "stationServices.energy"),
                })
                {
                    long cost = session.RepairPrice(kind);
                    // A repair priced at zero or less is left out.
                    if (cost > 0)
                    {
                        yield return (I18n.T(labelKey) + " — " + I18n.T("stationServices.repairFor", ("price", "")).Replace(" · ", "").Trim(),
                            I18n.Number(cost), "settings", () => session.Shop(new ShopAction { Kind = kind }));
                    }
                }
                long overhaul = session.OverhaulPrice();
                if (overhaul > 0)
                {
                    yield return (I18n.T("ui.repairAll"), I18n.Number(overhaul), "settings",
                        () => session.Shop(new ShopAction { Kind = ShopActionKind.RepairOverhaul }));
                }
                // Resupply is offered whenever docked, with no price check here.
                yield return (I18n.T("stationServices.resupply"), "", "package",
                    () => session.Shop(new ShopAction { Kind = ShopActionKind.ResupplyAmmo }));
            }

            if (app.Hud.CurrentPortalId.Length > 0)
            {
                yield return (I18n.T("portal.enter"), "", "chevron-up", () => session.EnterPortal(app.Hud.CurrentPortalId));
            }

            yield return (I18n.T("actions.nextTarget"), "", "crosshair", () => session.CycleTarget());
            // Hotkey hints show only on non-touch devices.
            yield return (I18n.T("ui.pause.title"), SelbevanApp.Touch ? "" : "Esc", "settings", () => app.Pause.Open());
            yield return (I18n.T("ui.feedback"), "", "message-square", () => app.Feedback.Open());
            if (app.Admin.Available)
            {
                yield return (I18n.T("ui.adminConsole"), SelbevanApp.Touch ? "" : "P", "terminal", () => app.Admin.Open());
            }
            yield return (I18n.T("ui.logout"), "", "log-out", () => SelbevanApp.Instance.Logout());
        }
    }
}
