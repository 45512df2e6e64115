/*
 * Tests for four purchases a new pilot can make, each driving the client as a user would through
 * the shared StationPagesTests helpers (Play, Dock, Open, Tab, Act). The drone test buys and fits
 * a drone, then gives it orders through the phone's touch flyout. The design test buys a ship
 * design and selects it. The slot test buys an extra module slot from the hangar tab. The marker
 * test fills the map's marker store, then buys a larger limit.
 */
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static Selbevan.Tests.StationPagesTests;

namespace Selbevan.Tests
{
    /// <summary>What a new pilot's first credits buy beyond ships and modules: a drone that flies on orders, a design,
    /// an extra module slot and a pack of map markers.</summary>
    [Collection("client")]
    public class HangarTests
    {
        /// <summary>Picks the shop's row of this name.</summary>
        static void Row(ClientRun run, string name) =>
            run.Click(run.Find(b => b.ClassListContains("d-li") && b.Query<Label>().ToList().Any(l => l.text == name)));

        /// <summary>A tap on a touch target, at the middle of the element, as the input controller passes it.</summary>
        static void Tap(ClientRun run, VisualElement target)
        {
            // The centre of the element's world bound is used as the touch point, so the element
            // needs a laid-out size first or every tap lands at the same point.
            Vector2 at = target.worldBound.center;
            // TouchDown must report that it took the touch; the assertion fails the test if the
            // point misses every touch target.
            Assert.True(run.App.Hud.TouchDown(1, at));
            run.App.Hud.TouchUp(1, at, false);
            // Two frames give the HUD time to act on the tap before the caller checks the result.
            run.Frames(2);
        }

        /// <summary>
        /// The drone is bought and fitted, must appear near the ship, is ordered to attack the
        /// targeted NPC, and is then ordered back.
        /// </summary>
        [Fact]
        public void ADroneBoughtAndFittedFliesWithTheShipAndTakesOrders()
        {
            // The "-phone" start gives the touch HUD, whose drones bead and order flyout this test
            // taps.
            using var run = Play("-phone");
            Dock(run);
            Open(run, Key.B, "shop");
            Tab(run, I18n.T("categories.drones"));
            Row(run, I18n.T("drones.scout.name"));
            // Act presses the labelled button and waits until the predicate holds, so the drone is
            // owned before Fit is pressed.
            Act(run, I18n.T("shop.buy"), () => run.Session.Player.OwnedDrones.Any(d => d.DroneId == "scout"));
            Act(run, I18n.T("shop.fit"), () => run.Session.Player.FittedDrones.Any(d => d.DroneId == "scout"));
            run.Press(Key.Escape);

            // The first drone in the current frame whose owner is the pilot's own ship.
            EntityState Drone() => run.Session.Frame.FirstOrDefault(e => e.Kind == EntityKind.Drone && e.OwnerEntity == run.Session.SelfId);
            // Distance in world units between the drone and the ship, from the drone's X and Y
            // cast to float.
            float FromShip() => (new Vector2((float)Drone().X, (float)Drone().Y) - PlayTests.Ship(run)).magnitude;
            // The drone must exist and be more than 30 units from the ship, so it is flying on its
            // own rather than sitting on the hull.
            run.Until(() => Drone().Id != 0 && FromShip() > 30, "the drone beside the ship");

            // The nearest NPC targeted (no fire of the ship's own), the drones sent at it: it takes their hits.
            run.Press(Key.E);
            // Pressing E must have set a target; a TargetId of 0 would mean no NPC was picked.
            ulong npc = run.Session.TargetId;
            Assert.NotEqual(0UL, npc);
            // The bead is the parent of the element with the h-drones class, and it is the element
            // the taps hit.
            VisualElement bead = run.Root.Q<VisualElement>(className: "h-drones").parent;
            // Tapping too early would miss: the bead must be displayed, and its cluster must not
            // carry the t-off class.
            run.Until(() => bead.style.display != DisplayStyle.None
                && !run.Root.Q<VisualElement>(className: "t-cluster").ClassListContains("t-off"), "the drones bead");
            Tap(run, bead);
            List<VisualElement> orders = run.Root.Query<VisualElement>(className: "t-order").ToList();
            // The flyout's orders stacked as the layout would give them their place.
            for (int i = 0; i < orders.Count; i++)
            {
                // A height of 30 with a spacing of 40 leaves a 10 px gap, so each order's centre
                // is distinct and does not overlap the next order.
                orders[i].style.width = 80f;
                orders[i].style.height = 30f;
                // Order i is placed at top i × 40: order 1 at 40, order 2 at 80.
                orders[i].style.top = i * 40f;
            }
            // Order index 1 is the attack order, as the next wait on DroneMode.Attack checks.
            Tap(run, orders[1]);
            run.Until(() => run.Session.Player.DroneMode == DroneMode.Attack, "the attack order kept");
            // A shield below its maximum shows that the NPC took hits, and the wait allows 25
            // instead of the default.
            run.Until(() => run.Session.Frame.Any(e => e.Id == npc && e.Shield < e.MaxShield), "the drone's hits on the NPC", 25);
            // The ship itself must not be firing, so the hits counted above came from the drone.
            Assert.False(run.Session.Firing);

            // The flyout is opened again before order index 2, the return order, can be tapped.
            Tap(run, bead);
            Tap(run, orders[2]);
            // Under 5 units from the ship counts as back on board.
            run.Until(() => run.Session.Player.DroneMode == DroneMode.Return && FromShip() < 5, "the drone back on the ship");
            // The flyout is opened once more so that the order elements show which order is
            // active.
            Tap(run, bead);
            run.Until(() => orders[2].ClassListContains("t-order--on"), "the return order on");
            // Only one order is marked on at a time: once return is on, attack is not.
            Assert.False(orders[1].ClassListContains("t-order--on"));
        }

