/*
 * Drives each dialog of the client from its opening, as a player would, against the server running
 * in this process. Every test starts its own ClientRun, signs in through the start screen and
 * reaches the dialog by keys or clicks. It then checks the screen and reads the server's side
 * through its static members: GameHub.World, Accounts and DialogApi.Feedback. The "client"
 * collection makes the tests run one after another.
 */
extern alias server;
using System.Text.RegularExpressions;
using Selbevan.Client;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using Accounts = server::Selbevan.GameServer.Accounts;
using DialogApi = server::Selbevan.GameServer.DialogApi;
using GameHub = server::Selbevan.GameServer.GameHub;
using ServerHost = server::Selbevan.GameServer.ServerHost;

namespace Selbevan.Tests
{
    /// <summary>The dialogs App.cs creates: trade, pause menu, feedback, demo banner, staff console, faction
    /// picker and the connection overlay, each from the start.</summary>
    [Collection("client")]
    public class DialogTests
    {
        /// <summary>Clicks the shown button of that text inside one dialog.</summary>
        internal static void ClickIn(ClientRun run, VisualElement dialog, string text) =>
            run.Click(dialog.Query<Button>().ToList().First(b => ClientRun.Text(b) == text && run.Find(x => x == b) != null));

        /// <summary>Registers and plays once the start screen has focused its name field (it does so a moment after
        /// it is built; a sign-in before that would leave the field holding the keys in the game).</summary>
        internal static void Play(ClientRun run, string user)
        {
            // Until the field has focus, typed keys would go to the game.
            run.Until(() => run.App.TextFocused, "the start screen's name field focused");
            run.RegisterAndPlay(user);
            // Two frames let the first game screen build.
            run.Frames(2);
        }

        [Fact]
        public void ATradeWithAPilotMovesTheOfferedMoneyAndGoods()
        {
            // Start is chained because it returns the run; the using still disposes the server and
            // prefs.
            using var run = new ClientRun().Start();
            Play(run, "trader");
            // Nova must appear among the known identities before its key can be targeted.
            run.Until(() => run.Session.Identities.Values.Any(i => i.Name == "Nova"), "Nova in the sector");
            // Targeting the ship, as a click on it does; its card then offers a trade.
            run.Session.Attack(run.Session.Identities.First(i => i.Value.Name == "Nova").Key);
            run.Until(() => run.Find(b => ClientRun.Text(b) == I18n.T("ui.trade")) != null, "the trade button");
            run.Click(I18n.T("ui.trade"));
            // Nova's opening offer is 100 money, shown inside the localized offer line.
            run.Until(() => run.Screen.Contains(I18n.T("ui.trade.theirOffer", ("name", "Nova"), ("offer", I18n.T("ui.trade.moneyAmount", ("amount", "100"))))), "Nova's offer");
            Assert.Contains(I18n.T("ui.trade.with", ("name", "Nova")), run.Screen);

            string charges = I18n.T("ammo.laser_heavy.name");
            // The trade fields are found by their labels. The money field takes 50.
            run.Type(I18n.T("ui.trade.money"), "50");
            // The charge field's label shows the held count, 50, before the ammo's name; this
            // field offers 10 of them.
            run.Type("50 × " + charges, "10");
            // The own offer shows on screen only after Update is clicked.
            run.Click(I18n.T("ui.trade.update"));
            run.Until(() => run.Screen.Contains(I18n.T("ui.trade.yourOffer", ("offer", I18n.T("ui.trade.moneyAmount", ("amount", "50")) + ", 10 × " + charges))), "the own offer");

            run.Click(I18n.T("ui.trade.confirm"));
            // Confirming closes the trade once it completes.
            run.Until(() => !run.App.Trade.IsOpen, "the trade done");
            Assert.DoesNotContain(I18n.T("ui.trade.with", ("name", "Nova")), run.Screen);
            // The money rises by Nova's 100 less the 50 given, hence 1050. The charges drop from
            // 50 by the 10 given, leaving 40.
            run.Until(() => run.Session.Player.Money == 1050 && run.Session.Player.Ammo.First(a => a.ItemId == "laser_heavy").Count == 40, "the own side moved");
            // Nova's side is read from the server's world under its Gate lock, since the server
            // ticks on other threads in this process. Nova gains the 10 charges to reach 60.
            lock (GameHub.World.Gate) Assert.Equal(60, GameHub.World.PilotOf("Nova").State.Ammo.First(a => a.ItemId == "laser_heavy").Count);
        }

