/*
 * Client tests for the map, quests, leaderboard, season and options pages, each starting from a
 * fresh registered pilot. Local helpers read the open deck page's text, click labelled buttons,
 * and turn sector coordinates into pointer events on the sector map view. Several tests reach past
 * the UI into the map page's MapStore, either to set waypoints directly or to fill the marker
 * limit. One test stops the shared ServerHost to check the pages' error states.
 */
extern alias server;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using ServerHost = server::Selbevan.GameServer.ServerHost;

namespace Selbevan.Tests
{
    /// <summary>The map, quests, leaderboard, season and options pages, each from the start.</summary>
    [Collection("client")]
    public class InfoPagesTests
    {
        /// <summary>
        /// A client started, registered and in play, which the caller disposes.
        /// </summary>
        static ClientRun Playing()
        {
            var run = new ClientRun().Start();
            run.RegisterAndPlay();
            return run;
        }

        /// <summary>
        /// The key is translated first, so callers pass locale keys rather than text.
        /// </summary>
        static bool Shows(ClientRun run, string key) => run.Screen.Contains(I18n.T(key));

        /// <summary>Every text of the open deck page.</summary>
        static string Page(ClientRun run)
        {
            // Only the page whose Id equals the deck's CurrentId and that is a DeckPage is read;
            // if none matches, the empty string is returned.
            foreach (IDeckPage page in run.App.Deck.Pages)
                if (page.Id == run.App.Deck.CurrentId && page is DeckPage open)
                    return string.Join("\n", open.Root.Query<TextElement>().ToList().Select(t => t.text));
            return "";
        }

        /// <summary>Clicks the button (tab, tile) labelled <paramref name="text"/>, under <paramref name="within"/> if given.</summary>
        static void Tab(ClientRun run, string text, VisualElement within = null) =>
            run.Click(run.Find(b => (within == null || within.Contains(b)) && b.Query<Label>().ToList().Any(l => l.text == text))
                ?? throw new Xunit.Sdk.XunitException("no button labelled " + text));

        /// <summary>A press or click on the sector map at a point of the sector (the view gets a size first,
        /// as the layout would give it).</summary>
        static void ClickMap(ClientRun run, double x, double y, int button)
        {
            // The first SectorMapView found is used; its parent is sized by hand so that
            // worldBound has real dimensions.
            var map = run.Find<SectorMapView>(_ => true);
            map.parent.style.width = 632f;
            map.parent.style.height = 632f;
            // The bound is read after the size is set, because the point is computed from it.
            Rect at = map.worldBound;
            Welcome welcome = run.Session.Welcome;
            // 16 px padding on each side at zoom 1: the sector fits 600 px.
            var point = new Vector3(at.x + 16f + (float)(x / welcome.SectorWidth * 600), at.y + 16f + (float)(y / welcome.SectorHeight * 600));
            // Button 0 is the left button and 1 the right; callers pass 1 to open the marker input
            // from a right click.
            map.SendEvent(new PointerDownEvent { pointerId = 1, button = button, position = point, target = map });
            map.SendEvent(new PointerUpEvent { pointerId = 1, button = button, position = point, target = map });
            // Two frames let the map handle the press before the caller acts on it.
            run.Frames(2);
        }

        /// <summary>
        /// A marker is placed through the map, selected to set and clear the waypoint, the store's
        /// waypoint rules are checked directly, and the marker is then deleted.
        /// </summary>
        [Fact]
        public void MapSetsAndClearsTheWaypointAndPlacesAndDeletesAMarker()
        {
            using var run = Playing();
            run.Press(Key.M);
            run.Until(() => Shows(run, "ui.map.currentSector") && Shows(run, "sectors.haven"), "the map page");
            // The rim sector appears only once the server's sector overview has arrived, and the
            // price index must then read 100 percent.
            run.Until(() => run.Screen.Contains(I18n.T("sectors.rim")), "the sector overview from the server");
            Assert.Contains(I18n.T("sectorOverview.priceIndex", ("percent", 100)), run.Screen);

            run.Click(I18n.T("sectorMap.placeMarker"));
            ClickMap(run, 3000, 3000, 0);
            // The marker's name is written straight into the field's value, with no key presses.
            run.Find<KInput>(_ => true).Field.value = "Ore field";
            run.Click(I18n.T("sectorMap.markerConfirm"));
            // The deck must still be open, and it must show the new marker's name.
            run.Until(() => run.App.Deck.IsOpen && run.Screen.Contains("Ore field"), "the placed marker");

            // Selecting it on the map opens its strip: set the waypoint, the HUD points there; again clears it.
            ClickMap(run, 3000, 3000, 0);
            run.Click(I18n.T("ui.map.waypointSet"));
            // The HUD's waypoint is checked at once after the click, with no wait.
            Assert.True(run.App.Hud.HasWaypointTarget);
            Assert.Equal(new Vector2(3000, 3000), run.App.Hud.WaypointTargetWorld);
            run.Until(() => Page(run).Contains(I18n.T("ui.map.waypoint")), "the waypoint card");
            run.Click(I18n.T("ui.map.waypointClear"));
            Assert.False(run.App.Hud.HasWaypointTarget);
            run.Until(() => !Page(run).Contains(I18n.T("ui.map.waypoint")), "the waypoint card gone");
            // A new point moves it; the same point again clears it.
            MapStore store = FindStore(run);
            store.SetWaypoint(100, 200, "a");
            store.SetWaypoint(300, 400, "b");
            Assert.Equal(new Vector2(300, 400), run.App.Hud.WaypointTargetWorld);
            // A point 0.2 units from the current waypoint counts as the same point and clears the
            // waypoint rather than moving it.
            store.SetWaypoint(300.2, 400, "b");
            Assert.Null(store.Waypoint);
            Assert.False(run.App.Hud.HasWaypointTarget);

            run.Click(I18n.T("sectorMap.delete"));
            // Deleting asks for confirmation; the marker goes only after that second click.
            run.Click(I18n.T("ui.social.really"));
            run.Until(() => FindStore(run).Markers.Count == 0 && !run.Screen.Contains("Ore field"), "the marker deleted");
        }

