using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Selbevan.Client
{
    /// <summary>Mouse and keyboard in the game: a world click moves, targets or collects; Space fires
    /// at the target, Q the second group, T picks the next target, F takes the portal, 1–0 (⇧ for the
    /// second group) pick the ammo slot; each page's hotkey opens it, Tab and Ctrl+K the launcher,
    /// P the staff console, Esc closes what is open or brings up the pause menu. Keys do nothing while a
    /// text box holds the keyboard, clicks nothing over the interface.</summary>
    public class InputController : MonoBehaviour
    {
        SelbevanApp app;

        public void Init(SelbevanApp app, Camera cam)
        {
            this.app = app;
        }

        GameSession Session => app.Session;
        bool InGame => Session.Phase == SessionPhase.Playing;

        void Update()
        {
            if (app == null || app.Deck == null) return;
            Keys(Keyboard.current);
            Pointer(Mouse.current);
        }

        void Keys(Keyboard keyboard)
        {
            if (keyboard == null) return;
            if (app.TextFocused)
            {
                if (keyboard.escapeKey.wasPressedThisFrame) app.BlurText();
                return;
            }
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                if (app.OverlayOpen) app.CloseOverlays();
                else if (Session.Phase != SessionPhase.LoggedOut) app.Pause.Open();
                return;
            }
            if (!InGame) return;
            bool command = keyboard.ctrlKey.isPressed;
            if (command)
            {
                if (keyboard.kKey.wasPressedThisFrame) app.OpenLauncher();
                return;
            }
            if (keyboard.tabKey.wasPressedThisFrame) { app.OpenLauncher(); return; }
            if (keyboard.pKey.wasPressedThisFrame && app.Admin.Available)
            {
                if (app.Admin.IsOpen) app.Admin.Close();
                else app.Admin.Open();
                return;
            }
            if (app.Pause.IsOpen || app.Admin.IsOpen || app.Feedback.IsOpen || app.Demo.IsOpen || app.Privacy.IsOpen) return;
            foreach (IDeckPage page in app.Deck.Pages)
            {
                if (string.IsNullOrEmpty(page.Hotkey) || !Enum.TryParse(page.Hotkey, true, out Key key)) continue;
                if (keyboard[key].wasPressedThisFrame) { app.OpenPage(page.Id); return; }
            }
            if (app.OverlayOpen || !Session.SelfAlive) return;
            if (keyboard.spaceKey.wasPressedThisFrame)
            {
                if (Session.Firing) Session.ReleaseAllFiring();
                else if (Session.TargetId != 0) Session.Attack(Session.TargetId);
                else Session.CycleTarget();
            }
            if (keyboard.tKey.wasPressedThisFrame) Session.CycleTarget();
            if (keyboard.qKey.wasPressedThisFrame && (Session.Firing2 || Session.TargetId != 0)) Session.Firing2 = !Session.Firing2;
            if (keyboard.fKey.wasPressedThisFrame && app.Hud.CurrentPortalId.Length > 0) Session.EnterPortal(app.Hud.CurrentPortalId);
            var player = Session.Player;
            for (int i = 0; i < 10 && player != null; i++)
            {
                bool group2 = keyboard.shiftKey.isPressed;
                var slots = group2 ? player.AmmoSlots2 : player.AmmoSlots1;
                if (keyboard[Key.Digit1 + i].wasPressedThisFrame && i < slots.Count && slots[i].Length > 0) Session.SelectAmmoSlot(i, group2);
            }
        }

        void Pointer(Mouse mouse)
        {
            if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
            if (!InGame || app.OverlayOpen) return;
            Vector2 screen = mouse.position.ReadValue();
            if (app.IsPointerOverUi(screen)) return;
            ClickWorld(app.World.ScreenToWorld(screen));
        }

        /// <summary>A click on the world at <paramref name="world"/> (server coordinates): while building it places
        /// the structure; a hostile there becomes the target, a structure gets its card, a drop is collected,
        /// anywhere else the ship flies to.</summary>
        public void ClickWorld(Vector2 world)
        {
            if (!InGame || !Session.SelfAlive || app.Hud.BuildClick(world)) return;
            ulong hostile = app.World.HostileAt(world);
            if (hostile != 0)
            {
                Session.Attack(hostile);
                return;
            }
            if (app.Hud.SelectStructureAt(world)) return;
            if (app.World.CollectableAt(world, out EntityState drop))
            {
                Session.Collect(drop.Id, drop.X, drop.Y);
                return;
            }
            Session.MoveTo(world.x, world.y);
            app.World.PulseMoveTarget(world);
        }
    }
}
