// Stand-in for the game's server: one client's game WebSocket, with a queue of frames to write.
using System.Net.WebSockets;
using System.Threading.Channels;
using Google.Protobuf;
using Priviria.V1;

namespace Selbevan.GameServer
{
    /// <summary>One game socket: frames are queued by the world (under its lock) and written by one task;
    /// a close code queued after them closes the socket once they are out.</summary>
    public sealed class Link
    {
        readonly WebSocket socket;
        readonly Channel<(byte[] frame, int close)> outbox = Channel.CreateUnbounded<(byte[], int)>();
        readonly CancellationTokenSource done = new CancellationTokenSource();

        public Link(WebSocket socket)
        {
            this.socket = socket;
        }

        public void Send(ServerMessage message)
        {
            outbox.Writer.TryWrite((message.ToByteArray(), 0));
        }

        /// <summary>Close with this code after what is queued.</summary>
        public void Close(int code)
        {
            outbox.Writer.TryWrite((null, code));
        }

        public async Task WriteAsync()
        {
            try
            {
                await foreach (var (frame, close) in outbox.Reader.ReadAllAsync(done.Token))
                {
                    if (frame != null)
                    {
                        await socket.SendAsync(frame, WebSocketMessageType.Binary, true, done.Token);
                        continue;
                    }
                    // The client answers the close; until then (at most a while) the socket stays, so the close
                    // frame is read before the connection goes.
                    await socket.CloseOutputAsync((WebSocketCloseStatus)close, "", CancellationToken.None);
                    done.CancelAfter(TimeSpan.FromSeconds(2));
                    return;
                }
            }
            catch (Exception) { }
            done.Cancel();
        }

        /// <summary>Read client messages until the socket closes (either side).</summary>
        public async Task ReadAsync(Action<ClientMessage> handle)
        {
            var buffer = new byte[64 * 1024];
            var frame = new MemoryStream();
            try
            {
                while (!done.IsCancellationRequested)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, done.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    frame.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    ClientMessage message = ClientMessage.Parser.ParseFrom(frame.ToArray());
                    frame.SetLength(0);
                    handle(message);
                }
            }
            catch (Exception) { }
            outbox.Writer.TryComplete();
        }
    }
}
