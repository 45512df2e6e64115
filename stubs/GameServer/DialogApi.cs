// Stand-in for the game's server: the endpoints the client's dialogs call, feedback and the faction choice.
namespace Selbevan.GameServer
{
    /// <summary><c>POST /api/feedback {"text"}</c> keeps the text; <c>POST /api/faction {"faction_id"}</c> sets the
    /// faction of an account that has none and answers the account.</summary>
    public static class DialogApi
    {
        /// <summary>The feedback received, oldest first, as "username: text".</summary>
        public static readonly List<string> Feedback = new List<string>();

        public static void Map(WebApplication app)
        {
            lock (Feedback) Feedback.Clear();

            app.MapPost("/api/feedback", async (HttpRequest request) =>
            {
                Account account = Api.Caller(request);
                string text = ((await Api.Read(request)).text ?? "").Trim();
                if (account == null) return Api.Error(401, "NOT_SIGNED_IN", "Not signed in.");
                if (text.Length == 0 || text.Length > 2000) return Api.Error(400, "INVALID_FEEDBACK", "1 to 2000 characters.");
                lock (Feedback) Feedback.Add(account.Username + ": " + text);
                return Results.Json(new { });
            });

            app.MapPost("/api/faction", async (HttpRequest request) =>
            {
                Account account = Api.Caller(request);
                string id = (await Api.Read(request)).faction_id ?? "";
                if (account == null) return Api.Error(401, "NOT_SIGNED_IN", "Not signed in.");
                if (!string.IsNullOrEmpty(account.FactionId)) return Api.Error(409, "FACTION_ALREADY_CHOSEN", "The faction is chosen.");
                if (!GameHub.World.Catalogue.Factions.Any(f => f.Id == id && !f.Npc)) return Api.Error(400, "UNKNOWN_FACTION", "Unknown faction.");
                account.FactionId = id;
                return Results.Json(Api.Describe(account));
            });
        }
    }
}
