using System;
using Priviria.V1;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>Mouse, keyboard and touch in the game: a world click (or tap) moves, targets or collects; W A S D
    /// steer while held, Space fires at the target, Q the second group, E picks the next target, R uses the ability,
    /// F takes the portal, Enter opens the chat, 1–0 (⇧ for the second group) pick the ammo slot; each page's hotkey
    /// opens it, Tab and Ctrl+K the launcher, P the staff console, Esc clears the target, else closes what is open,
    /// else brings up the pause menu. Keys do nothing while a text box holds the keyboard, clicks nothing over the
    /// interface. A finger goes to the HUD's touch controls first; one put down in the stick zone steers.</summary>
    public class InputController : MonoBehaviour
    {
        SelbevanApp app;
        /// <summary>The heading last sent (server axes, length the thrust; zero: none), the keys' and the stick's.</summary>
        Vector2 steering, keys, stick;
        /// <summary>The finger on the stick (<see cref="Hud.NoFinger"/>: none) and where it went down, in panel space.</summary>
        int stickFinger = Hud.NoFinger;
        Vector2 stickOrigin;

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
            Touches(Touchscreen.current);
            // Keys take precedence over the stick; the stick counts only while no steering key is
            // held.
            if (InGame) Steer(keys.sqrMagnitude > 0 ? keys : stick);
        }

        void Keys(Keyboard keyboard)
        {
            // Keys reset every frame, so they read zero whenever an early return skips the
            // movement keys.
            keys = Vector2.zero;
            if (keyboard == null) return;
            if (keyboard.anyKey.wasPressedThisFrame) app.Hud.HardwareInputUsed();
            // While a text box has focus, Esc only releases the focus and no other key acts.
            if (app.TextFocused)
            {
                if (keyboard.escapeKey.wasPressedThisFrame) app.BlurText();
                return;
            }
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                // Esc works in this order: clear the target, then close overlays, then open the
                // pause menu.
                if (InGame && Session.TargetId != 0) Session.ClearTarget();
                else if (app.OverlayOpen) app.CloseOverlays();
                else if (Session.Phase != SessionPhase.LoggedOut) app.Pause.Open();
                return;
            }
            if (!InGame) return;
            // While Ctrl is held only Ctrl+K acts, so Ctrl combinations never trigger plain
            // hotkeys.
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
            // Open modal windows block every key below this point.
            if (app.Pause.IsOpen || app.Admin.IsOpen || app.Feedback.IsOpen || app.Demo.IsOpen || app.Privacy.IsOpen) return;
            foreach (IDeckPage page in app.Deck.Pages)
            {
                // A hotkey is a Key enum name, matched case-insensitively. Names that don't parse
                // are skipped, and the first matching page wins.
                if (string.IsNullOrEmpty(page.Hotkey) || !Enum.TryParse(page.Hotkey, true, out Key key)) continue;
                if (keyboard[key].wasPressedThisFrame) { app.OpenPage(page.Id); return; }
            }
            if (app.OverlayOpen) return;
            if (keyboard.enterKey.wasPressedThisFrame) app.Hud.OpenChat();
            // Once the ship is dead, keys stay zero and only the stick reaches Steer.
            if (!Session.SelfAlive) return;
            // In server axes S is +y and W is -y. A diagonal such as D+W gives (1, -1), length
            // 1.41, which Steer caps to full thrust.
            keys = new Vector2(Held(keyboard, Key.D) - Held(keyboard, Key.A), Held(keyboard, Key.S) - Held(keyboard, Key.W));
            if (keyboard.spaceKey.wasPressedThisFrame)
            {
                if (Session.Firing) Session.ReleaseAllFiring();
                else if (Session.TargetId != 0) Session.Attack(Session.TargetId);
                else Session.CycleTarget();
            }
            if (keyboard.eKey.wasPressedThisFrame) Session.CycleTarget();
            // A held ability (the afterburner) burns while R is down; any other is used on the press.
            if (Session.HoldAbility != null && (keyboard.rKey.wasPressedThisFrame || keyboard.rKey.wasReleasedThisFrame))
                Session.SetBoost(keyboard.rKey.isPressed);
            else if (keyboard.rKey.wasPressedThisFrame) app.Hud.AbilityClicked();
            // Q can always switch the second group off, but it switches it on only with a target.
            if (keyboard.qKey.wasPressedThisFrame && (Session.Firing2 || Session.TargetId != 0)) Session.Firing2 = !Session.Firing2;
            if (keyboard.fKey.wasPressedThisFrame && app.Hud.CurrentPortalId.Length > 0) Session.EnterPortal(app.Hud.CurrentPortalId);
            var player = Session.Player;
            for (int i = 0; i < 10 && player != null; i++)
            {
                bool group2 = keyboard.shiftKey.isPressed;
                var slots = group2 ? player.AmmoSlots2 : player.AmmoSlots1;
                // Key.Digit0 follows Digit9, so i = 9 is the 0 key. Key 1 picks slot 0 and 0 picks
                // slot 9; empty slots are ignored.
                if (keyboard[Key.Digit1 + i].wasPressedThisFrame && i < slots.Count && slots[i].Length > 0) Session.SelectAmmoSlot(i, group2);
            }
        }

        void Pointer(Mouse mouse)
        {
            if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
            // Counted as hardware input even when the click does nothing else.
            app.Hud.HardwareInputUsed();
            if (!InGame || app.OverlayOpen) return;
            Vector2 screen = mouse.position.ReadValue();
            if (app.IsPointerOverUi(screen)) return;
            ClickWorld(app.World.ScreenToWorld(screen));
        }

        static float Held(Keyboard keyboard, Key key) => keyboard[key].isPressed ? 1f : 0f;

        /// <summary>Fingers: one put down goes to the HUD's touch controls first, else starts the stick in its zone,
        /// else taps the world; the stick's offset is the heading and thrust until its finger lifts.</summary>
        void Touches(Touchscreen screen)
        {
            if (screen == null) return;
            foreach (var touch in screen.touches)
            {
                int finger = touch.touchId.ReadValue();
                Vector2 at = touch.position.ReadValue();
                // The Input System's screen origin is bottom-left and the panel's is top-left,
                // hence the flipped y.
                Vector2 panel = RuntimePanelUtils.ScreenToPanel(app.Hud.Root.panel, new Vector2(at.x, Screen.height - at.y));
                // Presses start only in game, but releases are always handled so that HUD presses
                // and the stick always end.
                if (touch.press.wasPressedThisFrame && InGame) TouchDown(finger, at, panel);
                if (touch.press.wasReleasedThisFrame)
                {
                    app.Hud.TouchUp(finger, panel, false);
                    if (finger == stickFinger) ReleaseStick();
                }
                else if (touch.press.isPressed && finger == stickFinger)
                {
                    app.Hud.StickSet(stickOrigin, panel - stickOrigin);
                    // The offset is scaled by the stick radius; 60 px right with a radius of 120
                    // gives (0.5, 0), half thrust. Beyond the radius, Steer caps the thrust at 1.
                    stick = (panel - stickOrigin) / app.Hud.StickRadius;
                }
            }
        }

        void TouchDown(int finger, Vector2 screen, Vector2 panel)
        {
            app.Hud.TouchWake();
            // The HUD's touch controls, open overlays and the interface take the finger before the
            // stick or the world.
            if (app.Hud.TouchDown(finger, panel) || app.OverlayOpen || app.IsPointerOverUi(screen)) return;
            // Only one finger drives the stick; other fingers in its zone tap the world.
            if (stickFinger == Hud.NoFinger && app.Hud.InStickZone(panel))
            {
                stickFinger = finger;
                stickOrigin = panel;
                app.Hud.StickSet(panel, Vector2.zero);
            }
            else ClickWorld(app.World.ScreenToWorld(screen));
        }

        void ReleaseStick()
        {
            stickFinger = Hud.NoFinger;
            stick = Vector2.zero;
            app.Hud.StickRelease();
        }

        /// <summary>Fingers are lost with the focus: the HUD's presses and the stick let go.</summary>
        void OnApplicationFocus(bool focused)
        {
            if (focused || app == null) return;
            app.Hud.TouchCancelAll();
            ReleaseStick();
        }

        /// <summary>Sends the heading when it changes: along <paramref name="to"/> (server axes) at its length's share
        /// of full thrust (at most all); zero stops the thrust.</summary>
        void Steer(Vector2 to)
        {
            // The intent goes out only on change, so a steady heading sends nothing per frame.
            // Vector2.Equals compares exactly.
            if (to.Equals(steering)) return;
            steering = to;
            var intent = new HeadingIntent { Thrust = Mathf.Min(1f, to.magnitude) };
            // The heading is in radians and is sent only with thrust; (0, 1) gives π/2.
            if (intent.Thrust > 0) intent.Heading = Mathf.Atan2(to.y, to.x);
            Session.Send(new ClientMessage { HeadingIntent = intent });
        }

        /// <summary>A click on the world at <paramref name="world"/> (server coordinates): while building it places
        /// the structure; a hostile there becomes the target, a structure gets its card, a drop is collected,
        /// anywhere else the ship flies to.</summary>
        public void ClickWorld(Vector2 world)
        {
            // Placing a structure while building takes precedence over targeting, selecting,
            // collecting and moving.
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
