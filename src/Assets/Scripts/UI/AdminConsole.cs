/*
 * Runs a staff command line inside a dialog, so it only opens for accounts the server's Welcome
 * marks as admin. Submit splits the typed line into an AdminCommand. Suggest rebuilds the hint
 * buttons after every edit: while the command name is typed, it lists the server's matching
 * commands locally; after the first space, it asks the server with an AdminComplete. OnMessage
 * handles the two kinds of answer. Completion results are matched to the latest request by a
 * sequence number. Command results are written to the log, and every log line is also kept as
 * plain text for the copy button.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The staff console: a command line whose commands go to the server as <c>AdminCommand</c>, the
    /// server's commands (<c>Welcome.AdminCommands</c>, by topic) searched while the name is typed, the
    /// arguments completed by the server (<c>AdminComplete</c>), and the log of what was typed and answered,
    /// tables included, which one button copies whole.</summary>
    public class AdminConsole
    {
        readonly GameSession session;
        readonly SelbevanApp app;
        readonly ScrollView log;
        readonly VisualElement hints;
        readonly VisualElement panel;
        readonly VisualElement head;
        KInput line;
        readonly List<string> lines = new List<string>();
        /// <summary>
        /// Incremented for every completion request; an AdminCompleteResult carrying any other
        /// value is dropped, so slow answers to earlier keystrokes never overwrite the hints for
        /// the current text.
        /// </summary>
        uint completeSeq;

        public VisualElement Root { get; }
        public bool IsOpen { get; private set; }
        /// <summary>The server names this account staff.</summary>
        public bool Available => session.Welcome != null && session.Welcome.IsAdmin;

        public AdminConsole(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            Root = Ui.Dialog("admin-console", out panel);
            head = Ui.In(K.Box("row", "mb-8"), panel);
            log = Ui.In(K.Scroll("grow"), panel);
            hints = Ui.In(K.Box("wrap-row", "mt-8"), panel);
            // Subscribed once for the console's lifetime, so answers arriving while the dialog is
            // closed still reach the log and hints.
            session.MessageReceived += OnMessage;
            Ui.Show(Root, false);
        }

        /// <summary>Opens the console, its texts in the current language; what was typed stays.</summary>
        public void Open()
        {
            // Nothing opens unless the server has sent a Welcome naming this account admin.
            if (!Available) return;
            head.Clear();
            Ui.In(K.Text(I18n.T("ui.adminConsole"), "t-18", "t-medium", "grow"), head);
            Ui.In(K.Button(I18n.T("ui.admin.copy"), () => Clip.Copy(DevAllText()), K.Tone.Ghost, K.Size.S), head);
            Ui.In(K.Button(I18n.T("ui.close"), Close, K.Tone.Ghost, K.Size.S), head);
            // The input is rebuilt on every open so its placeholder follows the current language;
            // the previous field's text is read before it is removed and written into the new one.
            string typed = line?.Value ?? "";
            line?.RemoveFromHierarchy();
            line = Ui.In(K.Input(I18n.T("ui.admin.command"), false, 500), panel);
            line.Value = typed;
            line.OnSubmit(Submit);
            // Every edit reruns Suggest, so a single keystroke can send one AdminComplete.
            line.Field.RegisterValueChangedCallback(_ => Suggest());
            IsOpen = true;
            Ui.Show(Root, true);
            Suggest();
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
            // Empty separators are dropped here, unlike in Suggest, so "kick   bob" becomes
            // Command "kick" with Args ["bob"]; a blank line sends nothing.
            string text = line.Value.Trim();
            if (text.Length == 0) return;
            line.Value = "";
            Append("> " + text);
            string[] words = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            var command = new AdminCommand { Command = words[0] };
            command.Args.AddRange(words.Skip(1));
            session.Send(new ClientMessage { AdminCommand = command });
        }

        /// <summary>While the command's name is typed: the commands that match, by topic; after it: the server's
        /// completions of the argument being typed.</summary>
        void Suggest()
        {
            hints.Clear();
            if (session.Welcome == null) return;
            string text = line.Value;
            // No space yet means the command name is still being typed, so the hints come from the
            // local command list.
            int space = text.IndexOf(' ');
            if (space < 0)
            {
                // Commands are sorted by topic order, then by their own order, then by name; a
                // command whose topic is not listed sorts last through int.MaxValue. The prefix
                // match ignores case, and an empty line matches every command.
                var order = session.Welcome.AdminTopics.ToDictionary(t => t.Id, t => t.Order);
                foreach (AdminCommandInfo info in session.Welcome.AdminCommands
                             .Where(c => c.Name.StartsWith(text.Trim(), System.StringComparison.OrdinalIgnoreCase))
                             .OrderBy(c => order.TryGetValue(c.Topic, out int o) ? o : int.MaxValue).ThenBy(c => c.Order).ThenBy(c => c.Name))
                {
                    // The description is translated when the client has its key; otherwise the
                    // server's own text is used.
                    string description = info.DescriptionKey.Length > 0 && I18n.Has(info.DescriptionKey) ? I18n.T(info.DescriptionKey) : info.Description;
                    // Tapping the hint fills in the name plus a space, which moves the next
                    // Suggest into argument completion.
                    Hint((info.Name + " " + info.Params).Trim() + " · " + description, info.Name + " ");
                }
                return;
            }
            // Empty entries are kept so that a trailing space yields an empty last word. For "give
            // bob " the words are ["give","bob",""], giving ArgIndex 1, Prefix "" and Args
            // ["bob"].
            string[] words = text.Split(' ');
            var complete = new AdminComplete
            {
                Command = words[0], ArgIndex = (uint)(words.Length - 2), Prefix = words[words.Length - 1], Seq = ++completeSeq
            };
            complete.Args.AddRange(words.Skip(1).Take(words.Length - 2));
            session.Send(new ClientMessage { AdminComplete = complete });
        }

        void Hint(string label, string fill)
        {
            Ui.In(Ui.Cls(K.Button(label, () =>
            {
                line.Value = fill;
                line.Field.Focus();
            }, K.Tone.Ghost, K.Size.S), "mr-4", "mb-4"), hints);
        }

        void OnMessage(ServerMessage message)
        {
            if (message.PayloadCase == ServerMessage.PayloadOneofCase.AdminCompleteResult)
            {
                AdminCompleteResult result = message.AdminCompleteResult;
                // A stale answer leaves the current hints as they are.
                if (result.Seq != completeSeq) return;
                hints.Clear();
                string text = line.Value;
                // Everything up to and including the last space is kept, so a chosen suggestion
                // replaces only the word being typed and adds a space for the next argument.
                string typed = text.Substring(0, text.LastIndexOf(' ') + 1);
                foreach (AdminSuggestion suggestion in result.Suggestions)
                    Hint(suggestion.Label.Length > 0 ? suggestion.Label : suggestion.Value, typed + suggestion.Value + " ");
                return;
            }
            if (message.PayloadCase != ServerMessage.PayloadOneofCase.AdminCommandResult) return;
            AdminCommandResult answer = message.AdminCommandResult;
            // The text shown is chosen in this order: the server's message, then the translated
            // error code, then a generic ok or failed.
            string said = answer.Message.Length > 0 ? answer.Message
                : answer.Code.Length > 0 ? I18n.ApiError(answer.Code) : I18n.T(answer.Ok ? "ui.admin.ok" : "ui.admin.failed");
            // A table with no message gets no separate line. A failure is prefixed "! ".
            if (answer.Table == null || answer.Table.Columns.Count == 0 || answer.Message.Length > 0) Append(answer.Ok ? said : "! " + said);
            if (answer.Table != null && answer.Table.Columns.Count > 0) Table(answer.Table);
        }

        /// <summary>A table: caption, header row, rows and footer; in the log as tab-separated lines.</summary>
        void Table(AdminTable table)
        {
            // The caption and footer go through Append and the rows through Row, so the copied log
            // holds the same content as the screen.
            if (table.Caption.Length > 0) Append(table.Caption);
            VisualElement grid = Ui.In(K.Box("mb-8"), log);
            Row(grid, table.Columns, "t-medium");
            foreach (AdminTableRow row in table.Rows) Row(grid, row.Cells, null);
            if (table.Footer.Length > 0) Append(table.Footer);
        }

        void Row(VisualElement grid, IList<string> cells, string cls)
        {
            // Cells are joined with tabs so the copied text pastes as columns.
            lines.Add(string.Join("\t", cells));
            VisualElement row = Ui.In(K.Box("row"), grid);
            foreach (string cell in cells) Ui.In(K.Text(cell, "t-mono", "t-12", "grow", cls), row);
        }

        void Append(string text)
        {
            // A multi-line answer becomes one log entry per line, keeping lines and the visible
            // log in step.
            foreach (string l in text.Split('\n'))
            {
                lines.Add(l);
                Ui.In(K.Text(l, "t-mono", "t-12", "wrap"), log);
            }
        }
    }
}