        /// <summary>
        /// The map page's store, or null if the deck has no MapPage.
        /// </summary>
        static MapStore FindStore(ClientRun run)
        {
            foreach (IDeckPage page in run.App.Deck.Pages)
                if (page is MapPage map) return map.Store;
            return null;
        }

        /// <summary>
        /// A quest is accepted, tracked, and abandoned after confirmation, with each step checked
        /// against both the session and the page.
        /// </summary>
        [Fact]
        public void QuestsAcceptTrackAbandon()
        {
            using var run = Playing();
            // Ctrl+K opens the deck, and the quests tab is then chosen on it.
            run.Press(Key.K, ctrl: true);
            Tab(run, I18n.T("ui.page.quests"));
            run.Until(() => Shows(run, "quests.first_hunt.name"), "the quests page");
            run.Click(run.Find(b => ClientRun.Text(b) == I18n.T("quest.accept")));
            run.Until(() => run.Session.Player.ActiveQuests.Count == 1 && Shows(run, "ui.quest.noneTracked"), "the accepted quest");
            // The track button must be enabled, not just present, before it is clicked.
            run.Until(() => run.Find(b => ClientRun.Text(b) == I18n.T("quest.track") && b.enabledInHierarchy) != null, "the track button");
            run.Click(I18n.T("quest.track"));
            run.Until(() => Shows(run, "quest.tracked") && run.Find(b => ClientRun.Text(b) == I18n.T("quest.untrack") && b.enabledInHierarchy) != null, "the tracked quest");
            run.Click(I18n.T("quest.abandon"));
            run.Click(I18n.T("ui.social.really"));
            run.Until(() => run.Session.Player.ActiveQuests.Count == 0 && Shows(run, "quest.empty"), "the abandoned quest");
        }

        /// <summary>
        /// The pilot "vela" must appear on the prestige and monthly boards, be absent from the
        /// empty clan board, and then see a newly founded clan ranked there.
        /// </summary>
        [Fact]
        public void LeaderboardShowsEachBoardTheServerAnswers()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay("vela");
            run.Press(Key.L);
            run.Until(() => Page(run).Contains("vela"), "the prestige board");
            Tab(run, I18n.T("leaderboard.period_monthly"));
            // Right after the tab switch the old board's rows are gone, before the monthly answer
            // comes in.
            Assert.DoesNotContain("vela", Page(run));
            run.Until(() => Page(run).Contains("vela"), "the monthly board");
            Tab(run, I18n.T("leaderboard.kind_clan_total"));
            run.Until(() => Page(run).Contains(I18n.T("ui.board.empty")), "the empty clan board");
            Assert.DoesNotContain("vela", Page(run));
            // The clan board shows a no-clan note for a pilot without a clan.
            Assert.Contains(I18n.T("ui.board.noClan"), Page(run));

            // A clan founded is ranked by its members' values, and is the pilot's own placement.
            run.App.OpenPage("clan");
            run.Until(() => Page(run).Contains(I18n.T("ui.clan.found")), "the clan page");
            run.Type(I18n.T("ui.clan.name"), "Star Riders");
            run.Type(I18n.T("ui.clan.tag"), "STAR");
            run.Click(I18n.T("ui.clan.create"));
            run.Until(() => run.Session.Clan.InClan, "the founded clan");
            run.App.OpenPage("leaderboard");
            // Once the pilot founds a clan, the clan's name shows on the board and the no-clan
            // note is gone.
            run.Until(() => Page(run).Contains("Star Riders") && !Page(run).Contains(I18n.T("ui.board.noClan")), "the clan on its board");
        }

        /// <summary>
        /// The server is stopped while playing, so both pages must show their failure states.
        /// </summary>
        [Fact]
        public void WithoutTheServerTheMapSaysItsOverviewFailedAndTheLeaderboardUnavailable()
        {
            using var run = Playing();
            ServerHost.Stop();
            run.App.OpenPage("map");
            run.Until(() => Page(run).Contains(I18n.T("sectorOverview.loadError")), "the overview's load error");
            run.App.OpenPage("leaderboard");
            // The leaderboard shows the loading text at once, and unavailable only after its
            // request fails, with the wait allowing 10.
            Assert.Contains(I18n.T("sectorOverview.loading"), Page(run));
            run.Until(() => Page(run).Contains(I18n.T("ui.board.unavailable")), "unavailable", 10);
            // The unavailable state offers a retry button.
            Assert.NotNull(run.Button(I18n.T("closeReason.retry")));
        }

