/*
 * Exercises the station's shop, ship and base pages by playing a freshly registered pilot,
 * docking, opening a page by its hotkey and clicking its buttons. Server edits the pilot's state
 * on the in-process server to set up money, ships, modules, cargo or damage before a test acts.
 * Act is the common step: it waits for an enabled button, clicks it, then waits for a condition
 * showing the server's reply reached the client. Balances and counts are then checked against the
 * prices the page listed.
 */
extern alias server;
using Selbevan.Client;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using GameHub = server::Selbevan.GameServer.GameHub;
using Pilot = server::Selbevan.GameServer.Pilot;

namespace Selbevan.Tests
{
    /// <summary>The station's deck pages: shop, ship, base with the refinery, opened by their hotkeys.</summary>
    [Collection("client")]
    public class StationPagesTests
    {
        /// <summary>Changes the player's server-side state, as the operator would.</summary>
        internal static void Server(Action<Pilot> change)
        {
            // Takes the world's Gate lock so the edit does not interleave with other code holding
            // the same lock, and sets Dirty before the lock is released.
            lock (GameHub.World.Gate)
            {
                Pilot pilot = GameHub.World.PilotOf("pilot");
                change(pilot);
                pilot.Dirty = true;
            }
        }

        /// <summary>Registers, plays and picks a faction, as a new pilot does first.</summary>
        internal static ClientRun Play(params string[] args)
        {
            var run = new ClientRun().Start(args);
            run.RegisterAndPlay();
            string faction = I18n.T("factions.aurora.name");
            // A new account may already have a faction or be shown the picker; the wait accepts
            // either, and the click below happens only when no faction is set yet.
            run.Until(() => !string.IsNullOrEmpty(run.Session.Account.faction_id) || run.Find(b => ClientRun.Text(b) == faction) != null, "the faction picker");
            if (string.IsNullOrEmpty(run.Session.Account.faction_id)) run.Click(faction);
            run.Until(() => !string.IsNullOrEmpty(run.Session.Account.faction_id), "the faction");
            return run;
        }

        internal static void Dock(ClientRun run)
        {
            // Moves to 3000, 3000 and waits until the player reports AtStation, since the station
            // pages below are used docked.
            run.Session.MoveTo(3000, 3000);
            run.Until(() => run.Session.Player.AtStation, "docking");
        }

        internal static void Open(ClientRun run, Key key, string page)
        {
            run.Press(key);
            // The page counts as open only when the deck is open and showing the requested page
            // id, not merely once the key is pressed.
            run.Until(() => run.App.Deck.IsOpen && run.App.Deck.CurrentId == page, "the " + page + " page");
        }

        internal static void Tab(ClientRun run, string label) =>
            run.Click(run.Find(b => b.ClassListContains("k-tab") && b.Q<Label>()?.text == label) ?? throw new Xunit.Sdk.XunitException("no tab " + label));

        /// <summary>Clicks a button once the page shows it enabled, then waits for the server's answer.</summary>
        internal static void Act(ClientRun run, string text, Func<bool> done)
        {
            // Waiting for enabledInHierarchy matters because a button can be on screen before the
            // page allows it, and clicking it then would send nothing.
            run.Until(() => run.Find(b => ClientRun.Text(b) == text && b.enabledInHierarchy) != null, "'" + text + "'");
            run.Click(text);
            run.Until(done, "the answer to '" + text + "'");
        }

        static string Done(string name) => I18n.T("ui.shop.done", ("name", name));

        [Fact]
        public void ShopListsPricesAndBuysShipModuleAndAmmo()
        {
            using var run = Play();
            Server(p => p.State.Money = 5000);
            Dock(run);
            Open(run, Key.B, "shop");
            run.Until(() => run.Screen.Contains(I18n.Number(5000)), "the balance");
            Assert.Contains(I18n.T("ships.skiff.name"), run.Screen);
            Assert.Contains(I18n.Number(3000), run.Screen);

            string hauler = I18n.T("ships.hauler.name");
            // Worked balance: 5000 less the hauler's 3000 leaves 2000, the laser's 500 leaves
            // 1500, and 100 heavy laser rounds at 200 leave 1300, the count going from 50 to 150.
            Act(run, I18n.T("shop.buy"), () => run.Screen.Contains(Done(hauler)));
            Assert.Contains("hauler", run.Session.Player.OwnedShipIds);
            Assert.Equal(2000, run.Session.Player.Money);

            Tab(run, I18n.T("categories.modules"));
            Assert.Contains(I18n.Number(500), run.Screen);
            string laser = I18n.T("modules.laser_mk1.name") + " " + I18n.T("shop.moduleLevel", ("level", 1));
            Act(run, I18n.T("shop.buy"), () => run.Screen.Contains(Done(laser)));
            Assert.Contains(run.Session.Player.OwnedModules, m => m.ModuleId == "laser_mk1");

            Tab(run, I18n.T("categories.ammo"));
            Assert.Contains(I18n.Number(200), run.Screen);
            // The ammo button's text carries the batch size after a separator, so the whole text
            // is matched, not just the buy label.
            Act(run, I18n.T("shop.buy") + "  ·  100 ×", () => run.Session.AmmoCount("laser_heavy") == 150);
            Assert.Equal(1300, run.Session.Player.Money);
        }

