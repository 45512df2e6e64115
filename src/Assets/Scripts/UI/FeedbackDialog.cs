using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>A short text from the player to the operators, sent to the server's feedback endpoint.</summary>
    public class FeedbackDialog
    {
        const int MaxLength = 2000;
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        readonly GameSession session;
        readonly SelbevanApp app;
        readonly KInput text;
        readonly Label status;
        readonly Button send;
        bool sending;

        public VisualElement Root { get; }
        public bool IsOpen { get; private set; }

        public FeedbackDialog(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            Root = Ui.Layer("dialog-layer");
            Root.name = "feedback";
            VisualElement panel = Ui.In(K.Box("dialog", "glass"), Root);
            Ui.In(K.Text(I18n.T("ui.feedback"), "t-18", "t-medium", "mb-8"), panel);
            text = Ui.In(K.Input(I18n.T("ui.feedback.label"), false, MaxLength), panel);
            status = Ui.In(K.Text("", "c-muted", "t-12", "wrap", "mt-8"), panel);
            VisualElement row = Ui.In(K.Box("row", "mt-12"), panel);
            send = Ui.In(Ui.Cls(K.Button(I18n.T("ui.feedback.send"), Send, K.Tone.Primary, K.Size.M), "mr-8"), row);
            Ui.In(K.Button(I18n.T("ui.close"), Close, K.Tone.Secondary, K.Size.M), row);
            Ui.Show(Root, false);
        }

        public void Open()
        {
            IsOpen = true;
            status.text = "";
            Ui.Show(Root, true);
        }

        public void Close()
        {
            IsOpen = false;
            Ui.Show(Root, false);
        }

        async void Send()
        {
            string body = text.Value.Trim();
            if (body.Length == 0 || sending) return;
            sending = true;
            send.SetEnabled(false);
            status.text = I18n.T("ui.feedback.sending");
            bool ok = await Post(app.Api.BaseUrl, app.Api.SessionToken, body);
            sending = false;
            send.SetEnabled(true);
            if (!ok) { status.text = I18n.T("ui.feedback.failed"); return; }
            text.Value = "";
            status.text = I18n.T("ui.feedback.sent");
        }

        /// <summary>POST /api/feedback {"text": …}; true on a 2xx answer.</summary>
        static async Task<bool> Post(string baseUrl, string token, string body)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/feedback")
                {
                    Content = new StringContent("{\"text\":" + System.Text.Json.JsonSerializer.Serialize(body) + "}",
                        Encoding.UTF8, "application/json")
                };
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using HttpResponseMessage response = await http.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                Debug.LogWarning("[feedback] " + e.Message);
                return false;
            }
        }
    }
}
