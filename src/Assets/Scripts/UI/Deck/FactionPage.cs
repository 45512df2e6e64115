/*
 * Shows the player's own faction, the current sector's standings and the sector's territories, all
 * drawn from the session and the map store. Every Refresh clears the root and rebuilds the whole
 * page. Standings are asked for on entering the page and by the header's refresh button, and the
 * store's change event redraws the page while it is open. Until standings are held, the page stops
 * after a loading notice, so the territory list waits for them too.
 */
using System;
using System.Collections.Generic;
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The faction and its standing in the sectors: the own faction, this sector's standings
    /// (<c>RequestFactionStandings</c> → <c>FactionSectorStandings</c>) with the controlling faction and the end of
    /// the week, asked for on entering and again on demand, and the sector's territories with the clan holding
    /// each (<c>TerritoryControlState</c>).
    /// </summary>
    public class FactionPage : DeckPage
    {
        public override string Id => "faction";
        public override string Icon => "flag";
        public override string Hotkey => "H";

        readonly MapStore maps;

        public FactionPage(GameSession session, SelbevanApp app, MapStore maps) : base(session, app)
        {
            this.maps = maps;
            // Changes that come while another page is open do not redraw; Show draws afresh on the
            // next entry.
            maps.Changed += () => { if (Visible) Refresh(); };
        }

        public override void Show()
        {
            // The request goes out before the first draw, so that draw shows whatever standings
            // the store already holds, or the loading notice; the change handler redraws once the
            // store changes.
            maps.RequestStandings();
            Refresh();
        }

        public override void Refresh()
        {
            Root.Clear();
            // Header returns the slot right after the title, so the refresh button sits beside the
            // title, in the phone's shared bar or in the page's own header row.
            var slot = Header(I18n.T("ui.page.faction"), Root);
            Ui.In(K.Button(I18n.T("ui.faction.refresh"), maps.RequestStandings, K.Tone.Secondary, K.Size.S, "rotate-cw"), slot);
            var body = Ui.In(K.Scroll("grow"), Root).contentContainer;

            string own = Session.OwnFactionId;
            FactionInfo faction = Session.Faction(own);
            var card = Ui.In(K.Card("mb-8", "s-hero"), body);
            Ui.In(K.Caption(I18n.T("ui.faction.yours")), card);
            // Without faction info the text falls back to the "none" label and keeps its default
            // colour.
            var name = Ui.In(K.Text(faction != null ? maps.FactionName(own) : I18n.T("ui.faction.none"), "t-24", "t-light", "mt-4"), card);
            if (faction != null) name.style.color = Theme.Token(faction.ColorToken);

            FactionSectorStandings standings = maps.Standings;
            Ui.In(K.Section(I18n.T("sectorOverview.factionStandingsTitle")), body);
            // Returning here also skips the territory section below.
            if (standings == null)
            {
                Ui.In(K.Empty(I18n.T("sectorOverview.loading")), body);
                return;
            }
            var box = Ui.In(K.Card("mb-8"), body);
            Ui.In(K.Text(maps.SectorName(standings.SectorId), "t-18", "t-medium"), box);
            Ui.In(K.Text(string.IsNullOrEmpty(standings.ControllingFactionId) ? I18n.T("sectorOverview.uncontrolled")
                : I18n.T("sectorOverview.controlledBy", ("faction", maps.FactionName(standings.ControllingFactionId))), "c-2", "wrap", "mt-4"), box);
            // The sort runs on a copy, so the received list keeps its order; points go highest
            // first, e.g. 40, 120, 15 become 120, 40, 15.
            var rows = new List<FactionStanding>(standings.Standings);
            rows.Sort((a, b) => b.Points.CompareTo(a.Points));
            long total = 0;
            foreach (FactionStanding row in rows) total += row.Points;
            // When every faction has zero points, a note says so, and each bar below is set
            // against 1 instead of 0.
            if (total == 0) Ui.In(K.Text(I18n.T("sectorOverview.noContributions"), "c-muted", "t-12", "wrap", "mt-4"), box);
            foreach (FactionStanding row in rows)
            {
                var line = Ui.In(K.Row("mt-8"), box);
                if (row.FactionId == own) line.AddToClassList("d-row--on");
                Ui.In(K.Text(maps.FactionName(row.FactionId), "c-2", "grow", "nowrap"), line);
                Ui.In(K.Text(I18n.Number(row.Points), "t-medium"), line);
                var bar = Ui.In(new KBar("", KBar.Tone.Accent, true, 's'), box);
                // Each bar is a share of the sector total: with 120, 40 and 15 points the total is
                // 175, so the first bar fills 120 of 175.
                bar.Set(row.Points, Math.Max(1, total));
            }
            if (standings.WeekEndsAtUnixMs > 0)
            {
                // Milliseconds left become whole seconds, held at 0 once the week is over;
                // 93,600,000 ms left gives 93,600 s, shown below as 1 day and 2 hours.
                long seconds = Math.Max(0, (standings.WeekEndsAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000);
                string left = seconds >= 24 * 3600
                    ? I18n.T("ui.map.daysHours", ("days", seconds / 86400), ("hours", seconds % 86400 / 3600)) : Ui.Time(seconds);
                Ui.In(K.Text(I18n.T("ui.map.weekEnds", ("time", left)), "c-muted", "t-12", "mt-8"), box);
            }

            Welcome welcome = Session.Welcome;
            // Territories come from the welcome message, not the map store; with none, the page
            // ends after the standings.
            if (welcome == null || welcome.Territories.Count == 0) return;
            Ui.In(K.Section(I18n.T("ui.map.legend.territory")), body);
            foreach (TerritoryInfo territory in welcome.Territories)
            {
                // A territory with no control entry is shown as free instead of with a clan tag.
                TerritoryControl control = maps.ControlOf(territory.Id);
                var line = Ui.In(K.Box("d-row"), body);
                Ui.In(K.Text(I18n.Def("territories", territory.NameKey), "t-14", "grow", "nowrap"), line);
                Ui.In(control != null ? SocialActions.Plain("[" + control.ClanTag + "]", "t-medium")
                    : K.Text(I18n.T("ui.struct.territoryFree"), "c-muted", "t-12"), line);
            }
        }
    }
}
