// Stand-in for the game's server: its HTTP API under /api/ (JSON, snake_case names, errors as
// {"error":"CODE","message":"…"}), as the client's ApiClient calls it.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Selbevan.GameServer
{
    /// <summary>The HTTP endpoints: version, register, login, me, demo start, password reset, legal pages,
    /// support and onboarding; and the desktop build offered under /download.</summary>
    public static class Api
    {
        /// <summary>The invite code the stand-in accepts (registration and demo start); empty is fine too.</summary>
        public const string InviteCode = "WELCOME";
        const int MaxFailedLogins = 5, LockSeconds = 30;
        static readonly string[] LegalPages = { "datenschutz", "impressum" };
        static readonly Regex UsernamePattern = new Regex("^[A-Za-z0-9_-]{3,24}$");
        static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        static readonly Dictionary<string, (int count, DateTime until)> failedLogins = new Dictionary<string, (int, DateTime)>();
        static int demoCount;
        /// <summary>The newest desktop build the server offers (a setting: <c>--desktop-build N</c>).</summary>
        public static int DesktopBuild { get; set; } = 1;

        /// <summary>The request body of every POST: whichever fields the endpoint reads.</summary>
        public class Fields
        {
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public string email { get; set; } = "";
            public string invite_code { get; set; } = "";
            public string code { get; set; } = "";
            public string text { get; set; } = "";
            public string faction_id { get; set; } = "";
        }

        public static void Map(WebApplication app)
        {
            lock (failedLogins) failedLogins.Clear();
            demoCount = 0;

            app.MapGet("/api/version", () => Results.Json(new
            {
                version = "alpha-0.1.0", channel = "alpha", environment = "stand-in", commit_hash = "local",
                payment_mode = "off", demo_off = false
            }));

            app.MapGet("/download/latest.json", () => Results.Json(new { build = DesktopBuild, file = "/download/selbevan-desktop-" + DesktopBuild + ".zip" }));
            // The download is one line of text sent as application/zip, not a zip archive, so in
            // this stub nothing can be unpacked from it; any build number other than DesktopBuild
            // gets 404.
            app.MapGet("/download/selbevan-desktop-{build:int}.zip", (int build) => build == DesktopBuild
                ? Results.Bytes(System.Text.Encoding.UTF8.GetBytes("Selbevan desktop build " + build), "application/zip") : Results.NotFound());

            app.MapPost("/api/register", async (HttpRequest request) =>
            {
                Fields body = await Read(request);
                string username = (body.username ?? "").Trim(), email = (body.email ?? "").Trim();
                if (!UsernamePattern.IsMatch(username)) return Error(400, "INVALID_USERNAME", "3 to 24 letters, digits, _ or -.");
                if ((body.password ?? "").Length < 8) return Error(400, "INVALID_PASSWORD", "At least 8 characters.");
                if (email.Length > 0 && !EmailPattern.IsMatch(email)) return Error(400, "INVALID_EMAIL", "Not an e-mail address.");
                string invite = (body.invite_code ?? "").Trim();
                if (invite.Length > 0 && invite != InviteCode) return Error(400, "INVALID_INVITE_CODE", "Unknown invite code.");
                if (Accounts.ByName(username) != null) return Error(409, "USERNAME_TAKEN", "The name is taken.");
                if (email.Length > 0 && Accounts.ByEmail(email) != null) return Error(409, "EMAIL_TAKEN", "The e-mail address is taken.");
                Accounts.Create(username, body.password, email, false);
                return Results.Json(new { });
            });

            app.MapPost("/api/login", async (HttpRequest request, HttpResponse response) =>
            {
                Fields body = await Read(request);
                string key = (body.username ?? "").Trim().ToLowerInvariant();
                lock (failedLogins)
                {
                    if (failedLogins.TryGetValue(key, out var failed) && failed.until > DateTime.UtcNow)
                    {
                        response.Headers.RetryAfter = ((int)Math.Ceiling((failed.until - DateTime.UtcNow).TotalSeconds)).ToString();
                        return Error(429, "RATE_LIMITED", "Too many attempts.");
                    }
                }
                Account account = Accounts.ByName(key);
                if (account == null || account.IsDemo || account.Password != body.password)
                {
                    lock (failedLogins)
                    {
                        int count = failedLogins.TryGetValue(key, out var failed) ? failed.count + 1 : 1;
                        failedLogins[key] = count >= MaxFailedLogins ? (0, DateTime.UtcNow.AddSeconds(LockSeconds)) : (count, DateTime.MinValue);
                    }
                    return Error(401, "LOGIN_FAILED", "Wrong name or password.");
                }
                lock (failedLogins) failedLogins.Remove(key);
                return Results.Json(new { token = Accounts.Issue(account), account = Describe(account) });
            });

            app.MapGet("/api/me", (HttpRequest request) =>
            {
                Account account = Caller(request);
                return account == null ? Error(401, "NOT_SIGNED_IN", "Not signed in.") : Results.Json(Describe(account));
            });

            app.MapPost("/api/demo/start", async (HttpRequest request) =>
            {
                Fields body = await Read(request);
                string code = (body.code ?? "").Trim();
                if (code.Length > 0 && code != InviteCode) return Error(400, "INVALID_INVITE_CODE", "Unknown code.");
                int n = Interlocked.Increment(ref demoCount);
                Account account = Accounts.Create("demo-" + n, "", "", true);
                account.DisplayName = "Demo " + n;
                return Results.Json(new { token = Accounts.Issue(account), account = Describe(account) });
            });

            app.MapPost("/api/password-reset", async (HttpRequest request) =>
            {
                Fields body = await Read(request);
                if (!EmailPattern.IsMatch((body.email ?? "").Trim())) return Error(400, "INVALID_EMAIL", "Not an e-mail address.");
                // No mail leaves the stand-in; the answer is the same whether the address is known or not.
                return Results.Json(new { });
            });

            app.MapGet("/api/legal", () => Results.Json(new
            {
                pages = LegalPages.Select(page => new { page, path = "/legal/" + page }).ToArray()
            }));

            app.MapGet("/api/support", () => Results.NoContent());

            DialogApi.Map(app);

            app.MapPost("/api/onboarding-dismissed", (HttpRequest request) =>
            {
                Account account = Caller(request);
                if (account == null) return Error(401, "NOT_SIGNED_IN", "Not signed in.");
                account.OnboardingDismissed = true;
                return Results.Json(new { });
            });
        }

        /// <summary>The account as the client's AccountInfo reads it.</summary>
        public static object Describe(Account account)
        {
            return new
            {
                id = account.Id, username = account.Username, display_name = account.DisplayName,
                faction_id = account.FactionId, is_demo = account.IsDemo, onboarding_dismissed = account.OnboardingDismissed
            };
        }

        /// <summary>The account of the request's bearer token, or null.</summary>
        public static Account Caller(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? Accounts.ByToken(header.Substring(7).Trim()) : null;
        }

        internal static IResult Error(int status, string code, string message)
        {
            return Results.Json(new { error = code, message }, statusCode: status);
        }

        internal static async Task<Fields> Read(HttpRequest request)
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
