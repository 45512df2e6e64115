extern alias server;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Selbevan.Tests
{
    /// <summary>What a pilot holds in the world: a mining rig at the ore belt, its store and upkeep, a clan's beacon on
    /// the territory, its better price at the territory's station and its count on the season page, the station's
    /// protection zone and the Rim's danger band.</summary>
    [Collection("client")]
    public class HoldingsTests
    {
        static bool Shows(ClientRun run, string text) => run.Screen.Contains(text);

        /// <summary>Places a structure as a user does: its Place on the structures page (opened unless it is), a click in
        /// the world, the build panel's confirm.</summary>
        static void Place(ClientRun run, string type, Vector2 at, long price)
        {
            // Only a closed deck gets the structures page opened; an open deck is taken to show it
            // already.
            if (!run.App.Deck.IsOpen) run.App.OpenPage("structures");
            string name = StructureStore.Get(run.Session).TypeName(type);
            // The Place button is picked by its row's label, so each structure type has its own
            // button.
            Func<Button, bool> place = b => ClientRun.Text(b) == I18n.T("ui.struct.place") && b.parent.Q<Label>().text == name;
            run.Until(() => run.Find(place) != null, "the structures page");
            run.Click(run.Find(place));
            PlayTests.ClickAt(run, at);
            // The confirm is found by its text, price included, so a different price fails the
            // test here.
            run.Click(I18n.T("ui.struct.placeFor", ("price", I18n.Number(price))));
        }

        /// <summary>The HUD card's button whose text begins so, once shown, and the number it ends with.</summary>
        static (Button button, long amount) CardButton(ClientRun run, string start)
        {
            run.Until(() => run.Find(b => ClientRun.Text(b).StartsWith(start)) != null, "'" + start + "' on the card");
            Button button = run.Find(b => ClientRun.Text(b).StartsWith(start));
            // The number after the prefix, with grouping commas dropped: prefix + "1,250" gives
            // 1250.
            return (button, long.Parse(ClientRun.Text(button).Substring(start.Length).Replace(",", "")));
        }

        [Fact]
        public void ARigAndAClansBeaconByTheOreBeltPayAtTheStation()
        {
            using var run = StationPagesTests.Play();
            string safe = I18n.T("protectionZone.notice"), territory = I18n.T("territories.haven_reach");
            // By the station, both the protection notice and the short safe mark on the sector
            // pill show.
            run.Until(() => Shows(run, safe) && Shows(run, "  ·  " + I18n.T("ui.sector.safeShort")), "the safe pills by the station");
            run.App.OpenPage("clan");
            run.Type(I18n.T("ui.clan.name"), "Star Riders");
            run.Type(I18n.T("ui.clan.tag"), "STAR");
            run.Click(I18n.T("ui.clan.create"));
            run.Until(() => run.Session.Clan.InClan, "the clan");
            run.App.Deck.Close();

            // North by the ore belt: out of the protection zone, into the territory.
            PlayTests.FlyTo(run, new Vector2(3000, 2550), 5, "the ore belt");
            run.Until(() => !Shows(run, safe) && Shows(run, territory), "the territory's pill");
            Place(run, "mining_rig", new Vector2(2700, 2650), 150);
            run.App.OpenPage("structures");
            // The first rig, away from the deposit, is refused; the money is taken only from the
            // second one.
            run.Until(() => Shows(run, I18n.T("shopResult.no_deposit")), "the rig refused away from the deposit");
            long money = run.Session.Player.Money;
            Place(run, "mining_rig", new Vector2(3000, 2450), 150);
            run.Until(() => run.Session.Player.Money == money - 150, "the rig placed at the deposit");
            Place(run, "beacon", new Vector2(3400, 2500), 300);
            // The beacon puts the clan's tag after the territory's name.
            run.Until(() => Shows(run, territory + "  ·  [STAR]"), "the clan's tag on the territory");

            // Beside the rig, its card unloads the ore mined meanwhile and takes the upkeep due.
            PlayTests.FlyTo(run, new Vector2(3000, 2500), 5, "the rig");
            var (collect, units) = CardButton(run, I18n.T("stationServices.collect") + "  ·  ");
            run.Click(collect);
            // At least the card's amount, since the rig may mine more before the collect lands.
            run.Until(() => run.Session.Player.Cargo.Any(h => h.ResourceId == "ore" && h.Count >= units), "the ore in the hold");
            // Single holds because the ore is the only cargo.
            long ore = run.Session.Player.Cargo.Single().Count;
            // With an empty price, the key yields the text before the number.
            var (pay, due) = CardButton(run, I18n.T("ui.struct.payUpkeep", ("price", "")));
            money = run.Session.Player.Money;
            run.Click(pay);
            run.Until(() => run.Session.Player.Money < money, "the upkeep paid");
            // The charge may be one above the amount read off the card.
            Assert.InRange(money - run.Session.Player.Money, due, due + 1);

            // Docked in the clan's territory the ore sells for a tenth more.
            StationPagesTests.Dock(run);
            StationPagesTests.Open(run, Key.V, "base");
            run.Until(() => Shows(run, safe) && Shows(run, I18n.T("territory.sellBonus")), "the safe pill and the clan's bonus");
            money = run.Session.Player.Money;
            // At 11 per unit, 20 ore would sell for 220.
            StationPagesTests.Act(run, I18n.T("actions.sellFor", ("proceeds", I18n.Number(ore * 11))), () => run.Session.Player.Cargo.Count == 0);
            Assert.Equal(money + ore * 11, run.Session.Player.Money);

            // The clan's hold counts on the season page.
            run.App.OpenPage("season");
            // The label and its value are split by a line break.
            run.Until(() => Shows(run, I18n.T("ui.season.territoriesHeld") + "\n1"), "Territories held 1 on the season page");
        }

        [Fact]
        public void TheRimsDangerBandWearsTheHullAwayToADeathByTheZone()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => run.Session.HasSelf, "the own ship");
            // Of these 10 ore, the zone takes 5 with the ship, as checked at the end.
            StationPagesTests.Server(p => p.State.Cargo.Add(new server::Priviria.V1.CargoHolding { ResourceId = "ore", Count = 10 }));
            var gate = run.Session.Landmarks.First(l => l.DestinationSectorId == "rim");
            PlayTests.FlyTo(run, new Vector2((float)gate.X, (float)gate.Y), 40, "the gate to the Rim");
            run.Frames(3);
            run.Click(run.Find(b => ClientRun.Text(b).StartsWith(I18n.T("portal.enter"))));
            run.Until(() => run.Session.Welcome.SectorId == "rim" && run.Session.HasSelf, "the Rim");
            PlayTests.FlyTo(run, new Vector2(1000, 150), 40, "the danger band");
            run.Until(() => Shows(run, I18n.T("dangerZone.warning")), "the danger pill");
            int hull = run.Session.Self.Hull;
            // The HasSelf check comes first, since the ship may already be gone.
            run.Until(() => run.Session.HasSelf && run.Session.Self.Hull < hull, "the hull wearing away");
            // The wear takes time, hence the longer wait for the death.
            run.Until(() => Shows(run, I18n.T("death.titleHazard")), "the death by the danger zone", 20);
            run.Until(() => Shows(run, I18n.T("death.lostCargo", ("count", 5L))), "the cargo the zone took");
        }
    }
}
