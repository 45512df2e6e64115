using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The pause menu (Esc): resume, options, log out, quit.</summary>
    public class SystemMenu
    {
        readonly GameSession session;

        public VisualElement Root { get; }
        public bool IsOpen { get; private set; }

        public SystemMenu(GameSession session, SelbevanApp app)
        {
            this.session = session;
            Root = Ui.Dialog("system-menu", out VisualElement panel);
            Ui.In(K.Text(I18n.T("ui.pause.title"), "t-18", "t-medium", "mb-12"), panel);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.pause.resume"), Close, K.Tone.Primary, K.Size.M), "mb-8"), panel);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.page.options"), () => { Close(); app.OpenPage("options"); }, K.Tone.Secondary, K.Size.M), "mb-8"), panel);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.logout"), () => { Close(); app.Logout(); }, K.Tone.Secondary, K.Size.M), "mb-8"), panel);
            Ui.In(K.Button(I18n.T("ui.pause.quit"), () => { Close(); Application.Quit(); }, K.Tone.Danger, K.Size.M), panel);
            Ui.Show(Root, false);
        }

        public void Open()
        {
            if (session.Phase == SessionPhase.LoggedOut) return;
            IsOpen = true;
            Ui.Show(Root, true);
        }

        public void Close()
        {
            IsOpen = false;
            Ui.Show(Root, false);
        }

        /// <summary>Closes itself when the game it pauses is gone.</summary>
        public void Update()
        {
            if (IsOpen && session.Phase == SessionPhase.LoggedOut) Close();
        }
    }
}
