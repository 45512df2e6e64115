using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>The game server's HTTP API: JSON under <c>/api/</c>, the session token sent as a bearer token.
    /// Every failure becomes an <see cref="ApiException"/>; NETWORK_ERROR when the server can't be reached.</summary>
    public class ApiClient
    {
        /// <summary>
        /// One shared client for every ApiClient. Cookies are off, so the session travels only in
        /// the bearer header.
        /// </summary>
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false })
        {
            // A timeout surfaces as TaskCanceledException, which Send and Download report as
            // NETWORK_ERROR.
            Timeout = TimeSpan.FromSeconds(20)
        };

        string token = "";
        string locale;

        /// <summary>The server's origin, without a trailing slash.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>The session token of the signed-in account; "" when there is none.</summary>
        public string SessionToken
        {
            get { return token; }
            set { token = value ?? ""; }
        }

        public ApiClient(string baseUrl)
        {
            BaseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
            locale = I18n.Locale ?? "";
        }

        /// <summary>The language the server answers and writes mails in.</summary>
        public void SetLocale(string locale)
        {
            this.locale = locale ?? "";
        }

        /// <summary>The signed-in account, or null when not signed in.</summary>
        public async Task<AccountInfo> Me()
        {
            try
            {
                // A 401 means "not signed in" and gives null; every other failure still throws.
                return Read<AccountInfo>(await Send(HttpMethod.Get, "/api/me", null));
            }
            catch (ApiException e) when (e.Status == 401)
            {
                return null;
            }
        }

        public async Task<VersionInfo> Version()
        {
            return Read<VersionInfo>(await Send(HttpMethod.Get, "/api/version", null));
        }

        /// <summary>The newest desktop build this server offers under its download path.</summary>
        public async Task<DesktopBuild> LatestDesktopBuild()
        {
            return Read<DesktopBuild>(await Send(HttpMethod.Get, SelbevanApp.DesktopDownloadPath + "/latest.json", null));
        }

        /// <summary>Fetches a path of this server into a file, telling the share done (0..1) as it goes.</summary>
        public async Task Download(string path, string file, Action<float> progress)
        {
            try
            {
                using HttpResponseMessage response = await http.GetAsync(BaseUrl + path, HttpCompletionOption.ResponseHeadersRead);
                // A failed status gives a code like "HTTP_404" with that status and no retry
                // delay.
                if (!response.IsSuccessStatusCode) throw new ApiException("HTTP_" + (int)response.StatusCode, (int)response.StatusCode, 0, null);
                // Without a Content-Length, total stays 0 and progress is never reported.
                long total = response.Content.Headers.ContentLength ?? 0, done = 0;
                using Stream from = await response.Content.ReadAsStreamAsync();
                using FileStream to = File.Create(file);
                var buffer = new byte[81920];
                for (int read; (read = await from.ReadAsync(buffer, 0, buffer.Length)) > 0;)
                {
                    await to.WriteAsync(buffer, 0, read);
                    done += read;
                    // For example, 40960 of 81920 bytes reports 0.5.
                    if (total > 0) progress((float)done / total);
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException
                                      || e is InvalidOperationException || e is UriFormatException || e is UnauthorizedAccessException)
            {
                // Failures to create or write the file are also reported as NETWORK_ERROR.
                throw new ApiException("NETWORK_ERROR", 0, 0, e.Message);
            }
        }

        /// <summary>Where the legal pages live: page name to path on this server.</summary>
        public async Task<Dictionary<string, string>> LegalPaths()
        {
            LegalList list = Read<LegalList>(await Send(HttpMethod.Get, "/api/legal", null));
            // An answer without a page list gives null, not an empty map.
            if (list == null || list.pages == null) return null;
            var paths = new Dictionary<string, string>();
            // Entries missing a page or a path are skipped; a repeated page keeps its last path.
            foreach (LegalPath entry in list.pages)
                if (!string.IsNullOrEmpty(entry.page) && !string.IsNullOrEmpty(entry.path)) paths[entry.page] = entry.path;
            return paths;
        }

        /// <summary>The operator's support offer, or null when there is none.</summary>
        public async Task<SupportOffer> Support()
        {
            string json = await Send(HttpMethod.Get, "/api/support", null);
            // An empty or whitespace-only body means no offer; it is not handed to the parser.
            return json.Trim().Length == 0 ? null : Read<SupportOffer>(json);
        }

        public Task Register(string username, string password, string email, string inviteCode)
        {
            return Send(HttpMethod.Post, "/api/register", JsonUtility.ToJson(new Credentials
            {
                username = username, password = password, email = email, invite_code = inviteCode
            }));
        }

        /// <summary>Sign in and keep the session token.</summary>
        public async Task Login(string username, string password)
        {
            // The token from the answer replaces the current one; an answer without one clears it.
            Take(await Send(HttpMethod.Post, "/api/login", JsonUtility.ToJson(new Credentials
            {
                username = username, password = password
            })));
        }

        /// <summary>Start a demo session (with an invite code, or "") and keep its token.</summary>
        public async Task StartDemo(string code)
        {
            // A null code is sent as "", which starts the demo without an invite.
            Take(await Send(HttpMethod.Post, "/api/demo/start", JsonUtility.ToJson(new Credentials { code = code ?? "" })));
        }

        public Task RequestPasswordReset(string email)
        {
            return Send(HttpMethod.Post, "/api/password-reset", JsonUtility.ToJson(new Credentials { email = email }));
        }

        /// <summary>POST a JSON body to a path of this server; the answer's body.</summary>
        public Task<string> PostJson(string path, string jsonBody)
        {
            // A null body is sent as an empty JSON body, because Send treats null as "no content
            // at all".
            return Send(HttpMethod.Post, path, jsonBody ?? "");
        }

        /// <summary>GET a path of this server; the answer's body.</summary>
        public Task<string> GetJson(string path)
        {
            return Send(HttpMethod.Get, path, null);
        }

        void Take(string json)
        {
            TokenAnswer answer = Read<TokenAnswer>(json);
            SessionToken = answer != null ? answer.token : "";
        }

        static T Read<T>(string json)
        {
            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch (Exception e)
            {
                // Status 200 marks that the request succeeded but its body could not be read as T.
                throw new ApiException("BAD_RESPONSE", 200, 0, e.Message);
            }
        }

        async Task<string> Send(HttpMethod method, string path, string jsonBody)
        {
            HttpResponseMessage response;
            string body;
            try
            {
                var request = new HttpRequestMessage(method, BaseUrl + path);
                if (token.Length > 0) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (locale.Length > 0) request.Headers.AcceptLanguage.ParseAdd(locale);
                if (jsonBody != null) request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                response = await http.SendAsync(request);
                // The body is read before the status check so that error answers can be parsed
                // below.
                body = await response.Content.ReadAsStringAsync();
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException
                                      || e is InvalidOperationException || e is UriFormatException)
            {
                throw new ApiException("NETWORK_ERROR", 0, 0, e.Message);
            }
            if (response.IsSuccessStatusCode) return body;

            int status = (int)response.StatusCode;
            RetryConditionHeaderValue retry = response.Headers.RetryAfter;
            // Retry-After is either a delay or a date; both are rounded up to whole seconds, e.g.
            // 1.2 s gives 2. A date already past gives 0.
            int retryAfter = retry == null ? 0
                : retry.Delta.HasValue ? (int)Math.Ceiling(retry.Delta.Value.TotalSeconds)
                : retry.Date.HasValue ? Math.Max(0, (int)Math.Ceiling((retry.Date.Value - DateTimeOffset.UtcNow).TotalSeconds)) : 0;
            Failure failure = null;
            // A body that isn't JSON (an HTML error page, say) is ignored; the code then falls
            // back to "HTTP_" + status, e.g. "HTTP_503".
            try { failure = JsonUtility.FromJson<Failure>(body); }
            catch (Exception) { }
            string code = failure != null && !string.IsNullOrEmpty(failure.error) ? failure.error : "HTTP_" + status;
            throw new ApiException(code, status, retryAfter, failure != null ? failure.message : null);
        }

        /// <summary>The body of login, registration, demo start and password reset requests.</summary>
        [Serializable]
        public class Credentials
        {
            /// <summary>
            /// JsonUtility writes every field, so fields a request doesn't use are sent as "".
            /// </summary>
            public string username = "";
            public string password = "";
            public string email = "";
            public string invite_code = "";
            public string code = "";
        }

        /// <summary>The answer to login and demo start.</summary>
        [Serializable]
        public class TokenAnswer
        {
            public string token = "";
        }

        /// <summary>The answer under the download path: the newest desktop build and the path of its file.</summary>
        [Serializable]
        public class DesktopBuild
        {
            public int build;
            public string file = "";
        }

        /// <summary>The answer of <c>/api/legal</c>.</summary>
        [Serializable]
        public class LegalList
        {
            public List<LegalPath> pages;
        }

        [Serializable]
        public class LegalPath
        {
            public string page = "";
            public string path = "";
        }

        /// <summary>The body of an error answer.</summary>
        [Serializable]
        public class Failure
        {
            public string error = "";
            public string message = "";
        }
    }
}
