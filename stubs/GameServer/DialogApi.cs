// Stand-in for the game's server: the endpoints the client's dialogs call, feedback and the faction choice.
using System.Text.Json;

namespace Selbevan.GameServer
{
    /// <summary><c>POST /api/feedback {"text"}</c> keeps the text; <c>POST /api/faction {"faction_id"}</c> sets the
    /// faction of an account that has none and answers the account.</summary>
    public static class DialogApi
    {
        /// <summary>The feedback received, oldest first, as "username: text".</summary>
        public static readonly List<string> Feedback = new List<string>();

        public class Fields
        {
            public string text { get; set; } = "";
            public string faction_id { get; set; } = "";
        }

        public static void Map(WebApplication app)
        {
            lock (Feedback) Feedback.Clear();

            app.MapPost("/api/feedback", async (HttpRequest request) =>
            {
                Account account = Api.Caller(request);
                string text = ((await Read(request)).text ?? "").Trim();
                if (account == null) return Error(401, "NOT_SIGNED_IN");
                if (text.Length == 0 || text.Length > 2000) return Error(400, "INVALID_FEEDBACK");
                lock (Feedback) Feedback.Add(account.Username + ": " + text);
                return Results.Json(new { });
            });

            app.MapPost("/api/faction", async (HttpRequest request) =>
            {
                Account account = Api.Caller(request);
                string id = (await Read(request)).faction_id ?? "";
                if (account == null) return Error(401, "NOT_SIGNED_IN");
                if (!string.IsNullOrEmpty(account.FactionId)) return Error(409, "FACTION_ALREADY_CHOSEN");
                if (!GameHub.World.Catalogue.Factions.Any(f => f.Id == id && !f.Npc)) return Error(400, "UNKNOWN_FACTION");
                account.FactionId = id;
                return Results.Json(Api.Describe(account));
            });
        }

        static IResult Error(int status, string code) => Results.Json(new { error = code, message = code }, statusCode: status);

        static async Task<Fields> Read(HttpRequest request)
        {
            try
            {
                return await JsonSerializer.DeserializeAsync<Fields>(request.Body) ?? new Fields();
            }
            catch (JsonException)
            {
                return new Fields();
            }
        }
    }
}
