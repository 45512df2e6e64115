using System.Collections.Generic;
using System.Text;
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The staff console: a command line whose commands go to the server as
    /// <c>AdminCommand</c>, and the log of what was typed and answered.</summary>
    public class AdminConsole
    {
        readonly GameSession session;
        readonly SelbevanApp app;
        readonly ScrollView log;
        readonly KInput line;
        readonly List<string> lines = new List<string>();

        public VisualElement Root { get; }
        public bool IsOpen { get; private set; }
        /// <summary>The server names this account staff.</summary>
        public bool Available => session.Welcome != null && session.Welcome.IsAdmin;

        public AdminConsole(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            Root = Ui.Layer("dialog-layer");
            Root.name = "admin-console";
            VisualElement panel = Ui.In(K.Box("dialog", "glass"), Root);
            VisualElement head = Ui.In(K.Box("row", "mb-8"), panel);
            Ui.In(K.Text(I18n.T("ui.adminConsole"), "t-18", "t-medium", "grow"), head);
            Ui.In(K.Button(I18n.T("ui.close"), Close, K.Tone.Ghost, K.Size.S), head);
            log = Ui.In(K.Scroll("grow"), panel);
            line = Ui.In(K.Input(I18n.T("ui.admin.command"), false, 500), panel);
            line.OnSubmit(Submit);
            session.MessageReceived += OnMessage;
            Ui.Show(Root, false);
        }

        public void Open()
        {
            if (!Available) return;
            IsOpen = true;
            Ui.Show(Root, true);
            line.Field.Focus();
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Ui.Show(Root, false);
            app.BlurText();
        }

        /// <summary>Types into the command line as a person would; with <paramref name="submit"/> the line is sent.</summary>
        public void DevType(string text, bool submit)
        {
            line.Value = text;
            if (submit) Submit();
        }

        /// <summary>The whole log, one line each.</summary>
        public string DevAllText()
        {
            var all = new StringBuilder();
            foreach (string l in lines) all.Append(l).Append('\n');
            return all.ToString();
        }

        void Submit()
        {
            string text = line.Value.Trim();
            if (text.Length == 0) return;
            line.Value = "";
            Append("> " + text);
            string[] words = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            var command = new AdminCommand { Command = words[0] };
            for (int i = 1; i < words.Length; i++) command.Args.Add(words[i]);
            session.Send(new ClientMessage { AdminCommand = command });
        }

        void OnMessage(ServerMessage message)
        {
            if (message.PayloadCase != ServerMessage.PayloadOneofCase.AdminCommandResult) return;
            AdminCommandResult result = message.AdminCommandResult;
            string text = result.Message.Length > 0 ? result.Message
                : result.Code.Length > 0 ? I18n.ApiError(result.Code) : I18n.T(result.Ok ? "ui.admin.ok" : "ui.admin.failed");
            Append(result.Ok ? text : "! " + text);
        }

        void Append(string text)
        {
            foreach (string l in text.Split('\n'))
            {
                lines.Add(l);
                Ui.In(K.Text(l, "t-mono", "t-12", "wrap"), log);
            }
        }
    }
}
