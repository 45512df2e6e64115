/*
 * Collects a short feedback text in a dialog and posts it as JSON to the server. Open rebuilds the
 * panel in the current language and carries over the unsent text. Send guards against double sends
 * with the sending flag and the disabled button.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>A short text from the player to the operators, sent to the server's feedback endpoint.</summary>
    public class FeedbackDialog
    {
        /// <summary>
        /// Passed to the input as its length limit.
        /// </summary>
        const int MaxLength = 2000;

        readonly SelbevanApp app;
        readonly VisualElement panel;
        KInput text;
        Label status;
        Button send;
        bool sending;

        public VisualElement Root { get; }
        public bool IsOpen { get; private set; }

        public FeedbackDialog(GameSession session, SelbevanApp app)
        {
            this.app = app;
            Root = Ui.Dialog("feedback", out panel);
            Ui.Show(Root, false);
        }

        /// <summary>Opens the dialog, built in the current language; a text not yet sent stays.</summary>
        public void Open()
        {
            // The old field is read before the panel is cleared, so a draft survives reopening or
            // a language change; on the first open there is no field yet.
            string draft = text?.Value;
            panel.Clear();
            Ui.In(K.Text(I18n.T("ui.feedback"), "t-18", "t-medium", "mb-8"), panel);
            text = Ui.In(K.Input(I18n.T("ui.feedback.label"), false, MaxLength), panel);
            text.Value = draft;
            status = Ui.In(K.Text("", "c-muted", "t-12", "wrap", "mt-8"), panel);
            VisualElement row = Ui.In(K.Box("row", "mt-12"), panel);
            send = Ui.In(Ui.Cls(K.Button(I18n.T("ui.feedback.send"), Send, K.Tone.Primary, K.Size.M), "mr-8"), row);
            Ui.In(K.Button(I18n.T("ui.close"), Close, K.Tone.Secondary, K.Size.M), row);
            IsOpen = true;
            Ui.Show(Root, true);
        }

        public void Close()
        {
            IsOpen = false;
            Ui.Show(Root, false);
        }

        /// <summary>POST /api/feedback {"text": …}.</summary>
        async void Send()
        {
            string body = text.Value.Trim();
            // A blank text or a send already in flight does nothing.
            if (body.Length == 0 || sending) return;
            sending = true;
            send.SetEnabled(false);
            status.text = I18n.T("ui.feedback.sending");
            try
            {
                await app.Api.PostJson("/api/feedback", JsonUtility.ToJson(new Message { text = body }));
                // Awaited before the fields are set, after the network call returns.
                await Awaiters.MainThread;
                text.Value = "";
                status.text = I18n.T("ui.feedback.sent");
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                Debug.LogWarning("[feedback] " + e.Code);
                status.text = I18n.T("ui.feedback.failed");
            }
            // Reached after success or an API error alike, so the button comes back in either
            // case.
            sending = false;
            send.SetEnabled(true);
        }

        /// <summary>The body of a feedback request.</summary>
        [Serializable]
        public class Message
        {
            public string text = "";
        }
    }
}
