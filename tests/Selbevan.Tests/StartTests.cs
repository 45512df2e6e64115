/*
 * Drives the client's start screen end to end through ClientRun, as a user would: it types into
 * fields found by their localized labels, clicks buttons by their text and presses keys, then
 * polls with Until for what the screen or session should show. Each test owns its ClientRun in a
 * using block, so the run is disposed even when an assertion fails.
 */
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Selbevan.Tests
{
    /// <summary>The start screen through Bootstrap, acted on as a user would.</summary>
    [Collection("client")]
    public class StartTests
    {
        /// <summary>
        /// Waits until the auth screen exists and the button that switches to registration is
        /// shown, so the tests that use it never type into a half-built form.
        /// </summary>
        static void AtStart(ClientRun run) =>
            run.Until(() => run.App.Auth != null && run.Find(b => ClientRun.Text(b) == I18n.T("auth.needAccount")) != null, "the start screen");

        [Fact]
        public void StartScreenShowsTheServerStatus()
        {
            using var run = new ClientRun().Start();
            run.Until(() => run.App.Auth.ServerStatus.StartsWith("✓"), "the server status");
            // Runs 30 more frames so that a later change to the status, or an exception or error
            // logged meanwhile, would show in the checks below.
            run.Frames(30);
            Assert.Equal("✓ Alpha · alpha-0.1.0", run.App.Auth.ServerStatus);
            Assert.Contains(I18n.T("auth.login"), run.Screen);
            Assert.DoesNotContain(run.Log, l => l.StartsWith("Exception") || l.StartsWith("Error"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ProbeReportsTheServerAndExits(bool serverUp)
        {
            // The test pairs serverUp with the expected outcome: probing with the server up must
            // exit with 0 and report its status, with it down exit 1 and the connection-lost text.
            using var run = new ClientRun(serverUp);
            string report = run.Prefs + ".report";
            run.Start("-probe", "-report", report);
            int code = Host.Run(30);
            // The report is read and deleted before any assertion, so a failing check leaves no
            // file behind; its verdict has the form url -> status.
            string verdict = File.ReadAllText(report).Trim();
            File.Delete(report);
            Assert.Equal(serverUp ? 0 : 1, code);
            Assert.Equal(run.Url + " -> " + (serverUp ? "✓ Alpha · alpha-0.1.0" : I18n.T("hud.connectionLost")), verdict);
        }

        [Fact]
        public void RegisterThenPlayThenSignOutAndBackIn()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            Assert.Equal("pilot", run.Session.Account.username);
            Assert.True(run.Session.Welcome != null && run.Session.Catalogue != null);
            Assert.True(run.App.Hud.Root.style.display != DisplayStyle.None, "the HUD shows");

            run.Press(Key.Escape);
            run.Click(I18n.T("ui.logout"));
            run.Until(() => run.Session.Phase == SessionPhase.LoggedOut, "the orderly sign-out", 10);
            // The close code must equal the session's logout code, showing the connection was
            // ended by the sign-out and not some other close.
            Assert.Equal(GameSession.LogoutCloseCode, run.Session.LastCloseCode);
            Assert.Equal("pilot", run.Field(I18n.T("auth.username")).value);

            run.Type(I18n.T("auth.password"), "secret-pass");
            run.Click(I18n.T("auth.login"));
            run.Until(() => run.Session.Phase == SessionPhase.Playing && run.Session.Player != null, "the game again");
        }

        [Fact]
        public void SignInErrorsShowOnTheForm()
        {
            using var run = new ClientRun().Start();
            AtStart(run);
            run.Type(I18n.T("auth.username"), "admin");
            run.Type(I18n.T("auth.password"), "wrong-pass");
            run.Click(I18n.T("auth.login"));
            run.Until(() => run.Screen.Contains(I18n.ApiError("LOGIN_FAILED")), "the login error");

            run.Click(I18n.T("auth.needAccount"));
            run.Type(I18n.T("auth.username"), "");
            run.Type(I18n.T("auth.password"), "secret-pass");
            run.Click(I18n.T("auth.register"));
            run.Until(() => run.Screen.Contains(I18n.ApiError("INVALID_USERNAME")), "the name error");
            // The error must be among the Labels under the username field's parent, next to the
            // field it concerns, not merely somewhere on the screen.
            Assert.Contains(I18n.ApiError("INVALID_USERNAME"), run.Field(I18n.T("auth.username")).parent.Query<Label>().ToList().Select(l => l.text));
            Assert.Equal(SessionPhase.LoggedOut, run.Session.Phase);
        }

        [Fact]
        public void ForgotPasswordShowsItsNotice()
        {
            using var run = new ClientRun().Start();
            AtStart(run);
            run.Click(I18n.T("auth.forgotPassword"));
            run.Type(I18n.T("auth.email"), "pilot@example.org");
            run.Click(I18n.T("auth.forgotSubmit"));
            run.Until(() => run.Screen.Contains(I18n.T("auth.forgotSentNotice")), "the reset notice");
        }

        [Fact]
        public void NextStartShowsTheRememberedProfileAndResumes()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => RememberedLogin.Load()?.session.Length > 0, "the login kept");

            // Starting again on the same run picks up the stored login: the profile shows while
            // the session stays LoggedOut until Enter resumes it.
            run.Start();
            run.Until(() => run.App.Auth.ShowsProfile && run.Screen.Contains("pilot"), "the remembered profile");
            Assert.Equal(SessionPhase.LoggedOut, run.Session.Phase);
            run.Press(Key.Enter);
            run.Until(() => run.Session.Phase == SessionPhase.Playing && run.Session.Player != null, "the resumed game");
            Assert.Equal("pilot", run.Session.Account.username);
        }
    }
}