        [Fact]
        public void EscapeOpensThePauseMenuWhoseLogoutLeavesOrderly()
        {
            using var run = new ClientRun().Start();
            Play(run, "pauser");
            run.Press(Key.Escape);
            // The menu opens within Press's own frames, so no wait is needed.
            Assert.True(run.App.Pause.IsOpen);
            ClickIn(run, run.App.Pause.Root, I18n.T("ui.logout"));
            // Logging out closes the menu and only marks the session as leaving to sign out. The
            // phase stays Playing until the server has closed the connection.
            Assert.False(run.App.Pause.IsOpen);
            Assert.Equal(GameSession.LeaveGoal.SignOut, run.Session.Leaving);
            Assert.Equal(SessionPhase.Playing, run.Session.Phase);
            run.Until(() => run.Session.Phase == SessionPhase.LoggedOut, "the orderly logout");
            // The close code shows the connection ended as a logout and not as a loss.
            Assert.Equal(GameSession.LogoutCloseCode, run.Session.LastCloseCode);
        }

        [Fact]
        public void FeedbackSentReachesTheServer()
        {
            using var run = new ClientRun().Start();
            Play(run, "critic");
            run.Press(Key.Escape);
            // Feedback sits behind the options page's info tab.
            ClickIn(run, run.App.Pause.Root, I18n.T("ui.page.options"));
            // The tab is the label's parent, found through the label's text.
            run.Click(run.Find<Label>(l => l.ClassListContains("k-tab__label") && l.text == I18n.T("ui.options.info")).parent);
            run.Click(I18n.T("ui.feedback"));
            run.Type(I18n.T("ui.feedback.label"), "More asteroids, please.");
            run.Click(I18n.T("ui.feedback.send"));
            run.Until(() => run.Screen.Contains(I18n.T("ui.feedback.sent")), "the thanks");
            // The server writes the list from its own threads, so it is read under its lock. Each
            // entry is the user's name, a colon and the text.
            lock (DialogApi.Feedback) Assert.Contains("critic: More asteroids, please.", DialogApi.Feedback);
        }

        [Fact]
        public void ADemoShowsItsTimeLeftAndAsksBeforeItLogsOut()
        {
            using var run = new ClientRun().Start();
            run.Until(() => run.App.TextFocused, "the start screen's name field focused");
            // The demo starts without an account form.
            run.Click(I18n.T("ui.demo.play"));
            run.Until(() => run.Session.Phase == SessionPhase.Playing, "the demo");
            Assert.True(run.Session.IsDemo && run.Session.Account.is_demo);
            run.Frames(2);
            // The localized time line gets a § where the time goes. The escaped pattern then swaps
            // § for a match of 10:00 to 9:50, so up to ten seconds may have passed. Multiline lets
            // ^ and $ match a single screen line.
            var timeLeft = new Regex("^" + Regex.Escape(I18n.T("ui.demo.timeLeft", ("time", "§"))).Replace("§", @"(10:00|9:5\d)") + "$", RegexOptions.Multiline);
            Assert.Matches(timeLeft, run.Screen);

            run.Press(Key.Escape);
            ClickIn(run, run.App.Pause.Root, I18n.T("ui.logout"));
            // In a demo, logout first opens the demo's leave prompt, and the session keeps playing
            // until it is answered.
            Assert.True(run.App.Demo.IsOpen);
            Assert.Contains(I18n.T("ui.demo.leaveTitle"), run.Screen);
            Assert.Equal(SessionPhase.Playing, run.Session.Phase);
            run.Click(I18n.T("ui.demo.leave"));
            run.Until(() => run.Session.Phase == SessionPhase.LoggedOut, "the start screen");
        }

