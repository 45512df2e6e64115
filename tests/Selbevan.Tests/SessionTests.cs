/*
 * Tests the client's ApiClient and GameSession against a running server: API failures coming back
 * as ApiException codes, every kind of intent answered, reconnecting through a slow relay, and a
 * quit that waits out the logout countdown. The reconnect test routes the client through Relay, a
 * local TCP forwarder that reads its delay for each new connection, so the test can slow the
 * network after signing in.
 */
extern alias server;
using System.Net;
using System.Net.Sockets;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using Xunit;
using GameHub = server::Selbevan.GameServer.GameHub;
using ServerHost = server::Selbevan.GameServer.ServerHost;

namespace Selbevan.Tests
{
    /// <summary>The game session and the HTTP API against the server stand-in.</summary>
    [Collection("client")]
    public class SessionTests
    {
        [Fact]
        public async Task ApiErrorsComeBackAsTheirCodes()
        {
            using var run = new ClientRun();
            var api = new ApiClient(run.Url);
            // An empty username is refused at registration.
            Assert.Equal("INVALID_USERNAME", (await Assert.ThrowsAsync<ApiException>(() => api.Register("", "secret-pass", "", ""))).Code);
            // Five wrong passwords each fail; the sixth try is rate limited with 429 even with
            // another password, and a retry wait of 1 to 30 seconds.
            for (int i = 0; i < 5; i++)
                Assert.Equal("LOGIN_FAILED", (await Assert.ThrowsAsync<ApiException>(() => api.Login("admin", "wrong-pass"))).Code);
            ApiException limited = await Assert.ThrowsAsync<ApiException>(() => api.Login("admin", "admin"));
            Assert.Equal((429, "RATE_LIMITED"), (limited.Status, limited.Code));
            Assert.InRange(limited.RetryAfterSeconds, 1, 30);

            api.SessionToken = "no-such-token";
            // An unknown token makes Me return null rather than throw.
            Assert.Null(await api.Me());
            // An empty base address fails as NETWORK_ERROR, as does any call once ServerHost is
            // stopped.
            Assert.Equal("NETWORK_ERROR", (await Assert.ThrowsAsync<ApiException>(() => new ApiClient("").Download("/download/x", run.Prefs, _ => { }))).Code);
            ServerHost.Stop();
            Assert.Equal("NETWORK_ERROR", (await Assert.ThrowsAsync<ApiException>(() => api.Version())).Code);
        }

        [Fact]
        public void IntentsReachTheServerAndTheAnswersComeBack()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            GameSession session = run.Session;
            run.Until(() => session.HasSelf, "the own ship");
            // Collects shop answers from the event; exactly one is expected.
            var shop = new List<ShopResult>();
            session.ShopResultReceived += shop.Add;

            EntityState start = session.Self;
            // Every intent is sent before any wait, then each answer is awaited in turn.
            session.MoveTo(start.X + 200, start.Y);
            session.SelectAmmoSlot(1, false);
            session.AcceptQuest("first_hunt");
            session.TrackQuest("first_hunt");
            session.SendChat(ChatChannel.Sector, "hello sector", "");
            // Buys a finite kind of ammo, the first catalogue entry that is not Infinite.
            session.Shop(new ShopAction { Kind = ShopActionKind.BuyAmmo, ItemId = session.Catalogue.Ammo.First(a => !a.Infinite).Id, Count = 10 });

            run.Until(() => session.Self.X > start.X + 50, "the ship moving");
            run.Until(() => session.Player.ActiveAmmoSlot == 1, "the ammo slot");
            run.Until(() => session.Player.ActiveQuests.Any(q => q.QuestId == "first_hunt" && q.Tracked), "the tracked quest");
            run.Until(() => session.Chat.Any(l => l.Own && l.Body == "hello sector"), "the chat line");
            run.Until(() => shop.Count == 1, "the shop answer");
            Assert.Equal(ShopActionKind.BuyAmmo, shop[0].Kind);

            session.AbandonQuest("first_hunt");
            run.Until(() => session.Player.ActiveQuests.Count == 0, "the quest abandoned");
        }

        [Fact]
        public void ALostConnectionComesBackOverANetworkSlowerThanTheRedial()
        {
            using var run = new ClientRun();
            // The relay's lambda captures delay, so a later change applies to the connections made
            // after it.
            var delay = TimeSpan.Zero;
            run.Url = Relay(run.Url, () => delay);
            run.Start().RegisterAndPlay();
            delay = TimeSpan.FromSeconds(3);
            // Closes the pilot's server link with code 1001 under the world's gate, which drops
            // the client into Reconnecting.
            lock (GameHub.World.Gate) GameHub.World.PilotOf("pilot").Link.Close(1001);
            run.Until(() => run.Session.Phase == SessionPhase.Reconnecting, "the connection lost");
            // The client must get back into play even though each connection now waits 3 s in the
            // relay.
            run.Until(() => run.Session.Phase == SessionPhase.Playing, "the game again, each connection taking 3 s");
        }

        /// <summary>A loopback relay to <paramref name="url"/> that holds each new connection for the delay of the
        /// moment before it goes on: a slow network.</summary>
        static string Relay(string url, Func<TimeSpan> delay)
        {
            // Port 0 lets the system pick a free port, read back at the end for the returned
            // address.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = new Uri(url);
            // Accepts forever on a background task and gives each connection a task of its own.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient near = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        // The delay is read when the connection arrives, so it follows the test's
                        // current value.
                        await Task.Delay(delay());
                        using TcpClient far = new TcpClient();
                        using (near)
                        {
                            await far.ConnectAsync(server.Host, server.Port);
                            // WhenAny ends the pair once either direction finishes; leaving the
                            // usings then closes both sockets.
                            await Task.WhenAny(near.GetStream().CopyToAsync(far.GetStream()), far.GetStream().CopyToAsync(near.GetStream()));
                        }
                    });
                }
            });
            return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void ClosingTheWindowLeavesOrderly()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            GameSession session = run.Session;
            run.Until(() => session.SelfAlive, "the own ship");

            // Quit starts a leave with the Quit goal and does not end the program at once.
            Application.Quit();
            Assert.False(Host.QuitRequested);
            Assert.Equal(GameSession.LeaveGoal.Quit, session.Leaving);
            run.Until(() => session.LogoutSecondsLeft > 0, "the countdown");
            int first = session.LogoutSecondsLeft;
            run.Until(() => session.LogoutSecondsLeft < first, "the countdown running");
            session.CancelLogout();
            float hold = Time.realtimeSinceStartup + 1.5f; // the server's countdown would send its next second by then
            run.Until(() => Time.realtimeSinceStartup > hold, "a while");
            // Cancelling clears the countdown and the goal and keeps the session playing.
            Assert.Equal((0, GameSession.LeaveGoal.None, SessionPhase.Playing), (session.LogoutSecondsLeft, session.Leaving, session.Phase));

            Application.Quit();
            run.Until(() => Host.QuitRequested, "the end of the countdown", 10);
            // After the countdown the socket closes with the logout code, the phase is LoggedOut
            // and the exit code is 0.
            Assert.Equal((GameSession.LogoutCloseCode, SessionPhase.LoggedOut, 0), (session.LastCloseCode, session.Phase, Host.ExitCode));
        }
    }
}
