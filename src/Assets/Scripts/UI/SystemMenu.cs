/*
 * Builds the pause dialog hidden, refills its buttons on each Open, and hides it on Close or once
 * the session has logged out. Open does nothing while logged out, and Update closes a menu left
 * open across a logout.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The pause menu (Esc): resume, options, log out, quit.</summary>
    public class SystemMenu
    {
        readonly GameSession session;
        readonly SelbevanApp app;
        readonly VisualElement panel;

        public VisualElement Root { get; }
        public bool IsOpen { get; private set; }

        public SystemMenu(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            // The panel is kept so that Open can refill it. The layer starts hidden.
            Root = Ui.Dialog("system-menu", out panel);
            Ui.Show(Root, false);
        }

        /// <summary>Opens the menu, its texts in the current language.</summary>
        public void Open()
        {
            if (session.Phase == SessionPhase.LoggedOut) return;
            // Clearing first stops repeated opens from stacking buttons, and lets the texts follow
            // a change of language.
            panel.Clear();
            Ui.In(K.Text(I18n.T("ui.pause.title"), "t-18", "t-medium", "mb-12"), panel);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.pause.resume"), Close, K.Tone.Primary, K.Size.M), "mb-8"), panel);
            // Each action closes the menu before it acts, so the menu is not left showing over the
            // options page or after logout.
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.page.options"), () => { Close(); app.OpenPage("options"); }, K.Tone.Secondary, K.Size.M), "mb-8"), panel);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.logout"), () => { Close(); app.Logout(); }, K.Tone.Secondary, K.Size.M), "mb-8"), panel);
            Ui.In(K.Button(I18n.T("ui.pause.quit"), () => { Close(); Application.Quit(); }, K.Tone.Danger, K.Size.M), panel);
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