        /// <summary>
        /// The design is bought from the shop's designs tab, selected on the ship page, and must
        /// then be the design the world frame reports for the pilot's ship.
        /// </summary>
        [Fact]
        public void ADesignBoughtInTheShopIsSelectedOnTheShipAndShowsInTheWorld()
        {
            using var run = Play();
            Dock(run);
            Open(run, Key.B, "shop");
            Tab(run, I18n.T("categories.abilities"));
            // The abilities tab is checked for a "×1.5" multiplier before the designs tab is
            // opened.
            Assert.Contains("×1.5", run.Screen);
            Tab(run, I18n.T("categories.designs"));
            string ivory = I18n.T("designs.skiff_ivory.name");
            Row(run, ivory);
            Act(run, I18n.T("shop.buy"), () => run.Session.Player.OwnedDesignIds.Contains("skiff_ivory"));
            // The money left after the design's price is taken must be exactly 400.
            Assert.Equal(400, run.Session.Player.Money);

            Open(run, Key.I, "ship");
            Tab(run, I18n.T("ui.ship.tabExtras"));
            Act(run, I18n.T("shop.select"), () => run.Session.Player.SelectedDesigns.Any(d => d.DesignId == "skiff_ivory"));
            // The ship's DesignIndex in the world is resolved through the session's design list,
            // so the check covers what other players would see.
            run.Until(() => run.Session.DesignByIndex(run.Session.Self.DesignIndex)?.Id == "skiff_ivory", "the ship in its design");
        }

        /// <summary>
        /// The extra slot is bought through the laser row's button on the ship page's hangar tab.
        /// </summary>
        [Fact]
        public void AnExtraModuleSlotIsBoughtInTheHangar()
        {
            using var run = Play();
            Dock(run);
            Open(run, Key.I, "ship");
            Tab(run, I18n.T("ui.ship.tabHangar"));
            // The counter starts at 0 of a maximum of 2 extra slots.
            run.Until(() => run.Screen.Contains(I18n.T("shop.extraSlots", ("count", 0), ("max", 2))), "the slot counter");
            // The button text is the module name, two spaces, and the slot count: 2 before the
            // purchase, 3 after it, as the final check expects.
            Act(run, I18n.T("modules.laser_mk1.name") + "  2", () => run.Session.Player.ShipRefits.Any(r => r.ExtraLaserSlots == 1));
            // After the slot's price the pilot must hold exactly 200.
            Assert.Equal(200, run.Session.Player.Money);
            run.Until(() => run.Screen.Contains(I18n.T("shop.extraSlots", ("count", 1), ("max", 2))), "the counter after");
            Assert.NotNull(run.Find(b => ClientRun.Text(b) == I18n.T("modules.laser_mk1.name") + "  3"));
        }

        /// <summary>
        /// The store is filled to its limit, a pack is bought through the two-click price button,
        /// and a marker beyond the old limit must then be accepted.
        /// </summary>
        [Fact]
        public void AMarkerPackBoughtOnTheFullMapMakesRoomForMore()
        {
            using var run = Play();
            run.Press(Key.M);
            // The test talks to the map page's store directly, rather than through the map view.
            MapStore store = run.App.Deck.Pages.OfType<MapPage>().First().Store;
            // Each marker is 100 units east of the last, and the next is placed only once the
            // store is no longer busy with the previous request.
            for (int i = 0; i < store.MarkerMax; i++)
            {
                Assert.True(store.Place("m" + i, 1000 + i * 100, 1000));
                run.Until(() => !store.Busy, "marker " + i);
            }
            // The count shown is expected to read 5 of 5, which ties this test to a MarkerMax of
            // 5.
            run.Until(() => run.Screen.Contains(I18n.T("ui.map.markerLimit", ("here", 5), ("max", 5))), "the full marker count");
            // Buy queries the offer's button afresh on each call, because the button's text
            // changes between the two clicks.
            Button Buy() => run.Root.Q<VisualElement>(className: "pr-offer").Q<Button>();
            // The first click asks for confirmation by changing the button's text to the price;
            // only the second click spends the money.
            run.Click(Buy());
            string confirm = I18n.T("ui.prices.confirm", ("price", I18n.Number(500) + " " + PriceUi.Name(Currency.Money)));
            run.Until(() => ClientRun.Text(Buy()) == confirm, "the price to confirm");
            run.Click(Buy());
            // The pack raises the limit from 5 to 10 while the 5 placed markers stay.
            run.Until(() => run.Screen.Contains(I18n.T("ui.map.markerLimit", ("here", 5), ("max", 10))), "the larger limit");
            Assert.Equal(500, run.Session.Player.Money);
            Assert.True(store.Place("one more", 2000, 2000));
            // A sixth marker in the store shows that the new limit applies to placements.
            run.Until(() => store.Markers.Count == 6, "the sixth marker");
        }
    }
}