        /// <summary>
        /// K without Ctrl opens the season page, which must list one single-rank tier and one range
        /// tier.
        /// </summary>
        [Fact]
        public void SeasonShowsTheStatusAndTheRewards()
        {
            using var run = Playing();
            run.Press(Key.K);
            run.Until(() => Shows(run, "seasons.season_1"), "the season");
            Assert.Contains(I18n.T("season.rewardTierSingle", ("min", 1)), run.Screen);
            Assert.Contains(I18n.T("season.rewardTierRange", ("min", 2), ("max", 3)), run.Screen);
            Assert.Contains(I18n.T("ui.season.notRankedHint"), run.Screen);
        }

        /// <summary>
        /// A HUD setting is saved, the locale is switched to German and back, and the account is
        /// logged out; a new start must then read the saved setting back.
        /// </summary>
        [Fact]
        public void OptionsSaveASettingSwitchTheLocaleAndLogOut()
        {
            using var run = Playing();
            run.Press(Key.O);
            Tab(run, "HUD");
            Tab(run, I18n.T("ui.gfx.statsFull"));
            // The full stats option sets Gfx.Stats to 2.
            Assert.Equal(2, Gfx.Stats);

            Tab(run, I18n.T("ui.general"));
            Tab(run, "Deutsch");
            Assert.Equal("de", I18n.Locale);
            // The options page's title, now translated into German, is on screen.
            Assert.Contains(I18n.T("ui.page.options"), run.Screen);
            // The pages' fields and the dialogs come in the language now chosen.
            run.Press(Key.C);
            run.Until(() => Shows(run, "ui.clan.found"), "the clan page");
            Assert.NotNull(run.Field(I18n.T("ui.clan.name")));
            // The first Escape closes the clan page and the second one brings up the pause menu,
            // whose resume text is checked next.
            run.Press(Key.Escape);
            run.Press(Key.Escape);
            Assert.Contains(I18n.T("ui.pause.resume"), run.Screen);
            run.Click(I18n.T("ui.page.options"));
            Tab(run, "English");
            Assert.Equal("en", I18n.Locale);

            Tab(run, I18n.T("ui.account"));
            run.Click(I18n.T("ui.logoutForget"));
            run.Click(I18n.T("ui.social.really"));
            // The logout is given 15 to complete.
            run.Until(() => run.Session.Phase == SessionPhase.LoggedOut, "the logout", 15);

            // A new start reads the setting back.
            Gfx.Stats = 0;
            run.Start();
            Assert.Equal(2, Gfx.Stats);
        }
        /// <summary>
        /// On a phone the map opens from the launcher hub, and the sector overview is reached
        /// through the map's sheet.
        /// </summary>
        [Fact]
        public void MapOnThePhoneOpensFromTheHubWithTheSectorsInItsSheet()
        {
            using var run = new ClientRun().Start("-phone");
            run.RegisterAndPlay();
            run.App.OpenLauncher();
            // The search is limited to the phone hub, so a map label elsewhere on screen cannot be
            // clicked instead.
            Tab(run, I18n.T("ui.page.map"), run.App.Deck.Phone.Hub);
            Assert.Equal("map", run.App.Deck.CurrentId);
            Tab(run, I18n.T("ui.mobile.map.sheet"));
            Tab(run, I18n.T("ui.mobile.map.sectors"));
            run.Until(() => Page(run).Contains(I18n.T("sectors.rim")), "the sector overview in the sheet");
        }

        /// <summary>
        /// Once MarkerMax markers are placed, a marker added through the map UI must be refused
        /// with its reason, and the count must stay the same.
        /// </summary>
        [Fact]
        public void MarkerBeyondTheLimitIsRefusedWithItsReason()
        {
            using var run = Playing();
            run.Press(Key.M);
            MapStore store = FindStore(run);
            for (int i = 0; i < store.MarkerMax; i++)
            {
                Assert.True(store.Place("m" + i, 1000 + i * 100, 1000));
                run.Until(() => !store.Busy, "marker " + i);
            }
            string full = I18n.T("ui.map.markerLimit", ("here", store.MarkerMax), ("max", store.MarkerMax));
            run.Until(() => Page(run).Contains(full), "the full marker count");
            // A right click on the map, button 1, opens the marker input here, without the
            // place-marker button being pressed first.
            ClickMap(run, 4000, 4000, 1);
            run.Find<KInput>(_ => true).Field.value = "one more";
            run.Click(I18n.T("sectorMap.markerConfirm"));
            run.Until(() => Page(run).Contains(I18n.T("shopResult.marker_limit")), "the refusal");
            // The store must still hold exactly MarkerMax markers after the refusal.
            Assert.Equal(store.MarkerMax, store.Markers.Count);
        }
    }
}
