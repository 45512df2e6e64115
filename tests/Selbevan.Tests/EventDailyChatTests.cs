/*
 * Covers what the server runs and keeps past one pilot's play: a world event's portal leading into
 * an instance and back, the daily login streak and quests on two pages, and sector chat kept for
 * pilots who arrive later. The first test changes World.EventTiming around server start. The chat
 * test has a second pilot, made through ProgressAndSocialPagesTests, speak before this client
 * starts.
 */
extern alias server;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using World = server::Selbevan.GameServer.World;

namespace Selbevan.Tests
{
    /// <summary>What the server runs and keeps beyond one pilot's play: the world event into its instance, the daily
    /// login and quests, and the sector's chat lines.</summary>
    [Collection("client")]
    public class EventDailyChatTests
    {
        [Fact]
        public void TheEventsPortalLeadsIntoTheInstanceAndItsCloseShowsTheResult()
        {
            var timing = World.EventTiming;
            // The changed timing is set only around the constructor, which starts the server, and
            // restored at once so later tests see the saved value.
            World.EventTiming = (2, 10);
            using var run = new ClientRun();
            World.EventTiming = timing;
            run.Start().RegisterAndPlay();
            // The event counts as shown once it is active and its pill's name is on screen.
            run.Until(() => run.Session.WorldEvent is { Active: true } && run.Screen.Contains(I18n.T("events.rift")), "the event's pill");
            Landmark portal = run.Session.WorldEvent.Landmark;
            // The ship must come within 40 units of the portal's landmark before F enters it.
            PlayTests.FlyTo(run, new Vector2((float)portal.X, (float)portal.Y), 40, "the event's portal");
            run.Frames(3);
            run.Press(Key.F);
            string rift = I18n.T("sectors.rift");
            run.Until(() => run.Screen.Contains(I18n.T("hudModule.instanceWithName", ("name", rift))), "the instance");
            // The instance closes by itself; this wait allows 20 seconds, not the usual 15.
            run.Until(() => run.App.InstanceResult.IsOpen, "the instance closed", 20);
            // After the close the pilot is back in haven, and the event has ended.
            Assert.Equal("haven", run.Session.Welcome.SectorId);
            Assert.Contains(I18n.T("ui.instance.result", ("name", rift)), run.Screen);
            Assert.False(run.Session.WorldEvent.Active);
        }

        [Fact]
        public void TheDailyPanelAndTheTodayTabShowTheLoginsDay()
        {
            // -phone makes the client work out a phone device class from this command line.
            using var run = new ClientRun().Start("-phone");
            run.RegisterAndPlay();
            run.App.OpenPage("season");
            run.Until(() => run.Screen.Contains(I18n.T("ui.daily.days", ("count", 1))), "the daily panel");
            Assert.Contains(I18n.T("ui.daily.today"), run.Screen);
            Assert.Contains(I18n.T("ui.daily.fromDay", ("day", 7)), run.Screen);
            string[] today = run.Session.Daily.DailyQuestIds.Select(id => I18n.Def("quests", run.Session.Quest(id).NameKey)).ToArray();
            // The login day brings exactly two daily quests, named through their quest
            // definitions.
            Assert.Equal(2, today.Length);
            Assert.All(today, name => Assert.Contains(name, run.Screen));

            run.App.OpenPage("quests");
            run.Click(run.Find(b => ClientRun.Text(b) == I18n.T("ui.quest.today")));
            // The Today tab shows a one-day streak and none of the two quests done.
            run.Until(() => run.Screen.Contains(I18n.T("ui.quest.streakDays", ("count", 1))) && run.Screen.Contains("0 / 2"), "the Today tab");
            Assert.All(today, name => Assert.Contains(name, run.Screen));
        }

        [Fact]
        public void APilotComingInSeesTheSectorsEarlierLines()
        {
            using var run = new ClientRun();
            // The second pilot speaks before this client starts, so the line can reach it only as
            // earlier chat.
            using var other = ProgressAndSocialPagesTests.Other(run, "wingman");
            ProgressAndSocialPagesTests.Send(other, new ClientMessage { SendChatMessage = new SendChatMessage { Channel = ChatChannel.Sector, Body = "anyone out here?" } });
            run.Start().RegisterAndPlay();
            // Opening the chat shows its log.
            run.Click(run.Root.Q<Button>(className: "h-chatbtn"));
            run.Until(() => run.Root.Q<VisualElement>(className: "h-chat__log").Query<Label>().ToList().Any(l => l.text.Contains("anyone out here?")), "the earlier line");
        }
    }
}
