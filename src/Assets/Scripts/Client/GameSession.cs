using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Priviria.V1;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// The game session of the signed-in account: one WebSocket to the game server. Frames are read and parsed
    /// on a background thread and queued; <see cref="Update"/> applies them on the main thread, raises the
    /// events and builds the interpolated <see cref="Frame"/>. Intents go out as <see cref="ClientMessage"/>s.
    /// </summary>
    public partial class GameSession : MonoBehaviour
    {
        /// <summary>What happens when an orderly leave has run its countdown.</summary>
        public enum LeaveGoal
        {
            None,
            Quit,
            SignOut,
            StartScreen,
        }

        /// <summary>The server's close code that ends an orderly logout.</summary>
        public const int LogoutCloseCode = 4015;
        /// <summary>The server's close code for a token it does not know.</summary>
        public const int UnauthorizedCloseCode = 4001;
        /// <summary>The server's close code when a demo's time is up.</summary>
        public const int DemoOverCloseCode = 4020;
        /// <summary>
        /// The pause between reconnect attempts while the phase is Reconnecting.
        /// </summary>
        const float ReconnectSeconds = 2f;
        const float PingSeconds = 2f;

        public static GameSession Instance { get; private set; }

        /// <summary>True once an orderly quit has ended; then the application may close.</summary>
        public static bool QuitAllowed { get; private set; }

        public ApiClient Api { get; private set; }
        public AccountInfo Account { get; private set; }
        /// <summary>
        /// Either the account or the Welcome can mark the session as a demo.
        /// </summary>
        public bool IsDemo => (Account != null && Account.is_demo) || (Welcome != null && Welcome.IsDemo);
        public SessionPhase Phase { get; private set; } = SessionPhase.LoggedOut;
        /// <summary>The goal of the orderly leave under way; None when there is none.</summary>
        public LeaveGoal Leaving { get; private set; }
        /// <summary>The WebSocket close code of the last disconnect (4015 = orderly logout); 0 before any.</summary>
        public int LastCloseCode { get; private set; }

        public event Action PhaseChanged;

        /// <summary>
        /// Now is also read on the socket's background threads to stamp messages, where Unity's
        /// Time can't be used.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>What the sockets said, in order: a message, or (message null) the close code.</summary>
        readonly ConcurrentQueue<(int generation, ServerMessage message, int code, double at)> inbox =
            new ConcurrentQueue<(int, ServerMessage, int, double)>();
        Connection connection;
        int generation;
        double reconnectAt, pingAt;
        string logoutNotice = "";

        /// <summary>Seconds since this session object started, on its own clock.</summary>
        double Now => clock.Elapsed.TotalSeconds;

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            Drop();
            // Another instance may already have taken Instance; only our own reference is cleared.
            if (Instance == this) Instance = null;
        }

        void OnApplicationQuit()
        {
            Drop();
        }

        /// <summary>The HTTP client whose server and token the game socket uses.</summary>
        public void Configure(ApiClient api)
        {
            Api = api;
        }

        /// <summary>Enter the game as a signed-in account: open the game socket; Playing once the Welcome arrives.</summary>
        public void Begin(AccountInfo account)
        {
            // Dropping first bumps the generation, so nothing from an earlier socket reaches the
            // new session.
            Drop();
            Account = account;
            Leaving = LeaveGoal.None;
            logoutNotice = "";
            ResetWorld();
            SetPhase(SessionPhase.Connecting);
            Connect();
        }

        /// <summary>The faction the account has chosen: kept on the account and told as a change of the player's
        /// state, which the remembered login follows.</summary>
        public void SetFaction(string factionId)
        {
            if (Account == null) return;
            Account.faction_id = factionId;
            PlayerStateChanged?.Invoke();
        }

        /// <summary>Sign out at once: close the socket, forget the session token, back to the start screen.</summary>
        public void Logout()
        {
            Drop();
            Leaving = LeaveGoal.None;
            if (Api != null) Api.SessionToken = "";
            RememberedLogin.ForgetSession();
            ResetWorld();
            SetPhase(SessionPhase.LoggedOut);
        }

        /// <summary>Ask the server for an orderly logout; its countdown ends with close code 4015 and then
        /// <paramref name="goal"/> happens. Out of the world (or without a ship) the goal happens at once.</summary>
        public void LeaveOrderly(LeaveGoal goal)
        {
            Leaving = goal;
            // The countdown runs on the server, so out of the game the goal is carried out at
            // once.
            if (Phase != SessionPhase.Playing)
            {
                Finish(goal);
                return;
            }
            Send(new ClientMessage { RequestLogout = new RequestLogout() });
        }

        /// <summary>Take back the orderly leave under way.</summary>
        public void CancelLogout()
        {
            Leaving = LeaveGoal.None;
            logoutEndsAt = 0;
            Send(new ClientMessage { CancelLogout = new Priviria.V1.CancelLogout() });
        }

        /// <summary>Seconds left of the logout countdown; 0 when none runs.</summary>
        public int LogoutSecondsLeft => logoutEndsAt > Now ? (int)Math.Ceiling(logoutEndsAt - Now) : 0;

        /// <summary>The reason the server ended the session, once, for the start screen; "" when none.</summary>
        public string TakeLogoutNotice()
        {
            // The notice is handed out once and then cleared.
            string notice = logoutNotice;
            logoutNotice = "";
            return notice;
        }

        /// <summary>Send an intent; dropped when no socket is open.</summary>
        public void Send(ClientMessage message)
        {
            // The message is serialised now; the bytes wait in the connection's outbox until they
            // are written.
            connection?.Send(message.ToByteArray());
        }

        void Update()
        {
            while (inbox.TryDequeue(out var item))
            {
                // Stale items from an earlier generation are skipped, including their close codes.
                if (item.generation != generation) continue;
                if (item.message != null) Apply(item.message, item.at);
                else OnClosed(item.code);
            }
            // The connection == null check allows one attempt at a time. A failed attempt queues
            // close code 0, and OnClosed then schedules the next one.
            if (Phase == SessionPhase.Reconnecting && connection == null && Now >= reconnectAt)
            {
                reconnectAt = Now + ReconnectSeconds;
                Connect();
            }
            // Pings go out every PingSeconds, only while Playing.
            if (Phase == SessionPhase.Playing && Now >= pingAt)
            {
                pingAt = Now + PingSeconds;
                Send(new ClientMessage { Ping = new Ping { ClientTimeUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() } });
            }
            BuildFrame();
        }

        void SetPhase(SessionPhase phase)
        {
            // Setting the same phase raises no event.
            if (Phase == phase) return;
            Phase = phase;
            PhaseChanged?.Invoke();
        }

        void OnClosed(int code)
        {
            LastCloseCode = code;
            // Clearing the connection is what lets Update's reconnect check fire.
            connection = null;
            logoutEndsAt = 0;
            if (code == LogoutCloseCode)
            {
                // With no goal set, Finish still drops the socket and returns to LoggedOut.
                Finish(Leaving);
            }
            else if (code == UnauthorizedCloseCode || code == DemoOverCloseCode)
            {
                logoutNotice = I18n.T(code == DemoOverCloseCode ? "ui.demo.ended" : "ui.net.sessionEnded");
                Logout();
            }
            else if (Phase != SessionPhase.LoggedOut)
            {
                reconnectAt = Now + ReconnectSeconds;
                SetPhase(SessionPhase.Reconnecting);
            }
        }

        /// <summary>The end of an orderly leave.</summary>
        void Finish(LeaveGoal goal)
        {
            Leaving = LeaveGoal.None;
            // Only SignOut forgets the session token; Quit and StartScreen keep it.
            if (goal == LeaveGoal.SignOut)
            {
                Logout();
                return;
            }
            Drop();
            ResetWorld();
            SetPhase(SessionPhase.LoggedOut);
            if (goal == LeaveGoal.Quit)
            {
                // QuitAllowed is set first, so it is already true when the quit begins.
                QuitAllowed = true;
                Application.Quit();
            }
        }

        void Connect()
        {
            Drop();
            string baseUrl = Api != null ? Api.BaseUrl : "";
            string url = (baseUrl.StartsWith("https") ? "wss" + baseUrl.Substring(5) : "ws" + baseUrl.Substring(Math.Min(4, baseUrl.Length)))
                + "/ws?token=" + Uri.EscapeDataString(Api != null ? Api.SessionToken : "");
            int gen = ++generation;
            connection = new Connection(this, gen);
            connection.Open(url);
        }

        /// <summary>Close the current socket, if any; what it still says is ignored.</summary>
        void Drop()
        {
            // The generation is bumped before closing, so whatever the old socket still queues is
            // stale.
            generation++;
            connection?.Close();
            connection = null;
        }

        /// <summary>One WebSocket: a background task reads and parses frames into the session's queue, another
        /// writes the queued intents.</summary>
        sealed class Connection
        {
            readonly GameSession session;
            readonly int generation;
            readonly ClientWebSocket socket = new ClientWebSocket();
            readonly ConcurrentQueue<byte[]> outbox = new ConcurrentQueue<byte[]>();
            /// <summary>
            /// Counts queued frames, so the writer wakes once per Send.
            /// </summary>
            readonly SemaphoreSlim pending = new SemaphoreSlim(0);
            readonly CancellationTokenSource stop = new CancellationTokenSource();

            public Connection(GameSession session, int generation)
            {
                this.session = session;
                this.generation = generation;
            }

            public void Open(string url)
            {
                Task.Run(() => Run(url));
            }

            /// <summary>
            /// Frames sent before the socket is connected stay queued and are written once the
            /// writer starts.
            /// </summary>
            public void Send(byte[] frame)
            {
                outbox.Enqueue(frame);
                pending.Release();
            }

            public void Close()
            {
                Task.Run(async () =>
                {
                    try
                    {
                        // The close handshake is only tried on an open socket, and its failure is
                        // ignored. Cancelling then ends both the reader and the writer.
                        if (socket.State == WebSocketState.Open)
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                    catch (Exception) { }
                    stop.Cancel();
                    socket.Dispose();
                });
            }

            async Task Run(string url)
            {
                int code = 0;
                try
                {
                    await socket.ConnectAsync(new Uri(url), stop.Token);
                    // The writer starts only after the connect succeeds.
                    _ = Task.Run(Write);
                    // Messages larger than the buffer build up in frame until EndOfMessage.
                    var buffer = new byte[64 * 1024];
                    var frame = new System.IO.MemoryStream();
                    while (!stop.IsCancellationRequested)
                    {
                        WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // A close without a status reports Empty (1005).
                            code = (int)(result.CloseStatus ?? WebSocketCloseStatus.Empty);
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            break;
                        }
                        frame.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage) continue;
                        // A frame that fails to parse throws, which ends the connection with code
                        // 0 and leads to a reconnect.
                        ServerMessage message = ServerMessage.Parser.ParseFrom(frame.ToArray());
                        frame.SetLength(0);
                        session.inbox.Enqueue((generation, message, 0, session.Now));
                    }
                }
                catch (Exception)
                {
                    // A dropped or refused connection: code 0, the session decides what follows.
                }
                stop.Cancel();
                socket.Dispose();
                // Every ending queues exactly one close marker, whether it was a close frame, an
                // error or a cancel.
                session.inbox.Enqueue((generation, null, code, session.Now));
            }

            async Task Write()
            {
                try
                {
                    while (!stop.IsCancellationRequested)
                    {
                        await pending.WaitAsync(stop.Token);
                        while (outbox.TryDequeue(out byte[] frame))
                            await socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, stop.Token);
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
