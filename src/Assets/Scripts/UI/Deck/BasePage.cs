/*
 * Builds the deck page shown while docked. It has three service tiles (sell cargo, ship repair,
 * ammo resupply) above a two-tab section that holds either the refinery panel or the station
 * market. One StationStore, shared with the refinery panel, holds market data, the busy flag and
 * the last action notice. The store's Changed event and a 250 ms timer both call Refresh, but only
 * while this page is the open deck page. Refresh clears and rebuilds the whole page from
 * Session.Player and the store each time, so only the selected tab survives between rebuilds. Each
 * service button sends a ShopAction through the store and is disabled while the store is busy.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Base & market page. Tabs: Verarbeiter | Markt.
    /// </summary>
    public class BasePage : DeckPage
    {
        public override string Id => "base";
        public override string Icon => "package";
        public override string Hotkey => "V";

        /// <summary>
        /// Passed to the refinery panel as well, so both work from the same store instance.
        /// </summary>
        private readonly StationStore store;
        private readonly RefineryPanel refinery;
        /// <summary>
        /// Created on the first Refresh and kept, so later rebuilds only clear their children
        /// instead of adding new containers to Root.
        /// </summary>
        private VisualElement head;
        private VisualElement content;

        public BasePage(GameSession session, SelbevanApp app) : base(session, app)
        {
            store = new StationStore(session);
            refinery = new RefineryPanel(session, store);
            // Changes that arrive while the page is hidden are not drawn here; Show rebuilds the
            // page when it opens.
            store.Changed += () => { if (Visible) Refresh(); };
            // The timer runs for the lifetime of Root, but Tick returns at once unless the page is
            // visible.
            Root.schedule.Execute(Tick).Every(250);
            // A swipe steps from the current tab through TabIds by the swipe direction; OnTab
            // ignores the step if it lands on the tab already shown.
            Swipe(Root, dir => OnTab(StepId(TabIds, tab, dir)));
        }

        /// <summary>
        /// The page can only be used while a player exists and is docked at a station.
        /// </summary>
        public override bool Available => Session.Player != null && Session.Player.AtStation;

        /// <summary>The tab currently shown.</summary>
        private string tab = "refinery";

        /// <summary>
        /// Gates both the Changed handler and Tick, so background updates never rebuild a page that
        /// is not on screen.
        /// </summary>
        private bool Visible => App.Deck != null && App.Deck.IsOpen && App.Deck.CurrentId == Id;

        /// <summary>
        /// The order of this array sets the swipe order of the tabs.
        /// </summary>
        private static readonly string[] TabIds = { "refinery", "market" };

        public override void Show()
        {
            // Fetch market prices on arrival.
            if (Available) store.RequestMarket();
            // The store is ticked before Refresh, so the rebuild reads the store's state after
            // this tick.
            store.Tick();
            Refresh();
        }

        private void Tick()
        {
            // Polling does nothing unless this page is the current one in an open deck.
            if (!Visible) return;
            // The refinery panel is polled only while its tab is shown; a true result means
            // something changed, which triggers a full rebuild.
            store.Tick();
            // Refinery tab: rebuild when the refinery reports a change.
            if (tab == "refinery" && refinery.Tick()) Refresh();
        }

        /// <summary>One tile: icon orb and title in a head row.</summary>
        private VisualElement Tile(VisualElement into, string icon, string title, Color tint)
        {
            // The Narrow layout uses a smaller bottom margin under the head row.
            VisualElement tile = Ui.In(K.Box("b-tile", "glass"), into);
            VisualElement head = Ui.In(K.Box("row", Narrow ? "mb-8" : "mb-12"), tile);
            VisualElement orb = Ui.In(K.Box("b-orb"), head);
            Ui.In(K.Icon(icon, 22f, tint), orb);
            Ui.In(K.Text(title, "t-18", "t-medium", "ml-12"), head);
            return tile;
        }

        /// <summary>
        /// Rebuilds everything in order: the header, the three tiles, the optional notice, the tab
        /// bar, and then the body of the selected tab.
        /// </summary>
        public override void Refresh()
        {
            // Header pinned above the scroll, both built once.
            if (content == null)
            {
                head = Ui.In(K.Box("no-shrink"), Root);
                content = Ui.In(K.Scroll("grow"), Root).contentContainer;
            }
            // The page is emptied before the docked check, so it turns blank rather than stale
            // when the player undocks or the session data is missing.
            head.Clear();
            content.Clear();
            PlayerState player = Session.Player;
            Catalogue catalogue = Session.Catalogue;
            if (player == null || catalogue == null || !player.AtStation) return;
            // Name of the nearest landmark when it is a station.
            string stationName = StationName(player.NearestStationId);
            // Falls back to the generic page title when the nearest station has no name.
            VisualElement header = Header(stationName.Length > 0 ? stationName : I18n.T("ui.page.base"), head);
            // The docked badge is moved in front of the header's second child, so it sits inside
            // the header row rather than at its end.
            Ui.In(Ui.Cls(K.Badge(I18n.T("ui.docked"), K.BadgeTone.Success), "ml-12"), header).PlaceBehind(header[1]);
            // Narrow screens get a card strip; wider ones get a tile grid.
            VisualElement tiles = Narrow ? CardStrip(content, "b-strip") : Ui.In(K.Box("b-tiles"), content);
            bool busy = store.Busy;
            // The size classes are chosen once and shared by all three tiles.
            string price = Narrow ? "t-30" : "t-56";
            string gap = Narrow ? "mt-8" : "mt-18";
            // Cargo — sell the whole hold.
            long carried = GameSession.CargoUnits(player);
            long proceeds = Session.SellEstimate();
            VisualElement sell = Tile(tiles, "wallet", I18n.T("ui.base.sell"), Theme.ValueCredits);
            // With an empty hold, the tile shows a muted zero and an empty-hold hint instead of
            // the amount and the cargo list.
            if (carried > 0)
            {
                Ui.In(K.Text(I18n.Number(proceeds), price, "t-light", "c-credits"), sell);
                Ui.In(K.Text(I18n.T("ui.base.units", ("count", I18n.Number(carried)))
                    + "  ·  " + I18n.T("hud.cargo") + " " + carried + " / " + player.CargoCapacity,
                    "c-2", "mb-12", "wrap"), sell);
                // Station sell-price bonus notice.
                if (player.SellBonusActive)
                    Ui.In(K.Text(I18n.T("territory.sellBonus"), "c-success", "t-12", "wrap", "mb-8"), sell);
                // In the Narrow layout, holdings are gathered into one joined line. Otherwise each
                // holding gets its own key-value row, and this list stays empty. Holdings with
                // zero or negative counts are skipped.
                List<string> cargoParts = new();
                foreach (CargoHolding holding in player.Cargo)
                {
                    if (holding.Count <= 0)
                        continue;
                    if (Narrow) cargoParts.Add(Session.NameOf(holding.ResourceId) + " " + I18n.Number(holding.Count));
                    else Ui.In(K.KeyValue(Session.NameOf(holding.ResourceId), I18n.Number(holding.Count)), sell);
                }
                if (cargoParts.Count > 0) Ui.In(K.Text(string.Join("  ·  ", cargoParts), "c-2", "t-13", "wrap"), sell);
            }
            else
            {
                Ui.In(K.Text("0", price, "t-light", "c-muted"), sell);
                Ui.In(K.Text(I18n.T("ui.base.sellEmpty"), "c-2", "wrap"), sell);
            }
            Ui.In(K.Spacer(), sell);
            // The label reads "working" while a sell is pending, the sell-for amount when there is
            // cargo with positive proceeds, and the generic sell-all text otherwise. For example,
            // cargo worth 0 shows the generic label with the button disabled.
            Ui.In(Ui.Cls(K.Button(busy && store.PendingKind == ShopActionKind.Sell ? I18n.T("ui.station.working")
                : carried > 0 && proceeds > 0 ? I18n.T("actions.sellFor", ("proceeds", I18n.Number(proceeds))) : I18n.T("ui.sellAll"),
                () => store.Send(new ShopAction { Kind = ShopActionKind.Sell }),
                K.Tone.Primary, K.Size.L, "wallet"), gap), sell).SetEnabled(carried > 0 && proceeds > 0 && !busy);
            // Ship repair — overhaul in one press; the per-service bars live below.
            long overhaulPrice = Session.OverhaulPrice();
            VisualElement ship = Tile(tiles, "rotate-cw", I18n.T("ui.base.repair"), Theme.TextPrimary);
            // In Narrow mode, the price and its caption share a right-aligned row; otherwise they
            // go straight into the tile.
            VisualElement priceDock = Narrow ? Ui.In(K.Box("row-end", "mb-8"), ship) : ship;
            // The overhaul price turns red when the player can't afford it. For example, a price
            // of 500 with 300 money shows red, and the repair-all button below is disabled. A
            // price of 0 shows a check mark instead.
            if (overhaulPrice > 0)
            {
                Label overhaulPriceLabel = Ui.In(K.Text(I18n.Number(overhaulPrice), price, "t-light"), priceDock);
                overhaulPriceLabel.style.color = player.Money >= overhaulPrice ? Theme.ValueCredits : Theme.Danger;
            }
            else Ui.In(K.Text("✓", price, "t-light", "c-success"), priceDock);
            Ui.In(K.Text(overhaulPrice > 0 ? I18n.T("ui.repairAll") : I18n.T("ui.base.repairDone"),
                "c-2", Narrow ? "ml-8" : "mb-12", Narrow ? "mb-4" : "c-2"), priceDock);
            // Hull and shield bars need the player's own entity state; the energy bar reads from
            // PlayerState and is always shown.
            if (Session.HasSelf)
            {
                EntityState st = Session.Self;
                Repair(ship, I18n.T("stationServices.hull"), KBar.Tone.Hull, st.Hull, st.MaxHull, ShopActionKind.RepairHull);
                Repair(ship, I18n.T("stationServices.shield"), KBar.Tone.Shield, st.Shield, st.MaxShield, ShopActionKind.RepairShield);
            }
            // When energy repair is free, the energy row is built with sold set to false, so it
            // gets a bar but no price button.
            bool energyFree = EnergyRules.EnergyRepairFree(catalogue);
            Repair(ship, I18n.T("stationServices.energy"), KBar.Tone.Energy, player.Energy, player.MaxEnergy, ShopActionKind.RepairEnergy, !energyFree);
            // Free energy repair is not sold; a note says so instead.
            if (energyFree && !Narrow)
                Ui.In(K.Text(I18n.T("shopResult.repair_energy_free"), "c-muted", "t-12", "wrap"), ship);
            Ui.In(K.Spacer(), ship);
            // Overhaul is enabled only when there is something to pay for, the player can afford
            // it, and no action is pending.
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.repairAll"), () => store.Send(new ShopAction { Kind = ShopActionKind.RepairOverhaul }),
                K.Tone.Primary, K.Size.L, "rotate-cw"), gap), ship).SetEnabled(overhaulPrice > 0 && player.Money >= overhaulPrice && !busy);
            // Ammo — the two slot sets, one resupply button.
            VisualElement ammo = Tile(tiles, "crosshair", I18n.T("ui.base.ammo"), Theme.TextPrimary);
            // Counts only slots whose ammo id is non-empty and known to the session. An id that
            // appears in both slot sets is listed twice.
            int carriedAmmo = 0;
            List<string> ammoParts = new();
            foreach (RepeatedField<string> slots in new[] { player.AmmoSlots1, player.AmmoSlots2 })
                foreach (string ammoId in slots)
                {
                    if (string.IsNullOrEmpty(ammoId)) continue;
                    AmmoInfo info = Session.Ammo(ammoId);
                    if (info == null) continue;
                    carriedAmmo++;
                    // Infinite ammo shows an infinity sign instead of the carried count.
                    string value = info.Infinite ? "∞" : I18n.Number(Session.AmmoCount(ammoId));
                    if (Narrow) ammoParts.Add(I18n.Def("ammo", info.NameKey) + " " + value);
                    else Ui.In(K.KeyValue(I18n.Def("ammo", info.NameKey), value), ammo);
                }
            if (ammoParts.Count > 0) Ui.In(K.Text(string.Join("  ·  ", ammoParts), "c-2", "t-13", "wrap"), ammo);
            // The empty note appears when no slot resolved to known ammo.
            if (carriedAmmo == 0) Ui.In(K.Text(I18n.T("cargoModule.empty"), "c-2"), ammo);
            Ui.In(K.Text(I18n.T("ui.resupplyHint"), "c-muted", "t-12", "wrap", Narrow ? "mt-8" : "mt-12"), ammo);
            Ui.In(K.Spacer(), ammo);
            // Resupply has no price check on this page; it is disabled only while another action
            // is pending.
            Ui.In(Ui.Cls(K.Button(I18n.T("stationServices.resupply"), () => store.Send(new ShopAction { Kind = ShopActionKind.ResupplyAmmo }),
                K.Tone.Secondary, K.Size.L, "package"), gap), ammo).SetEnabled(!busy);
            // Notice of the last action — refinery notices show on the refinery tab instead.
            if (store.NoticeText.Length > 0 && !store.NoticeForRefinery)
                Ui.In(Ui.Cls(K.Notice(store.NoticeTone, store.NoticeText), "mt-12"), content);
            // ---- tabs: Verarbeiter | Markt ----
            int jobsReady = store.ReadyJobCount();
            // The refinery tab badge shows the ready-count text when any job is ready, otherwise
            // the number of jobs, otherwise nothing. For example, 2 ready out of 3 jobs shows the
            // ready text with 2.
            int jobsRunning = player.RefineJobs.Count;
            VisualElement tabBar = Ui.In(K.Box("row", "st-tabs"), content);
            // The tab bar is recreated on every rebuild, so the saved tab is selected again below.
            KTabs bar = Ui.In(new KTabs(OnTab, Narrow), tabBar);
            if (Narrow) bar.AddToClassList("grow");
            bar.Add("refinery", I18n.T("stationServices.refineryHeading"),
                jobsReady > 0 ? I18n.T("stationServices.jobsReadyTabValue", ("count", jobsReady)) : (jobsRunning > 0 ? jobsRunning.ToString() : null));
            bar.Add("market", I18n.T("stationServices.marketHeading"));
            bar.Select(tab, false);
            VisualElement body = Ui.In(K.Box("st-section"), content);
            // Only the selected tab's body is built; the other tab's content does not exist until
            // it is selected.
            if (tab == "market") Market(body, player);
            else refinery.Build(body);
        }

        /// <summary>Switch the shown tab; requests market prices when opening the market.</summary>
        private void OnTab(string id)
        {
            // Reselecting the current tab skips both the rebuild and a repeat market request.
            if (tab == id) return;
            tab = id;
            // Fresh prices on open.
            if (id == "market") store.RequestMarket();
            // Refresh reads the updated tab field, so tab must be set before this call.
            Refresh();
        }

        /// <summary>Display name of a station landmark, or empty.</summary>
        private string StationName(string stationId)
        {
            // Returns empty for a missing id or when no Station landmark matches; callers fall
            // back to the generic title or to the raw id.
            if (string.IsNullOrEmpty(stationId)) return "";
            foreach (Landmark landmark in Session.Landmarks)
                if (landmark.Kind == LandmarkKind.Station && landmark.Id == stationId)
                    return I18n.Def("sectors", landmark.NameKey);
            return "";
        }

        /// <summary>Station market: price cards for the player's own station, then
        /// one row per resource for each other station.</summary>
        private void Market(VisualElement into, PlayerState player)
        {
            Ui.In(K.Text(I18n.T("ui.base.market"), "t-18", "t-medium", "mb-4"), into);
            Ui.In(K.Text(I18n.T("ui.station.marketHint"), "c-2", "wrap", "mb-12"), into);
            // Until the store has market data, only the heading, the hint and a loading
            // placeholder are shown.
            if (!store.HasMarket)
            {
                Ui.In(K.Empty(I18n.T("ui.marketLoading")), into);
                return;
            }
            // The player's own station comes first as price cards. Entries whose resource the
            // session doesn't know are skipped, and shown counts only the cards actually built.
            List<StationMarketEntry> own = store.EntriesOf(player.NearestStationId);
            Sort(own);
            VisualElement grid = Ui.In(K.Box("row", "wrap-row"), into);
            int shown = 0;
            foreach (StationMarketEntry entry in own)
            {
                ResourceInfo resource = Session.Resource(entry.ResourceId);
                if (resource == null) continue;
                shown++;
                Ui.In(PriceCard(entry, resource, Held(player, entry.ResourceId)), grid);
            }
            if (shown == 0) Ui.In(K.Empty(I18n.T("ui.station.marketEmpty")), into);
            // Remaining stations' entries below, one row each.
            foreach (string stationId in store.MarketStations)
            {
                // The player's own station was already drawn as cards above, so it is skipped in
                // this list.
                if (stationId == player.NearestStationId) continue;
                List<StationMarketEntry> list = store.EntriesOf(stationId);
                Sort(list);
                string name = StationName(stationId);
                Ui.In(K.Text(I18n.T("ui.station.otherStation",
                    ("station", name.Length > 0 ? name : stationId)), "t-16", "t-medium", "mt-24", "mb-8"), into);
                VisualElement table = Ui.In(K.Box("st-others"), into);
                foreach (StationMarketEntry entry in list)
                {
                    ResourceInfo resource = Session.Resource(entry.ResourceId);
                    if (resource == null) continue;
                    VisualElement row = Ui.In(K.Box("d-row"), table);
                    Ui.In(K.Text(I18n.Def("resources", resource.NameKey), "t-14", "t-medium", "grow"), row);
                    if (entry.Demand) Ui.In(Ui.Cls(K.Badge(DemandText(entry, resource), K.BadgeTone.Accent), "mr-8"), row);
                    // A row gets the local price only when the player's own station lists the same
                    // resource at a different price.
                    StationMarketEntry local = store.Entry(player.NearestStationId, entry.ResourceId);
                    if (local != null && local.PricePerUnit != entry.PricePerUnit)
                        Ui.In(K.Text(I18n.T("ui.station.priceHere", ("price", I18n.Number(local.PricePerUnit))),
                            "c-muted", "t-12", "mr-8"), row);
                    Ui.In(K.Text(I18n.Number(entry.PricePerUnit), "t-18", "t-light", "c-credits"), row);
                }
            }
        }

        /// <summary>Unit sell price relative to the resource's base price (rounded %).
        /// 0 when the resource has no base price.</summary>
        private static int PercentOfBase(StationMarketEntry entry, ResourceInfo resource)
        {
            // A base price of zero or less yields 0, which DemandText and PriceCard treat as
            // unknown. Otherwise, for example, a unit price of 150 against a base of 120 gives
            // 125.
            if (resource.SellPricePerUnit <= 0) return 0;
            return (int)Math.Round(entry.PricePerUnit * 100.0 / resource.SellPricePerUnit);
        }

        /// <summary>Card badge text: the demand percentage of base when known, otherwise
        /// the plain marker.</summary>
        private static string DemandText(StationMarketEntry entry, ResourceInfo resource)
        {
            int percent = PercentOfBase(entry, resource);
            return percent > 0
                ? I18n.T("stationServices.demandBadge", ("percent", percent))
                : I18n.T("ui.demand");
        }

        /// <summary>Sort: demand entries first, then by price descending; id breaks
        /// ties deterministically.</summary>
        private static void Sort(List<StationMarketEntry> entries) =>
            entries.Sort((a, b) =>
            {
                // Demand entries sort first; for example, a demand entry at 50 comes before a
                // non-demand entry at 90.
                if (a.Demand != b.Demand) return a.Demand ? -1 : 1;
                // Comparing b to a gives descending price order.
                int price = b.PricePerUnit.CompareTo(a.PricePerUnit);
                return price != 0 ? price : string.CompareOrdinal(a.ResourceId, b.ResourceId);
            });

        /// <summary>Units of the resource currently in the hold.</summary>
        private static long Held(PlayerState player, string resourceId)
        {
            // Sums every holding with a matching id, so split stacks of one resource are added
            // together.
            long held = 0;
            foreach (CargoHolding holding in player.Cargo)
                if (holding.ResourceId == resourceId) held += holding.Count;
            return held;
        }

        /// <summary>Market card: name with its demand badge, current price, base price,
        /// stock bar and hold count; demand cards get the demand tint.</summary>
        private VisualElement PriceCard(StationMarketEntry entry, ResourceInfo resource, long held)
        {
            VisualElement card = K.Box("b-price", "st-price");
            // Toggles the demand tint to match the entry's demand flag.
            card.EnableInClassList("st-price--demand", entry.Demand);
            VisualElement head = Ui.In(K.Box("row"), card);
            Ui.In(K.Text(I18n.Def("resources", resource.NameKey), "t-14", "t-medium", "grow"), head);
            if (entry.Demand) Ui.In(K.Badge(DemandText(entry, resource), K.BadgeTone.Accent), head);
            VisualElement price = Ui.In(K.Box("row-end", "mt-8"), card);
            Ui.In(K.Text(I18n.Number(entry.PricePerUnit), "t-30", "t-light", "c-credits"), price);
            int percent = PercentOfBase(entry, resource);
            // The deviation from the base price is shown only for non-demand entries with a known
            // base and a price not exactly at base. For example, 80 percent shows "−20 %" in
            // danger color, and 125 shows "+25 %" in success color.
            if (percent > 0 && percent != 100 && !entry.Demand)
                Ui.In(K.Text((percent > 100 ? "+" : "−") + Math.Abs(percent - 100) + " %",
                    percent > 100 ? "c-success" : "c-danger", "t-12", "ml-8", "mb-4"), price);
            Ui.In(K.Text(I18n.T("ui.station.basePrice",
                ("price", I18n.Number(resource.SellPricePerUnit))), "c-muted", "t-12"), card);
            // The fill is stock over capacity, clamped to 0..1, and 0 when capacity is zero or
            // less. For example, 30 units against a capacity of 120 gives 0.25, and the text reads
            // 30 / 120 · 25 %.
            float fill = entry.StockCapacity > 0 ? Mathf.Clamp01(entry.StockUnits / (float)entry.StockCapacity) : 0f;
            // Stock level meter.
            KBar stock = Ui.In(Ui.Cls(new KBar(I18n.T("ui.base.stock"), KBar.Tone.Cargo), "mt-12"), card);
            // The fill is already a fraction, so it is passed against a maximum of 1.
            stock.Set(fill, 1.0);
            stock.SetText(I18n.Number(entry.StockUnits) + " / " + I18n.Number(entry.StockCapacity)
                + "  ·  " + Mathf.RoundToInt(fill * 100f) + " %");
            Ui.In(K.Text(held > 0
                    ? I18n.T("ui.station.inHold", ("count", I18n.Number(held)))
                    : I18n.T("ui.station.notInHold"),
                held > 0 ? "c-2" : "c-muted", "t-12", "mt-8"), card);
            return card;
        }

        /// <summary>One repair row: colored bar + price button.</summary>
        private void Repair(VisualElement into, string label, KBar.Tone tone, double value, double max, ShopActionKind kind, bool sold = true)
        {
            VisualElement row = Ui.In(K.Box("row", "mb-8"), into);
            KBar bar = Ui.In(Ui.Cls(new KBar(label, tone), "grow"), row);
            bar.Set(value, max);
            // Zero basis and shrinkable, so the bar takes the room left beside the button.
            bar.style.flexBasis = 0f;
            bar.style.flexShrink = 1f;
            // A service that is not sold gets a price of 0, which ends the row after the bar.
            long price = sold ? Session.RepairPrice(kind) : 0;
            if (price <= 0) return;   // nothing to pay for — no price button
            // The button sends this row's own kind. It is enabled only when the player can afford
            // the price and no action is pending.
            Ui.In(Ui.Cls(K.Button(I18n.Number(price), () => store.Send(new ShopAction { Kind = kind }),
                K.Tone.Secondary, K.Size.S), "ml-12"), row).SetEnabled(Session.Player.Money >= price && !store.Busy);
        }
    }
}
