// Stand-in for the game's server, on loopback: the HTTP API (Api.cs) and the game's WebSocket (GameHub.cs).
// Run: dotnet run --project stubs/GameServer -- --urls http://127.0.0.1:5080

namespace Selbevan.GameServer
{
    /// <summary>Starts and stops the stand-in server; tests start it in-process on a free port.</summary>
    public static class ServerHost
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";
        static WebApplication running;

        /// <summary>A fresh server (accounts and game reset) listening on <paramref name="url"/>; port 0 picks
        /// a free one, which <c>app.Urls</c> then names.</summary>
        public static WebApplication Start(string url)
        {
            Stop();
            Accounts.Reset();
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            WebApplication app = builder.Build();
            app.UseWebSockets();
            Api.Map(app);
            GameHub.Map(app);
            app.MapGet("/api/sectors", () => Results.Json(GameHub.World.Overview()));
            // Started off the caller's SynchronizationContext: a test's frame loop must not have to run it.
            Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
            running = app;
            return app;
        }

        public static void Stop()
        {
            WebApplication app = running;
            running = null;
            if (app == null) return;
            Task.Run(async () =>
            {
                await app.StopAsync();
                await app.DisposeAsync();
            }).GetAwaiter().GetResult();
        }

        static void Main(string[] args)
        {
            string url = DefaultUrl;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--urls" && i + 1 < args.Length) url = args[i + 1];
                else if (args[i].StartsWith("--urls=", StringComparison.Ordinal)) url = args[i].Substring(7);
                else if (args[i] == "--desktop-build" && i + 1 < args.Length) Api.DesktopBuild = int.Parse(args[i + 1]);
                else if (args[i] == "--event-timing" && i + 1 < args.Length)
                    World.EventTiming = (double.Parse(args[i + 1].Split(',')[0]), double.Parse(args[i + 1].Split(',')[1]));
            }
            WebApplication app = Start(url);
            Console.WriteLine("Stand-in game server listening on " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
        }
    }
}
