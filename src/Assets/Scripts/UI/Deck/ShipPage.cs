using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public class ShipPage : DeckPage
    {
        public override string Id => "ship";
        public override string Icon => "shield";
        public override string Hotkey => "I";

        private static readonly ModuleKind[] Kinds = { ModuleKind.Laser, ModuleKind.Shield, ModuleKind.Engine, ModuleKind.Repair };
        /// <summary>
        /// The order here is the swipe order.
        /// </summary>
        private static readonly string[] TabIds = { "loadout", "hangar", "modules", "extras" };

        // Width of the panel that sits beside the ship on wide screens.
        private const float SideWidth = 520;

        /// <summary>
        /// An empty armed id means nothing is armed. The same holds for the other armed id.
        /// </summary>
        private string tab = "loadout";
        private string yardShipId = "";
        private string sellArmedId = "";
        private string switchArmedId = "";
        private string notice = "";
        private readonly PriceUi.Choices choices = new PriceUi.Choices();
        private readonly PriceUi.Arming arming = new PriceUi.Arming();

        // The rename box is the one place on this page that holds state while the
        // user types. Every push leads to a Refresh, which would throw the text
        // away and steal the caret. So while that box is focused a Refresh is
        // set aside, and applied shortly after focus leaves unless something
        // made a newer screen of its own meanwhile.
        private KInput renameInput;

        // What the box holds, kept on the page rather than read back from the
        // widget: every rebuild recreates the box. It is remembered against the
        // ship it names, so one ship's draft does not reappear under another.
        private string renameDraft;
        private string renameDraftShip = "";

        /// <summary>
        /// Set when a Refresh was set aside while the rename box held focus. It is cleared by the
        /// next Refresh that actually runs.
        /// </summary>
        private bool refreshMissed;

        // The server's answer is shown for a few seconds, held as an absolute time.
        private bool noticeError;
        /// <summary>
        /// Compared against Time.unscaledTime, so the notice expires on schedule even when the
        /// game's time scale is paused or slowed.
        /// </summary>
        private float noticeUntil;

        public ShipPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            desk = ShopDesk.For(session);
            desk.Answered += OnAnswered;
            // Pushed changes rebuild only the visible page; a hidden page is rebuilt by Show.
            desk.Changed += () => { if (Showing) Refresh(); };

            // Stacked is read once here, so the swipe is only hooked when the layout is already
            // stacked when the page is built.
            if (Stacked)
                Swipe(Root, dir =>
                {
                    // Nothing changes when the step gives back the current tab. Any other move
                    // disarms both confirmations, so an armed button on one tab cannot be
                    // confirmed from another.
                    var next = StepId(TabIds, tab, dir);
                    if (next == tab) return;
                    tab = next;
                    sellArmedId = "";
                    switchArmedId = "";
                    Rebuild();
                });
        }

        private static bool Stacked => Narrow || Tall;

        private bool Showing => App.Deck != null && App.Deck.IsOpen && App.Deck.CurrentId == Id;

        private void Send(ShopAction action, string name = "", Currency currency = Currency.Money)
        {
            // When the desk refuses the action, the current notice stays and no deadline is
            // scheduled.
            if (!desk.Send(action, Id, name, currency)) return;
            // A fresh answer replaces the old one outright.
            noticeUntil = 0;
            // The server speaks by push, but the relay that would carry it can
            // drop the request and never say so. The deadline turns the
            // indefinite wait into a retry; a real answer arrives in a round
            // trip and cancels it, so it only ever names a lapsed attempt.
            Root.schedule.Execute(desk.Expire).StartingIn(6100);
        }

        private readonly ShopDesk desk;

        private void OnAnswered(ShopDesk.Ticket ticket, ShopResult result)
        {
            // Answers to tickets raised by other pages are left for those pages to show.
            if (ticket.Owner != Id) return;

            notice = PriceRules.Describe(ticket, result);
            noticeError = !ShopDesk.IsOk(result);
            noticeUntil = Time.unscaledTime + 4f;
            // After a successful rename the box goes back to the ship's name.
            if (ShopDesk.IsOk(result) && result.Kind == ShopActionKind.RenameShip) renameDraft = null;
            // Any confirmation still armed is dropped, so a click after the answer starts a new
            // confirmation rather than completing an old one.
            arming.Clear();
            sellArmedId = "";
            switchArmedId = "";

            // Notice and armings are updated even while hidden, so the next Show rebuilds with
            // them.
            if (!Showing) return;
            Rebuild();
            // The notice ends 4 s after the answer; this check runs 4.2 s after it, so the notice
            // is gone by then. If a newer answer has pushed noticeUntil further out, the time test
            // fails and that notice is left for its own check.
            Root.schedule.Execute(() => { if (Showing && Time.unscaledTime >= noticeUntil) Refresh(); }).StartingIn(4200);
        }

        public override void Show()
        {
            sellArmedId = "";
            switchArmedId = "";
            Rebuild();
        }

        /// <summary>
        /// Dropping the box reference first makes RenameFocused report false, so a tab switch, a
        /// row click or an answer always rebuilds, even while the rename box has focus. Only pushes
        /// that call Refresh directly are set aside.
        /// </summary>
        private void Rebuild()
        {
            renameInput = null;
            Refresh();
        }

        private bool RenameFocused()
        {
            // A box whose panel is null has been removed by a rebuild. That stale reference must
            // not count as focus, or every later Refresh would be set aside.
            if (renameInput == null || renameInput.Field.panel == null) return false;
            // Focus usually sits on an inner element of the field rather than the field itself, so
            // the walk climbs the parents until it finds the field or runs out.
            for (var e = Root.focusController?.focusedElement as VisualElement; e != null; e = e.parent)
                if (e == renameInput.Field) return true;
            return false;
        }

        // ---- data ---------------------------------------------------------

        private ShipTypeInfo Ship(string id)
        {
            foreach (var s in Session.Catalogue.Ships) if (s.Id == id) return s;
            return null;
        }

        private ModuleInfo Module(string id)
        {
            foreach (var m in Session.Catalogue.Modules) if (m.Id == id) return m;
            return null;
        }

        private ShipRefitInfo Refit(string shipId)
        {
            foreach (var r in Session.Player.ShipRefits) if (r.ShipTypeId == shipId) return r;
            return null;
        }

        private string ShipName(ShipTypeInfo ship)
        {
            var refit = Refit(ship.Id);
            // A refit with an empty display name still shows the catalogue name.
            return refit != null && !string.IsNullOrEmpty(refit.DisplayName)
                ? refit.DisplayName
                : I18n.Def("ships", ship.NameKey);
        }

        private DesignInfo SelectedDesign(string shipId)
        {
            // Takes the first selection for this ship whose design the catalogue still has. A
            // selection naming a missing design is passed over.
            foreach (var sel in Session.Player.SelectedDesigns)
            {
                if (sel.ShipTypeId != shipId) continue;
                foreach (var d in Session.Catalogue.Designs) if (d.Id == sel.DesignId) return d;
            }
            return null;
        }

        /// <summary>Base ships carry no extra slots; yard upgrades add some, per kind.</summary>
        private static int ExtraSlots(ShipRefitInfo refit, ModuleKind kind)
        {
            if (refit == null) return 0;
            switch (kind)
            {
                case ModuleKind.Laser:  return refit.ExtraLaserSlots;
                case ModuleKind.Shield: return refit.ExtraShieldSlots;
                case ModuleKind.Engine: return refit.ExtraEngineSlots;
                // Every kind other than laser, shield or engine is read as repair.
                default:                return refit.ExtraRepairSlots;
            }
        }

        /// <summary>What the ship can take per kind, slot upgrades included -
        /// the same count the server enforces.</summary>
        private int SlotsFor(ShipTypeInfo ship, ModuleKind kind)
        {
            int baseSlots;
            switch (kind)
            {
                case ModuleKind.Laser:  baseSlots = ship.LaserSlots; break;
                case ModuleKind.Shield: baseSlots = ship.ShieldSlots; break;
                case ModuleKind.Engine: baseSlots = ship.EngineSlots; break;
                default:                baseSlots = ship.RepairSlots; break;
            }
            // For example, 2 base laser slots plus 1 bought extra gives 3.
            return baseSlots + ExtraSlots(Refit(ship.Id), kind);
        }

        /// <summary>All tiers of one kind, each weakest first. Tiers of different
        /// technology are different modules (EnergyRules.Family), never "the same
        /// effect in another level".</summary>
        private List<ModuleInfo> Tiers(ModuleKind kind)
        {
            var list = new List<ModuleInfo>();
            foreach (var m in Session.Catalogue.Modules)
                if (m.Kind == kind) list.Add(m);
            // Orders by family ordinal first, then by level. For example, family A levels 1 and 2
            // come before family B level 1. List.Sort is not stable, so two entries with the same
            // family and level have no fixed order.
            list.Sort((a, b) => EnergyRules.Family(a) == EnergyRules.Family(b)
                ? a.Level.CompareTo(b.Level)
                : ((int)EnergyRules.Family(a)).CompareTo((int)EnergyRules.Family(b)));
            return list;
        }

        private string KindName(ModuleKind kind)
        {
            var names = new List<string>();
            foreach (var m in Tiers(kind))
            {
                var name = I18n.Def("modules", m.NameKey);
                // Tiers with the same translated name show once. With no tiers, the enum name is
                // used.
                if (!names.Contains(name)) names.Add(name);
            }
            return names.Count > 0 ? string.Join(" · ", names) : kind.ToString();
        }

        /// <summary>
        /// Tiers sorts by family first, so the first and last entries differ in family exactly when
        /// more than one family is present. An empty list counts as not mixed.
        /// </summary>
        private static bool Mixed(List<ModuleInfo> tiers)
            => tiers.Count > 0 && EnergyRules.Family(tiers[0]) != EnergyRules.Family(tiers[^1]);

        // ---- owned-module bookkeeping ------------------------------------

        private static string ModuleName(ModuleInfo m)
            => I18n.Def("modules", m.NameKey) + " " + I18n.T("shop.moduleLevel", ("level", m.Level));

        private static string ModuleIcon(ModuleInfo m)
            => EnergyRules.FamilyIcon(EnergyRules.Family(m)) ?? KindIcon(m.Kind);

        private static string KindIcon(ModuleKind kind)
        {
            switch (kind)
            {
                case ModuleKind.Laser: return "crosshair";
                case ModuleKind.Shield: return "shield";
                case ModuleKind.Engine: return "rocket";
                default: return "settings";
            }
        }

        private int Owned(string moduleId)
        {
            var n = 0;
            // A module can appear in several entries, so the counts are summed.
            foreach (var o in Session.Player.OwnedModules) if (o.ModuleId == moduleId) n += o.Count;
            return n;
        }

        private int Fitted(string moduleId, bool activeShipOnly)
        {
            var n = 0;
            foreach (var f in Session.Player.FittedModules)
            {
                if (f.ModuleId != moduleId) continue;
                if (activeShipOnly && f.ShipTypeId != Session.Player.ActiveShipId) continue;
                n += f.Count;
            }
            return n;
        }

        private int Used(ModuleKind kind)
        {
            var n = 0;
            foreach (var f in Session.Player.FittedModules)
            {
                if (f.ShipTypeId != Session.Player.ActiveShipId) continue;
                var m = Module(f.ModuleId);
                // Fitted modules missing from the catalogue count toward no kind.
                if (m != null && m.Kind == kind) n += f.Count;
            }
            return n;
        }

        private static string Effect(ModuleInfo m)
        {
            // A fractional bonus is shown as a percentage, so 0.15 reads "15". Up to two decimals
            // are kept, so 12.5 stays "12.5".
            var raw = m.BonusUnit == BonusUnit.Fraction ? m.Bonus * 100 : m.Bonus;
            return I18n.T("moduleEffects." + m.EffectKey, ("value", raw.ToString("0.##")));
        }

        // ---- build --------------------------------------------------------

        /// <summary>Rebuilds the page. While the rename box has focus the
        /// rebuild is set aside, so the text being typed is kept.</summary>
        public override void Refresh()
        {
            if (RenameFocused()) { refreshMissed = true; return; }
            refreshMissed = false;
            // Cleared before Root.Clear so that no early return below leaves a reference to a box
            // that is no longer in the page.
            renameInput = null;
            Root.Clear();
            var player = Session.Player;
            var cat = Session.Catalogue;
            // Without player or catalogue data the page stays empty, without even a header.
            if (player == null || cat == null) return;

            var body = Header(I18n.T("ui.page.ship"), Root);

            var ship = Ship(player.ActiveShipId);
            // An active ship unknown to the catalogue leaves only the header.
            if (ship == null) return;

            // Stacked layouts show the stage inside the loadout tab; otherwise
            // the panel sits beside the ship.
            VisualElement stage;
            VisualElement col;
            if (Stacked)
            {
                // On a narrow screen the stage hides its title, so the ship's
                // name goes into the header.
                if (Narrow) Ui.In(K.Text(ShipName(ship), "c-2", "t-14", "ml-12", "nowrap"), body).PlaceBehind(body[1]);

                col = Ui.In(K.Col("grow"), Root);
            }
            else
            {
                var row = Ui.In(K.Box("d-show"), Root);
                Stage(row, ship);
                col = Ui.In(K.Col(), row);
                col.style.width = SideWidth;
                // The side panel keeps its full 520 width instead of shrinking with the row.
                col.style.flexShrink = 0;
                col.style.marginLeft = 22;
                // A zero minimum height lets the column shrink to the row, so the scroll view
                // inside takes the overflow instead of the column growing past the screen.
                col.style.minHeight = 0;
            }

            var tabs = Ui.In(Ui.Cls(new KTabs(id => { tab = id; sellArmedId = ""; switchArmedId = ""; Rebuild(); }, true), "mb-12"), col);
            tabs.Add("loadout", I18n.T("ui.ship.tabLoadout"));
            tabs.Add("hangar", I18n.T("ui.ship.tabHangar"));
            tabs.Add("modules", I18n.T("ui.ship.tabStock"));
            tabs.Add("extras", I18n.T("ui.ship.tabExtras"));
            tabs.Select(tab, false);

            // The pending note takes precedence over the last answer.
            if (desk.Busy)
                Ui.In(Ui.Cls(K.Notice(K.NoticeTone.Info, I18n.T("shop.actionPending")), "mb-12"), col);
            else if (Time.unscaledTime < noticeUntil && notice.Length > 0)
                Ui.In(Ui.Cls(K.Notice(noticeError ? K.NoticeTone.Danger : K.NoticeTone.Success, notice), "mb-12"), col);

            var scroll = Ui.In(K.Scroll(), col);
            var into = scroll.contentContainer;

            // Any unknown tab id draws the loadout.
            switch (tab)
            {
                case "hangar": Hangar(into); break;
                case "modules":
                    Modules(into, ship);
                    Drones(into, ship);
                    break;
                case "extras": Extras(into, ship); break;
                default:
                    if (Stacked) Stage(into, ship);
                    Loadout(into, ship);
                    break;
            }
        }

        /// <summary>
        /// What the ship is - name, class, design, what it carries - shown with
        /// the ship itself, with a label per slot kind and the main stats below.
        /// </summary>
        private void Stage(VisualElement body, ShipTypeInfo ship)
        {
            var player = Session.Player;
            var refit = Refit(ship.Id);
            var design = SelectedDesign(ship.Id);

            // Stage scale: 0.5 on narrow screens, 0.62 on tall ones, otherwise full size.
            var podium = Ui.In(new Podium(Narrow ? 0.5f : Tall ? 0.62f : 1f), body);
            if (Stacked) podium.AddToClassList("mb-12");
            // On a phone the title lines would take most of the stage; the
            // ship's name is shown in the page header instead.
            if (Narrow) podium.HideTitle();
            podium.Title.text = ShipName(ship);
            // The class appears under the title only when the ship has been renamed. The design is
            // added after it, with a separator only when both are present.
            var sub = refit != null && !string.IsNullOrEmpty(refit.DisplayName) ? I18n.Def("ships", ship.NameKey) : "";
            if (design != null) sub = sub + (sub.Length > 0 ? "  ·  " : "") + I18n.Def("designs", design.NameKey);
            podium.Sub.text = sub;
            podium.SetSprite(Shapes.World(WorldView.ShipSpriteName(ship.Id, design != null ? design.Variant : "")), 230f, 0.36f);

            // Where each kind sits on the ship and where its readout goes, in
            // the podium's own layout pixels.
            var anchors = new Dictionary<ModuleKind, (Vector2 from, Vector2 to)>
            {
                { ModuleKind.Laser,  (new Vector2(280, 62),  new Vector2(430, 40)) },
                { ModuleKind.Shield, (new Vector2(238, 150), new Vector2(110, 112)) },
                { ModuleKind.Repair, (new Vector2(322, 158), new Vector2(450, 150)) },
                { ModuleKind.Engine, (new Vector2(280, 232), new Vector2(120, 248)) },
            };

            foreach (var kind in Kinds)
            {
                // Kinds that have no tier in the catalogue get no leader and no label.
                if (Tiers(kind).Count == 0) continue;
                var (from, to) = anchors[kind];
                int slots = SlotsFor(ship, kind);
                int used = Used(kind);
                bool filled = used > 0;

                podium.AddLeader(from, to, filled);
                var label = K.Text(KindName(kind) + "\n" + (slots <= 0 ? "–" : I18n.T("ui.ship.slotCount", ("used", used), ("total", slots))), "d-hp-label");
                if (filled) label.AddToClassList("d-hp-label--on");
                // The label sits to the right of its leader when the readout point lies right of
                // the ship point.
                podium.PlaceLabel(label, to, to.x > from.x);
            }

            var stats = Ui.In(K.Box("row"), podium.Footer);
            stats.style.justifyContent = Justify.Center;
            stats.style.flexWrap = Wrap.Wrap;
            // While the ship is in play, hull and shield come from the live ship. Otherwise hull
            // falls back to the catalogue value and shield is left out.
            var engaged = Session.HasSelf;
            Ui.In(K.Stat(I18n.T("stationServices.hull"), I18n.Number(engaged ? Session.Self.MaxHull : ship.Hull)), stats);
            if (engaged) Ui.In(K.Stat(I18n.T("stationServices.shield"), I18n.Number(Session.Self.MaxShield)), stats);
            Ui.In(K.Stat(I18n.T("stationServices.energy"), I18n.Number((long)Math.Round(player.MaxEnergy))), stats);
            // ---- energy -------------------------------------------------------
            // The regeneration is shown next to the tank: the tank alone says
            // nothing about whether the fitting can keep itself running.
            var regen = EnergyRules.ShipEnergyRegen(ship);
            if (regen > 0)
            {
                // German shows a decimal comma, for example "2,5" against "2.5".
                var loc = I18n.Locale == "de" ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture;
                // The player's own rate wins when positive. Otherwise the ship's catalogue rate is
                // shown.
                var applied = player.EnergyRegenPerSecond > 0 ? player.EnergyRegenPerSecond : regen;
                Ui.In(K.Stat(I18n.T("ui.energy.shipRegen"), I18n.T("ui.energy.perSecond", ("value", applied.ToString("0.#", loc)))), stats);
            }
            Ui.In(K.Stat(I18n.T("ui.ship.baseSpeed"), ship.MaxSpeed.ToString("0.##")), stats);
            Ui.In(K.Stat(I18n.T("hud.cargo"), I18n.Number(player.CargoCapacity)), stats);
            // Fitted drones count, owned ones sit in the cargo hold and claim
            // nothing here - the counter says so without a long sentence.
            int dronesFitted = 0;
            foreach (var f in player.FittedDrones) if (f.ShipTypeId == ship.Id) dronesFitted += f.Count;
            if (ship.DroneSlots > 0)
                Ui.In(K.Stat(I18n.T("categories.drones"), I18n.T("ui.ship.slotCount", ("used", dronesFitted), ("total", ship.DroneSlots))), stats);
        }

        // ---- hangar: which ships exist, and which one is flown -------------

        private void Hangar(VisualElement into)
        {
            var player = Session.Player;
            // An empty or no-longer-owned yard choice, for example after the yard ship was sold,
            // falls back to the active ship.
            if (!player.OwnedShipIds.Contains(yardShipId)) yardShipId = player.ActiveShipId;

            Ui.In(K.Section(I18n.T("ui.ship.hangar"), true), into);

            foreach (var ship in Session.Catalogue.Ships)
            {
                if (!player.OwnedShipIds.Contains(ship.Id)) continue;
                // Bare id, not `yardShipId` directly - the closure takes the
                // variable's current value, not the one from this pass.
                var id = ship.Id;

                var row = Ui.In(K.Box("d-row", "d-row--click"), into);
                if (ship.Id == yardShipId) row.AddToClassList("d-row--on");
                row.RegisterCallback<ClickEvent>(_ =>
                {
                    yardShipId = id;
                    sellArmedId = "";
                    switchArmedId = "";
                    Rebuild();
                });

                var picture = Ui.In(K.Box("d-li__img"), row);
                var decor = SelectedDesign(ship.Id);
                picture.style.backgroundImage = new StyleBackground(Shapes.World(WorldView.ShipSpriteName(ship.Id, decor != null ? decor.Variant : "")));

                var text = Ui.In(K.Col("grow"), row);
                var name = ShipName(ship);
                var className = I18n.Def("ships", ship.NameKey);
                Ui.In(K.Text(name, "d-li__name"), text);
                int places = 0;
                foreach (var kind in Kinds) places += SlotsFor(ship, kind);
                // The class goes under the name when the ship has been renamed.
                var line = I18n.T("shop.coreCargo", ("value", ship.CargoCapacity)) + "  ·  " + I18n.T("ui.places", ("count", places));
                Ui.In(K.Text(name != className ? className + "  ·  " + line : line, "d-li__sub"), text);

                if (ship.Id == player.ActiveShipId)
                {
                    Ui.In(K.Badge(I18n.T("ui.active"), K.BadgeTone.Neutral), row);
                    // The active ship gets a badge instead of a switch button.
                    continue;
                }
                // Only a load that would not fit on the hold says so, and once,
                // before it happens: the answer names what had to be left
                // behind, and nothing can be recalled.
                var cargo = GameSession.CargoUnits(player);
                // Only a load strictly larger than the hold warns, so a load exactly equal to the
                // capacity switches in one click.
                bool overflow = cargo > ship.CargoCapacity;
                var armed = switchArmedId == id;
                var sw = Ui.In(K.Button(I18n.T(overflow && armed ? "ui.shop.switchAnyway" : "shop.switchTo"), null,
                    overflow && armed ? K.Tone.Danger : K.Tone.Primary, K.Size.S), row);
                sw.SetEnabled(!desk.Busy);
                // The row selects the yard on click; the button must not.
                sw.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    // With overflow the first click only arms the switch and rebuilds. The rebuilt
                    // button sends on the second click. Without overflow one click sends.
                    if (overflow && !armed) { switchArmedId = id; Rebuild(); return; }
                    switchArmedId = "";
                    Send(new ShopAction { Kind = ShopActionKind.SwitchShip, ShipTypeId = id }, name);
                });
                if (overflow && armed)
                    Ui.In(Ui.Cls(K.Notice(K.NoticeTone.Warning,
                        I18n.T("ui.shop.switchWarnTitle"),
                        I18n.T("ui.shop.switchWarn",
                            ("cargo", I18n.Number(cargo)),
                            ("capacity", I18n.Number(ship.CargoCapacity)))),
                        "mb-8"), into);
            }

            var yard = Ship(yardShipId);
            if (yard != null) Yard(into, yard);
        }

        private void Yard(VisualElement into, ShipTypeInfo ship)
        {
            var player = Session.Player;
            var cat = Session.Catalogue;
            var refit = Refit(ship.Id);
            string current = refit != null ? refit.DisplayName : "";

            Ui.In(K.Section(I18n.T("ui.ship.yardFor", ("name", ShipName(ship))), false), into);

            var card = Ui.In(K.Card("mb-8"), into);

            // What the box holds survives the rebuilds a push brings with it:
            // it is only re-seeded when this is a different ship's box.
            var shipId = ship.Id;
            renameInput = Ui.In(K.Input(I18n.T("shop.renamePlaceholder"), false, 20, I18n.T("ui.ship.renameHint")), card);
            // A draft is reused only for the ship it was typed for and only while it is non-null.
            // A successful rename sets it to null, so the box shows the new name.
            renameInput.Value = renameDraftShip == shipId && renameDraft != null ? renameDraft : current;
            renameInput.Field.RegisterValueChangedCallback(e => { renameDraft = e.newValue; renameDraftShip = shipId; });
            // An answer that came back while the box was focused was set aside
            // rather than applied: apply it now that focus is gone, or leave
            // the page alone if something has made a newer one of its own.
            renameInput.Field.RegisterCallback<FocusOutEvent>(_ =>
            {
                if (refreshMissed)
                    Root.schedule.Execute(() => { if (refreshMissed && Showing) Refresh(); }).StartingIn(300);
            });

            var naming = PriceRules.NameShip(player, shipId);
            // Renaming is possible when there is an offer, or when the account does not quote
            // prices at all.
            bool namingReady = naming != null || !PriceRules.Quotes(player);
            // The key carries the ship: moving on to the next one is a new
            // service, not the earlier ship's choice.
            string namingKey = "name:" + shipId;
            // Enter goes through AskRename with its price confirmation. The plain button below
            // calls Rename directly with no price.
            renameInput.OnSubmit(() => AskRename(shipId, current, naming));
            if (naming == null)
            {
                var actions = Ui.In(K.Box("row", "mt-12"), card);
                if (!namingReady)
                    Ui.In(K.Text(I18n.T("ui.prices.unavailable"), "c-muted", "t-12", "wrap", "grow", "mr-8"), actions);
                else
                    Ui.In(K.Spacer(), actions);
                Ui.In(K.Button(I18n.T("shop.rename"), () => Rename(shipId, current, null), K.Tone.Secondary, K.Size.S), actions)
                    .SetEnabled(namingReady && !desk.Busy);
            }
            else
            {
                Ui.In(Ui.Cls(PriceUi.ServiceBuy(naming, player, choices, arming, namingKey,
                    I18n.T("shop.rename"), !desk.Busy, Refresh,
                    p => Rename(shipId, current, naming.Free ? (PriceTag?)null : p),
                    ready: () => RenameReady(current)), "mt-12"), card);
            }

            Ui.In(K.Divider(), card);

            // ---- room for more: the refit counter per kind ----
            int slotMax = ship.MaxExtraModuleSlots;
            int slotTotal = 0;
            foreach (var kind in Kinds) slotTotal += ExtraSlots(refit, kind);
            var slotOffer = PriceRules.ExtraSlot(cat, player, ship);
            // An unavailable offer is treated like an empty one, so every check below sees zero
            // prices.
            var slotOffered = slotOffer != null && !slotOffer.Unavailable ? slotOffer.Prices : PriceRules.None;
            // The key carries the ship: the choice survives a rebuild, but not
            // the move to another ship.
            string slotKey = "slot:" + shipId;
            var slotPrice = choices.Get(slotKey, slotOffered);
            // False when nothing is offered, which also keeps every slot button disabled.
            bool slotAffordable = slotOffered.Length > 0 && PriceUi.Affordable(player, slotPrice);
            {
                var status = Ui.In(K.Box("row"), card);
                Ui.In(K.Text(I18n.T("shop.extraSlots", ("count", slotTotal), ("max", slotMax)), "t-14", "t-medium", "grow"), status);
                // A price is shown only while room is left and something is offered.
                if (slotMax > slotTotal && slotOffered.Length > 0)
                {
                    Ui.In(K.Text(I18n.T(slotOffer.Quoted ? "ui.prices.slot.next" : "ui.ship.extraSlotPrice"), "c-muted", "t-12", "mr-8"), status);
                    if (slotOffered.Length > 1)
                        Ui.In(PriceUi.Toggle(slotOffered, slotPrice, p => PriceUi.Affordable(player, p), c => { choices.Set(slotKey, c); Rebuild(); }), status);
                    else
                        Ui.In(K.Price(slotPrice.Amount, slotPrice.Currency, slotAffordable), status);
                }
            }

            // First matching case wins: the ship takes no extras, extras are capped or
            // unavailable, no price is quoted, and only then the buy buttons.
            if (slotMax <= 0)
                Ui.In(K.Text(I18n.T("ui.ship.noExtraSlots"), "c-muted", "wrap", "mt-4"), card);
            else if (slotTotal >= slotMax || slotOffer != null && slotOffer.Unavailable)
                Ui.In(K.Text(I18n.T("shop.expandSlotCapped"), "c-muted", "mt-4"), card);
            else if (slotOffered.Length == 0)
                Ui.In(K.Text(I18n.T("ui.prices.unavailable"), "c-muted", "wrap", "mt-4"), card);
            else
            {
                // Point at another price that can be paid, or say what is missing.
                var other = PriceUi.Alternative(slotOffered, slotPrice, p => PriceUi.Affordable(player, p));
                if (other != null)
                    Ui.In(Ui.Cls(PriceUi.SwitchHint(other.Value, c => { choices.Set(slotKey, c); Rebuild(); }), "mt-8"), card);
                else if (!slotAffordable)
                    Ui.In(K.Text(PriceUi.Short(player, slotPrice), "c-danger", "t-12", "wrap", "mt-8"), card);

                var grid = Ui.In(K.Box("wrap-row", "mt-12"), card);
                foreach (var kind in Kinds)
                {
                    if (Tiers(kind).Count == 0) continue;
                    var k = kind;
                    // The label shows the kind's current total, base plus extras.
                    var btn = Ui.In(Ui.Cls(K.Button(KindName(kind) + "  " + SlotsFor(ship, kind),
                        () => BuySlot(shipId, k, slotPrice), K.Tone.Secondary, K.Size.S, "plus"), "mr-8", "mb-8"), grid);
                    btn.SetEnabled(slotAffordable && !desk.Busy);
                }
            }

            // ---- selling: bigger ships cost more ----
            // The flown hull is not sold from here; the player switches away from it first.
            if (shipId == player.ActiveShipId) return;

            Ui.In(K.Divider(), card);
            var sellRow = Ui.In(K.Box("row"), card);
            // The sell percentage comes from the catalogue rather than a
            // constant of this screen.
            Ui.In(K.Text(I18n.T("ui.ship.sellHint", ("percent", (cat.ShipSellFraction * 100).ToString("0.#"))) + " " + I18n.T("ui.shop.sellKeepsGear"), "c-muted", "t-12", "wrap", "grow", "mr-8"), sellRow);
            bool armed = sellArmedId == shipId;
            var sell = Ui.In(K.Button(I18n.T(armed ? "ui.ship.sellConfirm" : "ui.ship.sell"),
                () =>
                {
                    // armed is captured when the page is built. The first click arms and rebuilds,
                    // and only the rebuilt button sells.
                    if (!armed) { sellArmedId = shipId; Rebuild(); return; }
                    sellArmedId = "";
                    Send(new ShopAction { Kind = ShopActionKind.SellShip, ShipTypeId = shipId }, ShipName(ship));
                }, K.Tone.Danger, K.Size.S), sellRow);
            sell.SetEnabled(!desk.Busy);
        }

        /// <summary>Buying an extra slot takes one click, at the chosen price.</summary>
        private void BuySlot(string shipId, ModuleKind kind, PriceTag price)
        {
            var action = new ShopAction { Kind = ShopActionKind.ExpandModuleSlot, ShipTypeId = shipId, ModuleKind = kind };
            PriceRules.Choose(action, price);
            Send(action, KindName(kind), price.Currency);
        }

        /// <summary>Whether the rename box holds a different non-empty name.</summary>
        private bool RenameReady(string current)
        {
            // A missing box reads as empty text, which is never ready.
            var text = renameInput?.Value.Trim() ?? "";
            return text.Length > 0 && text != current;
        }

        private void AskRename(string shipId, string current, ServiceOffer naming)
        {
            if (!RenameReady(current) || desk.Busy) return;

            // No offer while the account quotes prices: nothing to take yet.
            if (naming == null && PriceRules.Quotes(Session.Player)) return;

            // No offer at all, or a free one: rename straight away.
            if (naming == null || naming.Free) { Rename(shipId, current, null); return; }

            string key = "name:" + shipId;
            // An offer that cannot be used does nothing, even with a valid name.
            if (!naming.Usable) return;

            var price = choices.Get(key, naming.Prices);
            // The first submit only arms this key and rebuilds. A second submit while it is still
            // armed goes on to pay.
            if (!arming.Is(key)) { arming.Arm(key, 5f); Rebuild(); return; }

            arming.Clear();
            // If the chosen price cannot be paid, the arming is dropped and the page is redrawn,
            // and nothing is sent.
            if (!PriceUi.Affordable(Session.Player, price)) { Rebuild(); return; }
            Rename(shipId, current, price);
        }

        private void Rename(string shipId, string current, PriceTag? price)
        {
            var text = renameInput != null ? renameInput.Value.Trim() : "";
            // Repeats the RenameReady test, so the button path can never send an empty or
            // unchanged name.
            if (text.Length == 0 || text == current) return;
            var action = new ShopAction { Kind = ShopActionKind.RenameShip, ShipTypeId = shipId, NewName = text };
            if (price.HasValue) PriceRules.Choose(action, price.Value);
            // Money is only a placeholder currency when no price is attached.
            Send(action, text, price.HasValue ? price.Value.Currency : Currency.Money);
        }

        /// <summary>One place to put a socket: a filled one reads as something
        /// the player owns and could take out, an empty one as an invitation.</summary>
        private Button Socket(VisualElement into, string big, string label, bool filled, Action onClick, bool locked = false)
        {
            var so = new Button(onClick);
            // Without the default button class the socket takes only its own styles.
            so.RemoveFromClassList("unity-button");
            Ui.In(Ui.Cls(so, "s-socket"), into);
            if (filled) so.AddToClassList("s-socket--filled");
            if (locked) so.AddToClassList("s-socket--locked");
            // A locked socket is also disabled, so its click never fires.
            so.SetEnabled(!locked);
            Ui.In(K.Text(big, "s-socket__big"), so);
            Ui.In(K.Text(label, "s-socket__label", "nowrap"), so);
            return so;
        }

        private static string Roman(int n)
        {
            // Levels 1 to 6 get numerals. Others show as digits, for example 7 as "7".
            switch (n) { case 1: return "I"; case 2: return "II"; case 3: return "III"; case 4: return "IV"; case 5: return "V"; case 6: return "VI"; default: return n.ToString(); }
        }

        /// <summary>What is fitted, shown where the ship is - one section per
        /// slot kind the ship actually has, with every place drawn. A filled
        /// place is the thing fitted; an empty one either fits what is owned
        /// and unfitted, or says there is nothing to put there.</summary>
        private void Loadout(VisualElement into, ShipTypeInfo ship)
        {
            var player = Session.Player;

            Ui.In(K.Text(I18n.T("ui.ship.loadoutHint"), "c-2", "wrap", "mb-12"), into);

            // On a tall screen the sections share a two-column box.
            if (Tall) into = Ui.In(K.Box("s-two"), into);

            foreach (var kind in Kinds)
            {
                var tiers = Tiers(kind);
                int slots = SlotsFor(ship, kind);
                if (tiers.Count == 0) continue;

                var section = Ui.In(K.Card("mb-8"), into);
                var headRow = Ui.In(K.Box("row", "mb-12"), section);
                Ui.In(K.Icon(KindIcon(kind), 18, Theme.TextPrimary), headRow);
                Ui.In(K.Text(KindName(kind), "t-16", "t-medium", "ml-8", "grow"), headRow);
                Ui.In(K.Text(slots <= 0 ? I18n.T("ui.noSlot") : I18n.T("ui.ship.slotsUsed", ("used", Used(kind)), ("total", slots)),
                    "c-muted", "t-12"), headRow);

                if (slots <= 0) continue;
                var grid = Ui.In(K.Box("row", "wrap-row"), section);

                int drawn = 0;
                // Fitted sockets are drawn from the strongest tier down and stop at the slot
                // count, so fitted modules beyond it get no socket here.
                for (int i = tiers.Count - 1; i >= 0; i--)
                {
                    var m = tiers[i];
                    string id = m.Id;
                    int fitted = Fitted(m.Id, true);
                    // Counts only the active ship, so this section assumes it is given the active
                    // ship.
                    for (int t = 0; t < fitted && drawn < slots; t++, drawn++)
                        Socket(grid, Roman(m.Level), Effect(m), true,
                            () => Send(new ShopAction { Kind = ShopActionKind.UnfitModule, ModuleId = id }, ModuleName(m)));
                }

                // One fit socket per family that has a spare, offering the
                // highest tier of it. With more than one family the socket
                // names the module; otherwise its tier is enough.
                bool mixed = Mixed(tiers);
                var spareIds = new List<string>();
                // Walking from the strongest entry, the first spare met in each family is that
                // family's highest owned spare tier. Inserting at the front leaves the list in
                // sorted family order.
                for (int i = tiers.Count - 1; i >= 0; i--)
                {
                    var m = tiers[i];
                    if (Owned(m.Id) - Fitted(m.Id, false) <= 0) continue;
                    var family = EnergyRules.Family(m);
                    if (spareIds.Exists(id => EnergyRules.Family(tiers.Find(t => t.Id == id)) == family)) continue;
                    spareIds.Insert(0, m.Id);
                }

                int spareIndex = 0;
                // Every place not taken by a fitted module gets a socket. Spare families are
                // offered one each, and any places left over point to the shop. For example, 3
                // slots with 1 fitted and one spare family give one fit socket and one shop
                // socket.
                while (drawn < slots)
                {
                    if (spareIndex < spareIds.Count)
                    {
                        var m = tiers.Find(t => t.Id == spareIds[spareIndex]);
                        string id = m.Id;
                        string spareName = ModuleName(m);
                        Socket(grid, "+",
                            mixed ? spareName : I18n.T("ui.ship.fitTier", ("level", Roman(m.Level))),
                            false, () => Send(new ShopAction { Kind = ShopActionKind.FitModule, ModuleId = id }, spareName));
                    }
                    else
                        Socket(grid, "+", I18n.T("ui.ship.toShop"), false, () => App.Deck.Open("shop"));
                    drawn++;
                    spareIndex++;
                }

                // Everything left in stock is listed below the sockets.
                var unfitted = new List<string>();
                foreach (var m in tiers)
                {
                    // Spare counts are taken across all ships, not just the active one.
                    int spare = Owned(m.Id) - Fitted(m.Id, false);
                    if (spare > 0)
                        unfitted.Add(spare + " × " + (mixed ? ModuleName(m) : I18n.T("shop.moduleLevel", ("level", m.Level))));
                }
                if (unfitted.Count > 0)
                    Ui.In(K.Text(I18n.T("ui.ship.inStock") + "  " + string.Join("  ·  ", unfitted), "c-muted", "t-12", "mt-8"), section);
            }

            // ---- drones ----
            if (ship.DroneSlots > 0)
            {
                var dsection = Ui.In(K.Card("mb-8"), into);
                var dheadRow = Ui.In(K.Box("row", "mb-12"), dsection);
                Ui.In(K.Icon("target", 18, Theme.TextPrimary), dheadRow);
                Ui.In(K.Text(I18n.T("categories.drones"), "t-16", "t-medium", "ml-8", "grow"), dheadRow);
                int usedHere = 0;
                foreach (var fd in player.FittedDrones) if (fd.ShipTypeId == player.ActiveShipId) usedHere += fd.Count;
                Ui.In(K.Text(I18n.T("ui.ship.slotsUsed", ("used", usedHere), ("total", ship.DroneSlots)), "c-muted", "t-12"), dheadRow);

                var dgrid = Ui.In(K.Box("row", "wrap-row"), dsection);
                int droneDrawn = 0;
                string droneToFit = "";
                string droneToFitName = "";
                foreach (var d in Session.Catalogue.Drones)
                {
                    int owned = 0; int fitted = 0; int fittedHere = 0;
                    foreach (var o in player.OwnedDrones) if (o.DroneId == d.Id) owned += o.Count;
                    foreach (var f in player.FittedDrones) if (f.DroneId == d.Id) { fitted += f.Count; if (f.ShipTypeId == player.ActiveShipId) fittedHere += f.Count; }
                    string did = d.Id; string dname = I18n.Def("drones", d.NameKey);
                    for (int t = 0; t < fittedHere && droneDrawn < ship.DroneSlots; t++, droneDrawn++)
                        Socket(dgrid, dname.Substring(0, 1), dname, true, () => Send(new ShopAction { Kind = ShopActionKind.UnfitDrone, DroneId = did }, dname));
                    // The last catalogue drone with a spare wins, and every empty drone socket
                    // offers that same drone.
                    if (owned - fitted > 0) { droneToFit = did; droneToFitName = dname; }
                }
                for (; droneDrawn < ship.DroneSlots; droneDrawn++)
                    if (droneToFit.Length > 0) { Socket(dgrid, "+", droneToFitName, false, () => Send(new ShopAction { Kind = ShopActionKind.FitDrone, DroneId = droneToFit }, droneToFitName)); }
                    else Socket(dgrid, "+", I18n.T("ui.ship.toShop"), false, () => App.Deck.Open("shop"));
            }

            // ---- ability: one place, held outside the bays ----
            {
                var asection = Ui.In(K.Card("mb-8"), into);
                var aheadRow = Ui.In(K.Box("row", "mb-12"), asection);
                Ui.In(K.Icon("zap", 18, Theme.TextPrimary), aheadRow);
                Ui.In(K.Text(I18n.T("categories.abilities"), "t-16", "t-medium", "ml-8", "grow"), aheadRow);

                var agrid = Ui.In(K.Box("row", "wrap-row"), asection);
                foreach (var a in Session.Catalogue.Abilities)
                {
                    if (!player.OwnedAbilityIds.Contains(a.Id)) continue;
                    string aid = a.Id; string aname = I18n.Def("abilities", a.NameKey);
                    bool equipped = player.EquippedAbilityId == a.Id;
                    // Same rule as the drone socket: an ability name must not be empty.
                    Socket(agrid, aname.Substring(0, 1), aname, equipped,
                        equipped
                            ? (Action)(() => Send(new ShopAction { Kind = ShopActionKind.UnequipAbility }, aname))
                            : () => Send(new ShopAction { Kind = ShopActionKind.EquipAbility, AbilityId = aid }, aname));
                }
                // With no ability owned, one socket leads to the shop.
                if (player.OwnedAbilityIds.Count == 0) Socket(agrid, "+", I18n.T("ui.ship.toShop"), false, () => App.Deck.Open("shop"));
            }
        }

        // ---- modules: what is owned, and what it does in the active bays

        private void Modules(VisualElement into, ShipTypeInfo ship)
        {
            bool first = true;
            foreach (var kind in Kinds)
            {
                var all = Tiers(kind);
                var owned = all.FindAll(t => Owned(t.Id) > 0);
                int slots = SlotsFor(ship, kind);
                int used = Used(kind);
                // A kind is skipped when the catalogue has no tiers for it, or when the ship has
                // no slots for it and nothing of it is owned. Owned modules are still listed on a
                // ship with no slots.
                if (all.Count == 0 || (slots <= 0 && owned.Count == 0)) continue;

                string head = slots <= 0 ? I18n.T("ui.noSlot") : I18n.T("ui.ship.slotsUsed", ("used", used), ("total", slots));
                Ui.In(K.Section(KindName(kind) + "  ·  " + head, first), into);
                first = false;

                if (owned.Count == 0) { Ui.In(K.Text(I18n.T("ui.ship.nothingOwned"), "c-muted", "mb-8"), into); continue; }
                foreach (var o in owned)
                {
                    string id = o.Id;
                    int fittedHere = Fitted(o.Id, true);
                    int fittedAll = Fitted(o.Id, false);
                    string name = ModuleName(o);
                    // room compares the active ship's usage with this ship's slots. Fitted modules
                    // of other ships do not use it up.
                    FitRow(into, ModuleIcon(o), name, Effect(o), Owned(o.Id), fittedHere, fittedAll, used < slots,
                        () => Send(new ShopAction { Kind = ShopActionKind.FitModule, ModuleId = id }, name),
                        () => Send(new ShopAction { Kind = ShopActionKind.UnfitModule, ModuleId = id }, name));
                }
            }

            // Fitted modules whose tier is no longer in the catalogue must not
            // disappear silently - they can still be unfitted.
            bool retiredShown = false;
            foreach (var f in Session.Player.FittedModules)
            {
                if (f.ShipTypeId != Session.Player.ActiveShipId) continue;
                // A module counts as retired when the catalogue no longer knows it. Empty entries
                // are skipped.
                if (f.Count <= 0 || Module(f.ModuleId) != null) continue;
                if (!retiredShown) { Ui.In(K.Section(I18n.T("ui.shop.retiredModules"), first), into); retiredShown = true; }
                first = false;
                string id = f.ModuleId;
                // Without a catalogue entry the raw id is the only name. No fit action is offered,
                // only unfit.
                FitRow(into, "package", f.ModuleId, I18n.T("ui.shop.retiredModule"), Owned(f.ModuleId), f.Count, Fitted(f.ModuleId, false), false, null,
                    () => Send(new ShopAction { Kind = ShopActionKind.UnfitModule, ModuleId = id }, id));
            }

            // first is still true only when no section at all was drawn.
            if (first) Nothing(into, I18n.T("shop.emptyModulesOwned"));
        }

        private void FitRow(VisualElement into, string icon, string name, string effect, int owned, int fittedHere, int fittedAll, bool room,
            Action fit, Action unfit)
        {
            var row = Ui.In(K.Box("d-row"), into);
            var orb = Ui.In(K.Box("d-li__orb"), row);
            Ui.In(K.Icon(icon, 22, Theme.TextPrimary), orb);

            var text = Ui.In(K.Col("grow"), row);
            Ui.In(K.Text(name, "t-14", "t-medium"), text);
            if (!string.IsNullOrEmpty(effect)) Ui.In(K.Text(effect, "c-2", "t-12", "wrap"), text);
            var counts = I18n.T("shop.ownedFitted", ("owned", owned), ("fitted", fittedHere));
            if (fittedAll > fittedHere) counts = counts + "  ·  " + I18n.T("ui.ship.onOtherShips", ("count", fittedAll - fittedHere));
            Ui.In(K.Text(counts, "d-li__sub"), text);

            // A module can be fitted only when a copy is spare across all ships, the bays have
            // room and a fit action exists.
            if (owned - fittedAll > 0 && room && fit != null)
                Ui.In(Ui.Cls(K.Button(I18n.T("shop.fit"), fit, K.Tone.Primary, K.Size.S), "ml-8"), row).SetEnabled(!desk.Busy);
            if (fittedHere > 0)
                Ui.In(Ui.Cls(K.Button(I18n.T("shop.unfit"), unfit, K.Tone.Secondary, K.Size.S), "ml-8"), row).SetEnabled(!desk.Busy);
        }

        private void Nothing(VisualElement into, string text)
        {
            Ui.In(K.Empty(text), into);
            var actions = Ui.In(K.Box("row", "mb-8"), into);
            Ui.In(K.Button(I18n.T("ui.ship.toShop"), () => App.Deck.Open("shop"), K.Tone.Secondary, K.Size.S), actions);
        }

        // ---- drones -------------------------------------------------------

        /// <summary>Drone slots belong to the active hull, and a hull without
        /// any says so.</summary>
        private void Drones(VisualElement into, ShipTypeInfo ship)
        {
            var player = Session.Player;
            int fittedHere = 0;
            foreach (var f in player.FittedDrones) if (f.ShipTypeId == player.ActiveShipId) fittedHere += f.Count;
            string head = ship.DroneSlots <= 0 ? I18n.T("ui.ship.noDroneSlots") : I18n.T("ui.ship.slotsUsed", ("used", fittedHere), ("total", ship.DroneSlots));
            Ui.In(K.Section(I18n.T("categories.drones") + "  ·  " + head, false), into);

            int rows = 0;
            foreach (var d in Session.Catalogue.Drones)
            {
                int owned = 0;
                foreach (var o in player.OwnedDrones) if (o.DroneId == d.Id) owned += o.Count;
                if (owned <= 0) continue;
                int fitted = 0, fittedNow = 0;
                foreach (var f in player.FittedDrones)
                {
                    if (f.DroneId != d.Id) continue;
                    fitted += f.Count;
                    if (f.ShipTypeId == player.ActiveShipId) fittedNow += f.Count;
                }
                rows++;
                string id = d.Id; string name = I18n.Def("drones", d.NameKey);
                FitRow(into, "target", name, I18n.T("shop.droneCore", ("hull", d.Hull), ("damage", d.Damage)),
                    owned, fittedNow, fitted, fittedHere < ship.DroneSlots,
                    () => Send(new ShopAction { Kind = ShopActionKind.FitDrone, DroneId = id }, name),
                    () => Send(new ShopAction { Kind = ShopActionKind.UnfitDrone, DroneId = id }, name));
            }
            if (rows == 0) Nothing(into, I18n.T("shop.emptyDronesOwned"));
        }

        // ---- extras: designs, abilities, stored ammo ----------------------

        private void Extras(VisualElement into, ShipTypeInfo ship)
        {
            var player = Session.Player;
            var cat = Session.Catalogue;

            Ui.In(K.Section(I18n.T("categories.designs"), true), into);
            var selected = SelectedDesign(ship.Id);
            int designs = 0;
            foreach (var d in cat.Designs)
            {
                if (d.ShipTypeId != ship.Id || !player.OwnedDesignIds.Contains(d.Id)) continue;
                designs++;
                string id = d.Id; string name = I18n.Def("designs", d.NameKey);
                var row = Ui.In(K.Box("d-row"), into);
                var pic = Ui.In(K.Box("d-li__img"), row);
                pic.style.backgroundImage = new StyleBackground(Shapes.World(WorldView.ShipSpriteName(d.ShipTypeId, d.Variant)));

                Ui.In(K.Text(name, "t-14", "t-medium", "grow", "wrap"), row);
                if (selected != null && selected.Id == d.Id)
                    Ui.In(K.Badge(I18n.T("ui.active"), K.BadgeTone.Neutral), row);
                else
                    Ui.In(Ui.Cls(K.Button(I18n.T("shop.select"), () => Send(new ShopAction { Kind = ShopActionKind.SelectDesign, DesignId = id }, name), K.Tone.Primary, K.Size.S), "ml-8"), row).SetEnabled(!desk.Busy);
            }
            if (designs == 0) Nothing(into, I18n.T("ui.ship.noDesigns"));

            Ui.In(K.Section(I18n.T("categories.abilities"), false), into);
            int abilities = 0;
            foreach (var a in cat.Abilities)
            {
                if (!player.OwnedAbilityIds.Contains(a.Id)) continue;
                abilities++;
                string id = a.Id; string name = I18n.Def("abilities", a.NameKey);
                // An ability is a single place: holding another one just means
                // swapping this one, so the two never both read as equipped.
                bool equipped = player.EquippedAbilityId == a.Id;

                var row = Ui.In(K.Box("d-row"), into);
                if (equipped) row.AddToClassList("d-row--on");
                var orb = Ui.In(K.Box("d-li__orb"), row);
                Ui.In(K.Icon("zap", 22, Theme.TextPrimary), orb);
                var text = Ui.In(K.Col("grow"), row);
                Ui.In(K.Text(name, "t-14", "t-medium"), text);
                Ui.In(K.Text(I18n.Def("abilityEffects", a.EffectKey), "c-2", "t-12", "wrap"), text);
                Ui.In(K.Text(I18n.T("ui.ship.abilityFacts", ("energy", a.EnergyCost.ToString("0")), ("cooldown", a.CooldownSeconds.ToString("0"))), "d-li__sub"), text);
                if (equipped)
                    Ui.In(Ui.Cls(K.Button(I18n.T("ability.unequip"), () => Send(new ShopAction { Kind = ShopActionKind.UnequipAbility }, name), K.Tone.Secondary, K.Size.S), "ml-8"), row).SetEnabled(!desk.Busy);
                else
                    Ui.In(Ui.Cls(K.Button(I18n.T("ability.equip"), () => Send(new ShopAction { Kind = ShopActionKind.EquipAbility, AbilityId = id }, name), K.Tone.Primary, K.Size.S), "ml-8"), row).SetEnabled(!desk.Busy);
            }
            if (abilities == 0) Nothing(into, I18n.T("ui.ship.noAbilities"));

            Ui.In(K.Section(I18n.T("categories.ammo"), false), into);
            foreach (var a in cat.Ammo)
            {
                long count = Session.AmmoCount(a.Id);
                // Unlimited ammo is listed even at a count of zero.
                if (count <= 0 && !a.Infinite) continue;
                var row = Ui.In(K.Box("d-row"), into);
                var text = Ui.In(K.Col("grow"), row);
                Ui.In(K.Text(I18n.Def("ammo", a.NameKey), "t-14", "t-medium"), text);
                Ui.In(K.Text(I18n.T("shop.ammoEffect", ("multiplier", a.DamageMultiplier.ToString("0.0"))), "d-li__sub"), text);
                Ui.In(K.Text(a.Infinite ? I18n.T("ui.ship.unlimited") : I18n.Number(count), "t-14", "t-medium", a.Infinite ? "c-muted" : "c-text"), row);
            }
        }
    }
}