        [Fact]
        public void TheStaffConsoleRunsACommandShowsItsTableAndCopiesItsLog()
        {
            using var run = new ClientRun().Start();
            run.Until(() => run.App.TextFocused, "the sign-in form, its name field focused");
            // The admin account signs in rather than registering.
            run.Type(I18n.T("auth.username"), "admin");
            run.Type(I18n.T("auth.password"), "admin");
            run.Click(I18n.T("auth.login"));
            run.Until(() => run.Session.Phase == SessionPhase.Playing, "the game");
            run.Frames(2);
            // P opens the staff console.
            run.Press(Key.P);
            Assert.True(run.App.Admin.IsOpen);
            Assert.Contains("players · ", run.Screen);
            run.App.Admin.DevType("players", true);
            // The result table's header row is tab-separated.
            run.Until(() => run.App.Admin.DevAllText().Contains("name\tsector\tx\ty"), "the table");
            Assert.Contains("admin\thaven\t", run.App.Admin.DevAllText());
            Assert.Contains("players: admin (haven ", run.App.Admin.DevAllText());
            // "haven" must also appear as a label of its own, a table cell, apart from the log
            // text.
            Assert.Contains("haven", run.App.Admin.Root.Query<Label>().ToList().Select(l => l.text));
            ClickIn(run, run.App.Admin.Root, I18n.T("ui.admin.copy"));
            // Copy puts the whole log on the clipboard, starting with the command as typed after
            // "> ".
            Assert.StartsWith("> players\n", UnityEngine.GUIUtility.systemCopyBuffer);
            Assert.Equal(run.App.Admin.DevAllText(), UnityEngine.GUIUtility.systemCopyBuffer);
        }

        [Fact]
        public void ANewAccountPicksItsFaction()
        {
            using var run = new ClientRun().Start();
            Play(run, "recruit");
            // A new account is shown the picker after entering the game.
            run.Until(() => run.Screen.Contains(I18n.T("ui.faction.pickTitle")), "the faction picker");
            run.Click(I18n.T("factions.vanta.name"));
            run.Until(() => !run.Screen.Contains(I18n.T("ui.faction.pickTitle")), "the picker closed");
            // The choice reaches the session's account, the server's account record and the
            // remembered login with its colour.
            Assert.Equal("vanta", run.Session.Account.faction_id);
            Assert.Equal("vanta", Accounts.ByName("recruit").FactionId);
            Assert.Equal("vanta", RememberedLogin.Load().factionId);
            Assert.NotEmpty(RememberedLogin.Load().factionColor);
        }

        [Fact]
        public void APickRefusedAsChosenBeforeTakesTheServersFaction()
        {
            using var run = new ClientRun().Start();
            Play(run, "returner");
            run.Until(() => run.Screen.Contains(I18n.T("ui.faction.pickTitle")), "the faction picker");
            // The server's record already holds a faction before the click, so the pick is refused
            // as chosen before.
            Accounts.ByName("returner").FactionId = "aurora";
            run.Click(I18n.T("factions.vanta.name"));
            run.Until(() => !run.Screen.Contains(I18n.T("ui.faction.pickTitle")), "the picker closed");
            // The client then takes the faction the server holds, not the one clicked.
            Assert.Equal("aurora", run.Session.Account.faction_id);
        }

        [Fact]
        public void TheServerGoingAwayShowsTheOverlayWhoseSignOutWorks()
        {
            using var run = new ClientRun().Start();
            Play(run, "castaway");
            // The server stops in-process while the client still plays.
            ServerHost.Stop();
            run.Until(() => run.Screen.Contains(I18n.T("ui.connection.lostTitle")), "the connection overlay");
            Assert.Equal(SessionPhase.Reconnecting, run.Session.Phase);
            ClickIn(run, run.Root.Q<VisualElement>("connection-overlay"), I18n.T("ui.logout"));
            // The overlay's logout ends the session at once, without the orderly wait of the pause
            // menu.
            Assert.Equal(SessionPhase.LoggedOut, run.Session.Phase);
            run.Frames(2);
            // The overlay is gone after the frames, and the sign-in screen is back.
            Assert.Null(run.Find<VisualElement>(e => e.name == "connection-overlay"));
            Assert.NotNull(run.Find(b => ClientRun.Text(b) == I18n.T("auth.login")));
        }
    }
}