        [Fact]
        public void ShopRefusesWhatTheMoneyDoesNotCoverAndSellsNoPremium()
        {
            using var run = Play();
            Dock(run);
            Open(run, Key.B, "shop");
            // 1,000 credits against the hauler's 3,000: the button says why and sends nothing.
            run.Until(() => run.Screen.Contains(I18n.T("shop.shortBy", ("amount", I18n.Number(2000)))), "the shortfall");
            Button buy = run.Button(I18n.T("shop.locked"));
            Assert.False(buy.enabledInHierarchy);
            // The server's payment mode is off: no gem packages are for sale.
            Assert.Null(run.Find(b => b.ClassListContains("k-tab") && b.Q<Label>()?.text == I18n.T("categories.premium")));
        }

        [Fact]
        public void GemPackagesNeverCompleteWithoutBilling()
        {
            // With -shopmock the premium tab appears, unlike in the test above; the purchase must
            // still end as failed with the store unavailable.
            using var run = Play("-shopmock");
            Open(run, Key.B, "shop");
            Tab(run, I18n.T("categories.premium"));
            Assert.Contains(I18n.T("premiumPackages.gems_small.name"), run.Screen);
            run.Click(I18n.T("shop.buyPackage"));
            run.Until(() => run.Screen.Contains(I18n.T("ui.shop.premium.failedTitle")), "the purchase's end");
            Assert.Contains(I18n.T("ui.shop.premium.storeUnavailable"), run.Screen);
            // Twenty more frames give any late grant a chance to arrive before checking that the
            // gems stayed at zero.
            run.Frames(20);
            Assert.Equal(0, run.Session.Player.PremiumCurrency);
        }

        [Fact]
        public void ShipFitsUnfitsSwitchesAndRenames()
        {
            using var run = Play();
            Server(p =>
            {
                p.State.OwnedShipIds.Add("hauler");
                p.State.OwnedModules.Add(new server::Priviria.V1.OwnedModule { ModuleId = "laser_mk1", Count = 1 });
            });
            Dock(run);
            Open(run, Key.I, "ship");

            Tab(run, I18n.T("ui.ship.tabStock"));
            Act(run, I18n.T("shop.fit"), () => run.Session.Player.FittedModules.Any(f => f.ModuleId == "laser_mk1"));
            Act(run, I18n.T("shop.unfit"), () => !run.Session.Player.FittedModules.Any());

            Tab(run, I18n.T("ui.ship.tabHangar"));
            Act(run, I18n.T("shop.switchTo"), () => run.Session.Player.ActiveShipId == "hauler");

            run.Type(I18n.T("shop.renamePlaceholder"), "Kestrel");
            Act(run, I18n.T("shop.rename"), () => run.Screen.Contains(Done("Kestrel")));
            Assert.Contains(run.Session.Player.ShipRefits, r => r.ShipTypeId == "skiff" && r.DisplayName == "Kestrel");
        }

        [Fact]
        public void BaseResuppliesRepairsSellsShowsTheMarketAndRefines()
        {
            using var run = Play();
            // Undocked, the base page stays shut and says why.
            run.Press(Key.V);
            Assert.Contains(I18n.T("ui.notDocked2"), run.Screen);
            Server(p =>
            {
                p.State.Cargo.Add(new server::Priviria.V1.CargoHolding { ResourceId = "ore", Count = 20 });
                // Twenty ore to sell and 100 lost hull to repair give the base page something to
                // charge for.
                p.Ship.Hull -= 100;
            });
            Dock(run);
            Open(run, Key.V, "base");
            long money = run.Session.Player.Money;

            Act(run, I18n.T("stationServices.resupply"), () => run.Session.AmmoCount("laser_heavy") == 100);
            Act(run, I18n.T("ui.repairAll"), () => run.Session.Self.Hull == run.Session.Self.MaxHull);
            run.Until(() => run.Screen.Contains(I18n.T("ui.base.repairDone")), "the tile's repaired hull", 2);
            // Resupply and repair are two charges, 100 and 180, taken from the balance read after
            // docking.
            Assert.Equal(money - 100 - 180, run.Session.Player.Money);

            Act(run, I18n.T("ui.station.startJob"), () => run.Session.Player.RefineJobs.Count == 1);
            run.Session.AcceptQuest("first_sale");
            // Selling the 20 ore brings 160, and the first_sale quest accepted just before must
            // then show its completion notice.
            Act(run, I18n.T("actions.sellFor", ("proceeds", I18n.Number(160))), () => run.Session.Player.Cargo.Count == 0);
            run.Until(() => run.Screen.Contains(QuestsPage.CompletedNotice(run.Session, "first_sale")), "the quest's notice");

            Act(run, I18n.T("stationServices.collect"), () => run.Session.Player.RefineJobs.Count == 0);
            // Collecting the refine job adds 50 heavy laser rounds to the 100 from the resupply.
            Assert.Equal(150, run.Session.AmmoCount("laser_heavy"));

            Tab(run, I18n.T("stationServices.marketHeading"));
            run.Until(() => run.Screen.Contains(I18n.T("resources.crystal.name")), "the market");
            Assert.Contains(I18n.T("resources.ore.name"), run.Screen);
        }
    }
}
