/*
 * Checks what the server does with client actions that need more than a UI change: a reported chat
 * line is kept along with its reporter, a completed quest pays once and can be neither tracked nor
 * taken again, and gems exchange for money away from a station. Kept reads a private field of the
 * server's World by reflection, and StationPagesTests supplies the helpers that start play, change
 * server state, dock and open pages.
 */
extern alias server;
using System.Reflection;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using GameHub = server::Selbevan.GameServer.GameHub;
using World = server::Selbevan.GameServer.World;

namespace Selbevan.Tests
{
    /// <summary>What the server works out for the client's chat reports, quests and gem exchange.</summary>
    [Collection("client")]
    public class ServerAnswersTests
    {
        /// <summary>What the world keeps in a field of its own, read or changed under its gate.</summary>
        internal static T Kept<T>(string field) =>
            (T)typeof(World).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GameHub.World);

        [Fact]
        public void AReportedChatLineIsKeptWithTheLine()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            using var other = ProgressAndSocialPagesTests.Other(run, "vela");
            ProgressAndSocialPagesTests.Send(other, new ClientMessage { SendChatMessage = new SendChatMessage { Channel = ChatChannel.Sector, Body = "cheap gems here" } });
            run.Click(run.Root.Q<Button>(className: "h-chatbtn"));
            Label line = null;
            // line is assigned inside the wait so the found label can be clicked afterwards.
            run.Until(() => (line = run.Root.Q<VisualElement>(className: "h-chat__log").Query<Label>().ToList().FirstOrDefault(l => l.text.Contains("cheap gems"))) != null, "the line in the chat");
            run.Click(line);
            run.Click(I18n.T("chat.report"));
            // Reflection hands back the server's own list, so it is read under the world's gate
            // inside the wait.
            var reports = Kept<List<(server::Selbevan.GameServer.Pilot by, server::Priviria.V1.ChatMessage line)>>("reports");
            run.Until(() => { lock (GameHub.World.Gate) return reports.Any(r => r.by.Name == "pilot" && r.line.Body == "cheap gems here" && r.line.Sender.Name == "vela"); }, "the report kept");
        }

        /// <summary>Clicks the accept button on this quest's offer (the day's quests are offered first), then waits for the answer.</summary>
        static void Accept(ClientRun run, string quest, Func<bool> done)
        {
            string name = I18n.T("quests." + quest + ".name");
            // An offer is an enabled accept button whose grandparent holds a label with the
            // quest's name; Offer searches anew on each call, so the click uses the button present
            // then.
            Button Offer() => run.Find(b => ClientRun.Text(b) == I18n.T("quest.accept") && b.enabledInHierarchy && b.parent.parent.Query<Label>().ToList().Any(l => l.text == name));
            run.Until(() => Offer() != null, "the offer of " + name);
            run.Click(Offer());
            run.Until(done, "the answer to accepting " + name);
        }

        [Fact]
        public void ACompletedQuestIsNotTakenAgainNorAQuestNoLongerActiveTracked()
        {
            using var run = StationPagesTests.Play();
            // Five ore in the server's cargo give something to sell for First sale.
            StationPagesTests.Server(p => p.State.Cargo.Add(new server::Priviria.V1.CargoHolding { ResourceId = "ore", Count = 5 }));
            run.App.OpenPage("quests");
            Accept(run, "first_hunt", () => run.Session.Player.ActiveQuests.Count == 1);
            Accept(run, "first_sale", () => run.Session.Player.ActiveQuests.Count == 2);
            StationPagesTests.Act(run, I18n.T("quest.track"), () => run.Session.Player.ActiveQuests.Any(q => q.Tracked));
            Assert.Equal("first_hunt", run.Session.Player.ActiveQuests.Single(q => q.Tracked).QuestId);

            // Selling the ore completes "First sale", which pays once.
            StationPagesTests.Dock(run);
            StationPagesTests.Open(run, Key.V, "base");
            long money = run.Session.Player.Money;
            // Selling for 50 completes First sale and leaves one active quest; money grows by the
            // 50 proceeds plus a 100 reward.
            StationPagesTests.Act(run, I18n.T("actions.sellFor", ("proceeds", I18n.Number(50))), () => run.Session.Player.ActiveQuests.Count == 1);
            Assert.Equal(money + 50 + 100, run.Session.Player.Money);

            // Tracking the quest just done (the map's list may still send it) and taking it again are refused.
            run.App.OpenPage("quests");
            bool answered = false;
            // A refused accept leaves the quest count unchanged, so the AcceptQuestResult message
            // marks that an answer came.
            run.Session.MessageReceived += m => answered |= m.PayloadCase == ServerMessage.PayloadOneofCase.AcceptQuestResult;
            run.Session.TrackQuest("first_sale");
            Accept(run, "first_sale", () => answered);
            // first_hunt stays the one quest and still tracked, so tracking first_sale changed
            // nothing.
            Assert.True(run.Session.Player.ActiveQuests.Single().Tracked);
            // No second reward: money is still 150 above the earlier amount.
            Assert.Equal(money + 150, run.Session.Player.Money);
        }

        [Fact]
        public void GemsExchangeWithoutDocking()
        {
            using var run = StationPagesTests.Play();
            // Five gems are set on the server; exchanging 3 leaves 2 and adds 300 money, 100 a
            // gem.
            StationPagesTests.Server(p => p.State.PremiumCurrency = 5);
            run.Until(() => run.Session.Player.PremiumCurrency == 5, "the gems");
            StationPagesTests.Open(run, Key.B, "shop");
            StationPagesTests.Tab(run, I18n.T("categories.premium"));
            long money = run.Session.Player.Money;
            run.Type(I18n.T("ui.prices.exchange.amount"), "3");
            run.Click(I18n.T("ui.prices.exchange.button"));
            run.Until(() => run.Session.Player.PremiumCurrency == 2, "the exchange done");
            // The ship is not docked, so the exchange needs no station.
            Assert.False(run.Session.Player.AtStation);
            Assert.Contains(I18n.Number(money + 300), run.Screen);
        }
    }
}
