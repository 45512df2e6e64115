/*
 * Client tests for the controls. On a desktop, WASD steers, R uses or holds an ability, and Enter
 * opens the chat. On a phone, the fire disc and the steering stick are driven by simulated
 * touches. Ship positions come from PlayTests.Ship, and upward flight shows as a falling y. The
 * last phone test closes the server's link to the pilot while a finger is down, to check that the
 * stick recovers after the reconnect.
 */
extern alias server;
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using GameHub = server::Selbevan.GameServer.GameHub;

namespace Selbevan.Tests
{
    /// <summary>The controls as the Options page lists them, and the touch controls of a phone.</summary>
    [Collection("client")]
    public class InputTests
    {
        [Fact]
        public void WasdSteersRUsesTheAbilityEnterOpensTheChat()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => run.Session.HasSelf, "the own ship");
            var start = PlayTests.Ship(run);
            // The keys stay held until released, so W and D together must carry the ship more than
            // 80 up and more than 80 right.
            Keyboard.current.Press(Key.W);
            Keyboard.current.Press(Key.D);
            run.Until(() => PlayTests.Ship(run).x - start.x > 80 && start.y - PlayTests.Ship(run).y > 80, "the ship flying up and right while W and D are held");
            Keyboard.current.Release(Key.W);
            Keyboard.current.Release(Key.D);
            // With the keys released, the ship's velocity must come back to exactly zero.
            run.Until(() => run.Session.Self.Vx == 0 && run.Session.Self.Vy == 0, "the ship stopping when the keys are let go");

            // The ability is equipped through a shop action sent from the session, not through the
            // UI.
            run.Session.Shop(new ShopAction { Kind = ShopActionKind.EquipAbility, AbilityId = "field_repair" });
            run.Until(() => run.Session.Player.EquippedAbilityId == "field_repair", "the ability equipped");
            run.Press(Key.R);
            // After R is pressed, the orb's time label must no longer be empty, which shows that
            // the cooldown started.
            run.Until(() => run.Root.Q<Label>(className: "h-orb__time").text.Length > 0, "the ability's cooldown on its orb");

            run.Press(Key.Enter);
            Assert.True(run.App.Hud.ChatOpen);
        }

        /// <summary>
        /// The afterburner is a held ability: it burns while R is down, stops on release, and its
        /// orb toggles it on and off.
        /// </summary>
        [Fact]
        public void RBurnsTheAfterburnerWhileHeldAndItsOrbSwitchesIt()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Session.Shop(new ShopAction { Kind = ShopActionKind.EquipAbility, AbilityId = "afterburner" });
            // HoldAbility being set shows that the equipped ability is one that is held rather
            // than used once.
            run.Until(() => run.Session.HoldAbility != null && run.Session.HasSelf, "the afterburner equipped");
            Keyboard.current.Press(Key.R);
            // Energy below 90 shows that the burn consumes energy while it is active.
            run.Until(() => run.Session.Player.BoostActive && run.Session.Player.Energy < 90, "the afterburner burning energy while R is held");
            Keyboard.current.Release(Key.R);
            run.Until(() => !run.Session.Player.BoostActive, "the burn stopping when R is let go");

            var orb = run.Root.Q<Button>(className: "h-orb");
            // Each click on the orb flips the boost, so two clicks turn it on and then off.
            run.Click(orb);
            run.Until(() => run.Session.Player.BoostActive, "the orb switching the afterburner on");
            run.Click(orb);
            run.Until(() => !run.Session.Player.BoostActive, "the orb switching it off");
        }

        /// <summary>
        /// A touch on the fire disc must set Firing, a dragged stick must steer the ship, and after
        /// a reconnect a new finger must steer, with the old touch released while the connection
        /// was down.
        /// </summary>
        [Fact]
        public void OnAPhoneTheFireDiscFiresAndTheStickSteers()
        {
            using var run = new ClientRun().Start("-phone");
            run.RegisterAndPlay();
            run.Until(() => run.Session.HasSelf, "the own ship");
            var fire = run.Root.Q<VisualElement>(className: "t-fire");
            // The disc's centre in panel space is converted to screen space before the touch is
            // pressed.
            Touchscreen.current.Press(1, OnScreen(fire, fire.worldBound.center));
            Touchscreen.current.Release(1);
            run.Frames(2);
            Assert.True(run.Session.Firing);

            Rect hud = run.App.Hud.Root.worldBound;
            // The grab point is 120 px in from the HUD's left edge, at its vertical middle, where
            // the stick is picked up.
            Vector2 grab = OnScreen(fire, new Vector2(hud.x + 120, hud.center.y)), start = PlayTests.Ship(run);
            Touchscreen.current.Press(2, grab);
            run.Frames(2);
            // Screen y grows upward, so +80 in y pushes the stick up.
            Touchscreen.current.Move(2, grab + new Vector2(0, 80));
            run.Until(() => start.y - PlayTests.Ship(run).y > 80, "the ship flying up while the stick is pushed up");
            Touchscreen.current.Release(2);
            // Only Vy is checked, because the stick was moved only vertically.
            run.Until(() => run.Session.Self.Vy == 0, "the ship stopping when the stick is let go");

            Touchscreen.current.Press(3, grab);
            run.Frames(2);
            // The pilot's server link is closed with code 1001 under the world's Gate lock while
            // finger 3 still holds the stick.
            lock (GameHub.World.Gate) GameHub.World.PilotOf("pilot").Link.Close(1001);
            run.Until(() => run.Session.Phase == SessionPhase.Reconnecting, "the connection lost with a finger on the stick");
            // The finger is lifted while the session is reconnecting, so the client never sees
            // that release in play.
            Touchscreen.current.Release(3);
            run.Until(() => run.Session.Phase == SessionPhase.Playing && run.Session.SelfAlive, "the game again");
            start = PlayTests.Ship(run);
            Touchscreen.current.Press(4, grab);
            run.Frames(2);
            Touchscreen.current.Move(4, grab + new Vector2(0, 80));
            // A new finger, pressed after the reconnect, must still steer the ship.
            run.Until(() => start.y - PlayTests.Ship(run).y > 80, "a new finger steering, the stick let go while the game was away");
        }

        /// <summary>Where a point of the panel is on the screen (origin bottom left), as a finger touches it.</summary>
        static Vector2 OnScreen(VisualElement e, Vector2 panel)
        {
            // The panel's size is found by mapping the screen's full size into panel space.
            Vector2 size = RuntimePanelUtils.ScreenToPanel(e.panel, new Vector2(Screen.width, Screen.height));
            // The x and y are scaled from panel to screen, and y is flipped. With a 1600-wide
            // screen and an 800-wide panel, panel x 100 becomes screen x 200.
            return new Vector2(panel.x * Screen.width / size.x, Screen.height - panel.y * Screen.height / size.y);
        }
    }
}
