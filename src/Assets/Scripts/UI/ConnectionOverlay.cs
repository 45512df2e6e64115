using System;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>Shown while the connection to the game is lost and being won back: says so, and offers
    /// to sign out instead of waiting; a demo offers a new demo or an account.</summary>
    public class ConnectionOverlay
    {
        readonly GameSession session;
        readonly Action signOut, replayDemo, register;
        readonly VisualElement panel;
        bool shown;

        public VisualElement Root { get; }

        public ConnectionOverlay(GameSession session, Action signOut, Action replayDemo, Action register)
        {
            this.session = session;
            this.signOut = signOut;
            this.replayDemo = replayDemo;
            this.register = register;
            Root = Ui.Dialog("connection-overlay", out panel);
            Ui.Show(Root, false);
        }

        /// <summary>Shows the overlay while the connection is lost, built in the current language when it shows.</summary>
        public void Update()
        {
            bool lost = session.Phase == SessionPhase.Reconnecting;
            if (lost == shown) return;
            shown = lost;
            Ui.Show(Root, lost);
            if (!lost) return;
            panel.Clear();
            Ui.In(K.Text(I18n.T("ui.connection.lostTitle"), "t-18", "t-medium", "mb-8"), panel);
            Ui.In(K.Text(I18n.T("ui.connection.reconnecting"), "c-2", "wrap", "mb-12"), panel);
            VisualElement row = Ui.In(K.Box("row"), panel);
            Ui.In(K.Button(I18n.T("ui.logout"), signOut, K.Tone.Secondary, K.Size.M), row);
            VisualElement demoRow = Ui.In(K.Box("row", "mt-8"), panel);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.connection.replayDemo"), replayDemo, K.Tone.Secondary, K.Size.M), "mr-8"), demoRow);
            Ui.In(K.Button(I18n.T("auth.register"), register, K.Tone.Primary, K.Size.M), demoRow);
            Ui.Show(demoRow, session.IsDemo);
        }
    }
}
