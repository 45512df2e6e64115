// Stand-in for the game's server: the game's WebSocket at /ws, one per signed-in client.

namespace Selbevan.GameServer
{
    /// <summary>Maps the game socket: <c>/ws?token=…</c>. An unknown token is closed with 4001; a known one
    /// joins the world, which sends Welcome, Catalogue, PlayerState and then the snapshots.</summary>
    public static class GameHub
    {
        public const int UnauthorizedCloseCode = 4001;

        /// <summary>The world of the server last mapped.</summary>
        public static World World { get; private set; }

        public static void Map(WebApplication app)
        {
            World world = World.Load();
            World = world;
            world.Start(app.Lifetime.ApplicationStopping);
            app.Map("/ws", async (HttpContext context) =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    return;
                }
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                var link = new Link(socket);
                // A server going down says so (1001, going away) rather than keep the socket to its end.
                using CancellationTokenRegistration stopping = app.Lifetime.ApplicationStopping.Register(() => link.Close(1001));
                Task writing = link.WriteAsync();
                Account account = Accounts.ByToken(context.Request.Query["token"].ToString());
                if (account == null)
                {
                    link.Close(UnauthorizedCloseCode);
                    await writing;
                    return;
                }
                Pilot pilot = world.Join(account, link);
                await link.ReadAsync(message => world.Handle(pilot, link, message));
                world.Leave(pilot, link);
                await writing;
            });
        }
    }
}
