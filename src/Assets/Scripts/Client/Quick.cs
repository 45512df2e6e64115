/*
 * Navigation actions for the interface: sign out, and toggle a deck page or the launcher, each
 * closing panels that would compete with it.
 */
using Priviria.V1;
using Selbevan.Client.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    public partial class SelbevanApp
    {
        public void Logout()
        {
            // Demo sessions ask for confirmation first. Others leave in an orderly way with the
            // SignOut goal.
            if (Session.IsDemo) { Demo.ConfirmLogout(); return; }
            Session.LeaveOrderly(GameSession.LeaveGoal.SignOut);
        }

        public void OpenPage(string id)
        {
            Launcher.Close();
            Hud.CloseChat();
            Hud.ClosePicker();
            // A page that is known but unavailable shows a notice and is not toggled. An unknown
            // id goes straight to Deck.Toggle.
            foreach (IDeckPage page in Deck.Pages)
            {
                if (page.Id == id && !page.Available)
                {
                    Hud.ShowNotice(I18n.T("ui.notDocked2"), true);
                    return;
                }
            }
            Deck.Toggle(id);
        }

        public void OpenLauncher()
        {
            // Calling this while the launcher is open closes it.
            if (Launcher.IsOpen) { Launcher.Close(); return; }
            Deck.Close();
            Hud.CloseChat();
            Launcher.Open();
        }
    }
}
