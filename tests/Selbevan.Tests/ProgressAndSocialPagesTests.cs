/*
 * Opens one deck page in a playing client and checks it against the server: spending and resetting
 * talents, placing a turret through the HUD then loading and removing it, faction standings before
 * and after an NPC kill, achievements with a stageless entry and a worn title, founding and
 * leaving a clan, a refused clan tag, and accepting a friend request and a group invitation.
 * Playing starts, registers and opens a page in that order. Other and Send let a second account
 * speak to the server over a websocket of its own, so requests reach the test's pilot, named
 * "pilot", as from another client.
 */
extern alias server;
using System.Net.WebSockets;
using Google.Protobuf;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Accounts = server::Selbevan.GameServer.Accounts;
using GameHub = server::Selbevan.GameServer.GameHub;

namespace Selbevan.Tests
{
    /// <summary>The talents, structures, faction, achievements, clan, friends and group pages, each from the start:
    /// the page shows the server's state and each action changes it.</summary>
    [Collection("client")]
    public class ProgressAndSocialPagesTests
    {
        static ClientRun Playing(string page)
        {
            // The returned run belongs to the caller, who disposes it with using.
            var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.App.OpenPage(page);
            return run;
        }

        static bool Shows(ClientRun run, string text) => run.Screen.Contains(text);

        /// <summary>Whether the open page shows a text that reads exactly so.</summary>
        static bool OnPage(ClientRun run, string text)
        {
            // Single throws unless exactly one deck page has the current id, so a page must be
            // open.
            DeckPage page = run.App.Deck.Pages.OfType<DeckPage>().Single(p => p.Id == run.App.Deck.CurrentId);
            // The text must lie within the open page's root; the same text in the HUD or elsewhere
            // does not count.
            return run.Find<TextElement>(t => t.text == text && page.Root.Contains(t)) != null;
        }

        /// <summary>A second pilot on a socket of its own: it sends what its client would.</summary>
        internal static ClientWebSocket Other(ClientRun run, string name)
        {
            // The account is made and its token issued through the server's Accounts directly, not
            // the HTTP API; the token goes in the socket's query string.
            string token = Accounts.Issue(Accounts.Create(name, "secret-pass", "", false));
            var socket = new ClientWebSocket();
            // The run's http address becomes a ws address with /ws added; Wait blocks until the
            // socket is connected.
            socket.ConnectAsync(new Uri(run.Url.Replace("http://", "ws://") + "/ws?token=" + token), default).Wait();
            return socket;
        }

        /// <summary>
        /// Each message goes as one complete binary frame of its protobuf bytes.
        /// </summary>
        internal static void Send(ClientWebSocket socket, ClientMessage message) =>
            socket.SendAsync(message.ToByteArray(), WebSocketMessageType.Binary, true, default).Wait();

        [Fact]
        public void TalentsSpendAPointThenReset()
        {
            using var run = Playing("talents");
            // A new pilot is expected to start with 2 free points of 2.
            run.Until(() => Shows(run, I18n.T("ui.talents.free", ("points", 2), ("total", 2))), "the free points");
            Assert.Contains(I18n.T("talents.marksman.name"), run.Screen);
            run.Click(I18n.T("ui.talents.spend"));
            run.Until(() => Shows(run, I18n.T("ui.talents.free", ("points", 1), ("total", 2))), "a point spent");
            // The spend button is expected to spend on marksman, which then has rank 1.
            Assert.Equal(1, run.Session.Player.Talents.Single(t => t.TalentId == "marksman").Rank);
            long money = run.Session.Player.Money;
            run.Click(I18n.T("ui.talents.respec"));
            // The reset is confirmed first.
            run.Click(I18n.T("ui.social.really"));
            run.Until(() => run.Session.Player.Talents.Count == 0 && Shows(run, I18n.T("ui.shop.donePlain")), "the talents reset");
            // The reset costs 100 money.
            Assert.Equal(money - 100, run.Session.Player.Money);
        }

