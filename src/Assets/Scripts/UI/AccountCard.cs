/*
 * Builds the options' account card: a title, then the signed-in name and a demo note, rebuilt from
 * the session each time Show is called.
 */
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>The options' account card: who is signed in, on which server.</summary>
    public class AccountCard
    {
        readonly GameSession session;

        public VisualElement Root { get; }

        public AccountCard(GameSession session)
        {
            this.session = session;
            Root = K.Box("card", "mb-8");
        }

        /// <summary>Fills the card from the current account.</summary>
        public void Show()
        {
            // Show clears and rebuilds the card, so repeated calls don't stack rows.
            Root.Clear();
            AccountInfo account = session.Account;
            Ui.In(K.Text(I18n.T("ui.account"), "t-14", "t-medium", "mb-8"), Root);
            // Without an account, only the title is shown.
            if (account == null) return;
            string name = string.IsNullOrEmpty(account.display_name) ? account.username : account.display_name;
            Ui.In(K.Text(I18n.T("ui.account.name", ("name", name)), "c-2"), Root);
            if (session.IsDemo)
                Ui.In(K.Text(I18n.T("ui.account.demo"), "c-muted", "t-12", "wrap", "mt-4"), Root);
        }
    }
}
