using Selbevan.Client;
using Xunit;

namespace Selbevan.Tests
{
    [Collection("client")]
    public class StartTests
    {
        [Fact]
        public void StartScreenShowsTheServerStatus()
        {
            using var run = new ClientRun().Start();
            run.Until(() => run.App.Auth.ServerStatus.StartsWith("✓"), "the server status");
            run.Frames(30);
            Assert.Contains(I18n.T("auth.login"), run.Screen);
            Assert.DoesNotContain(run.Log, l => l.StartsWith("Exception") || l.StartsWith("Error"));
        }

        [Fact]
        public void RegisterThenPlay()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Frames(10);
            Assert.Equal("pilot", run.Session.Account.username);
            Assert.True(run.Session.Welcome != null && run.Session.Catalogue != null);
        }
    }
}