        [Fact]
        public void StructuresPlaceThroughTheHudLoadAndRemove()
        {
            using var run = Playing("structures");
            run.Until(() => run.Session.HasSelf && Shows(run, I18n.T("ui.struct.none")), "the structures page");
            long money = run.Session.Player.Money;
            // The turret's shown type name comes from the store, so its place button can be
            // matched by the label beside it.
            string turret = StructureStore.Get(run.Session).TypeName("turret");
            run.Click(run.Find(b => ClientRun.Text(b) == I18n.T("ui.struct.place") && b.parent.Q<Label>().text == turret));
            // Choosing to place closes the deck, leaving the next click for the world.
            Assert.False(run.App.Deck.IsOpen);
            var ship = PlayTests.Ship(run);
            // The point 300 above the ship becomes the placing point; the price button then
            // confirms for 500.
            PlayTests.ClickAt(run, ship + new Vector2(0, 300));
            run.Click(I18n.T("ui.struct.placeFor", ("price", I18n.Number(500))));
            run.Until(() => run.Session.Player.Money == money - 500, "the turret placed");
            run.Until(() => run.Session.Frame.Any(e => e.Kind == EntityKind.Structure), "the turret in the world");
            run.Frames(2);
            Assert.True(run.App.World.TryStructure(run.Session.Frame.First(e => e.Kind == EntityKind.Structure).Id, out var at, out _));
            // The world draws the structure within one unit of the clicked point.
            Assert.True((at - (ship + new Vector2(0, 300))).magnitude < 1f);
            // (A store unloaded at the HUD's card: HoldingsTests, with a mining rig.)
            run.App.OpenPage("structures");
            // The own turret's load button is waited for on the reopened page.
            run.Until(() => run.Find(b => ClientRun.Text(b) == I18n.T("ui.struct.loadAmmo") && b.enabledInHierarchy) != null, "the own turret");
            run.Click(I18n.T("ui.struct.loadAmmo"));
            // After one load the magazine reads 50 of 100 and the load button is disabled.
            run.Until(() => Shows(run, "50 / 100"), "the magazine loaded");
            Assert.False(run.Button(I18n.T("ui.struct.loadAmmo")).enabledInHierarchy);
            // The ship is moved to 3000, 3000 and waits to dock so that BuyAmmo can be sent; the
            // open page must then enable its load button for the new ammo.
            run.Session.MoveTo(3000, 3000);
            run.Until(() => run.Session.Player.AtStation, "docked");
            run.Session.Shop(new ShopAction { Kind = ShopActionKind.BuyAmmo, ItemId = "laser_heavy", Count = 10 });
            run.Until(() => run.Button(I18n.T("ui.struct.loadAmmo")).enabledInHierarchy, "ammo to load, bought while the page is open");
            // Removal asks for confirmation too.
            run.Click(I18n.T("ui.struct.remove"));
            run.Click(I18n.T("ui.social.really"));
            run.Until(() => Shows(run, I18n.T("ui.struct.none")), "the turret removed");
        }

        [Fact]
        public void FactionShowsTheStandingsAndTheirChange()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => Shows(run, I18n.T("ui.faction.pickTitle")), "the faction picker");
            run.Click(I18n.T("factions.aurora.name"));
            run.App.OpenPage("faction");
            // Before any kill the sectors read uncontrolled, and Haven must be listed on the
            // faction page itself.
            run.Until(() => Shows(run, I18n.T("sectorOverview.uncontrolled")) && OnPage(run, I18n.T("sectors.haven")), "the standings");

            run.Until(() => run.Session.Frame.Any(e => e.Kind == EntityKind.Npc), "an NPC in view");
            // Nearest NPC by Manhattan distance; the ship goes 150 below it and must get within 60
            // of that point by the same measure.
            var npc = run.Session.Frame.Where(e => e.Kind == EntityKind.Npc)
                .OrderBy(e => Math.Abs(e.X - run.Session.Self.X) + Math.Abs(e.Y - run.Session.Self.Y)).First();
            run.Session.MoveTo(npc.X, npc.Y - 150);
            run.Until(() => Math.Abs(run.Session.Self.X - npc.X) + Math.Abs(run.Session.Self.Y - npc.Y + 150) < 60, "the ship beside an NPC");
            // Attacks through the session directly, not through a click.
            run.Session.Attack(npc.Id);
            run.Until(() => run.Session.Frame.All(e => e.Id != npc.Id), "the NPC destroyed");
            // Refresh asks for the standings again; the kill made while in Aurora is expected to
            // give it control.
            run.Click(I18n.T("ui.faction.refresh"));
            run.Until(() => Shows(run, I18n.T("sectorOverview.controlledBy", ("faction", I18n.T("factions.aurora.name")))), "Aurora in control");
        }

        [Fact]
        public void AchievementsShowProgressAndWearTheTitle()
        {
            using var run = new ClientRun();
            // Before Start, an achievement with no stages is put first in the server's catalogue
            // under the world's gate, and the page must still draw.
            lock (GameHub.World.Gate) GameHub.World.Catalogue.Achievements.Insert(0, new server::Priviria.V1.AchievementInfo { Id = "unstaged", NameKey = "achievements.unstaged.name" });
            run.Start().RegisterAndPlay();
            run.App.OpenPage("achievements");
            // The newcomer title shows between guillemets.
            run.Until(() => Shows(run, "«" + I18n.T("titles.newcomer") + "»") && Shows(run, I18n.T("achievements.hunter.name")), "the achievements, one of them with no stages");
            // Exactly one screen line reads 0 / 3.
            Assert.Single(run.Screen.Split('\n'), line => line == "0 / 3");
            run.Click(I18n.T("ui.titles.wear"));
            // Done once the player state names newcomer and the button has turned to take off.
            run.Until(() => run.Session.Player.ActiveTitleId == "newcomer" && Shows(run, I18n.T("ui.titles.takeOff")), "the title worn");
        }

        [Fact]
        public void ClanFoundThenLeave()
        {
            using var run = Playing("clan");
            run.Until(() => Shows(run, I18n.T("ui.clan.found")), "the clan page");
            long money = run.Session.Player.Money;
            run.Type(I18n.T("ui.clan.name"), "Star Riders");
            run.Type(I18n.T("ui.clan.tag"), "STAR");
            run.Click(I18n.T("ui.clan.create"));
            // The clan shows as [TAG] Name with the founder rank; founding costs 500.
            run.Until(() => Shows(run, "[STAR] Star Riders") && Shows(run, I18n.T("ui.clan.founder")), "the founded clan");
            Assert.Equal(money - 500, run.Session.Player.Money);
            run.Click(I18n.T("ui.clan.leave"));
            run.Click(I18n.T("ui.social.really"));
            run.Until(() => !run.Session.Clan.InClan && Shows(run, I18n.T("ui.clan.found")), "the clan left");
        }

        [Fact]
        public void ARefusedActionShowsItsReason()
        {
            using var run = Playing("clan");
            run.Until(() => Shows(run, I18n.T("ui.clan.found")), "the clan page");
            run.Type(I18n.T("ui.clan.name"), "Star Riders");
            // A one-letter tag is refused with invalid_clan_tag; the reason shows and then goes
            // away by itself.
            run.Type(I18n.T("ui.clan.tag"), "S");
            run.Click(I18n.T("ui.clan.create"));
            run.Until(() => Shows(run, I18n.T("socialResult.invalid_clan_tag")), "the reason");
            Assert.False(run.Session.Clan.InClan);
            run.Until(() => !Shows(run, I18n.T("socialResult.invalid_clan_tag")), "the reason expired");
        }

        [Fact]
        public void FriendsAcceptARequest()
        {
            using var run = Playing("friends");
            using var other = Other(run, "wingman");
            // The second pilot, wingman, sends a friend request by name to the test's pilot.
            Send(other, new ClientMessage { FriendAction = new FriendAction { Kind = FriendActionKind.SendRequest, TargetName = "pilot" } });
            run.Until(() => Shows(run, "wingman") && Shows(run, I18n.T("ui.friends.requests")), "the request");
            run.Click(I18n.T("ui.social.accept"));
            // After accepting, the requests section is gone and the online section shows.
            run.Until(() => Shows(run, I18n.T("ui.friends.online")) && !Shows(run, I18n.T("ui.friends.requests")), "the new friend");
            Assert.Equal("wingman", run.Session.Friends.Friends.Single().DisplayName);
        }

        [Fact]
        public void GroupAcceptAnInvitationThenLeave()
        {
            using var run = Playing("group");
            using var other = Other(run, "wingman");
            // wingman invites the test's pilot into a group; accepting makes two members.
            Send(other, new ClientMessage { GroupAction = new GroupAction { Kind = GroupActionKind.Invite, TargetName = "pilot" } });
            run.Until(() => Shows(run, I18n.T("ui.social.invitedBy", ("name", "wingman"))), "the invitation");
            run.Click(I18n.T("ui.social.accept"));
            run.Until(() => run.Session.Group.Members.Count == 2 && Shows(run, I18n.T("ui.group.leader")), "the group");
            // The members' hull and shield labels are on the group page itself.
            Assert.True(OnPage(run, I18n.T("hud.hull")) && OnPage(run, I18n.T("hud.shield")));
            run.Click(I18n.T("ui.group.leave"));
            run.Click(I18n.T("ui.social.really"));
            run.Until(() => !run.Session.Group.InGroup && Shows(run, I18n.T("ui.group.none")), "the group left");
        }
    }
}
