/*
 * Drives the running client the way a player does and then checks the session: the HUD values,
 * world clicks that move or target, fire toggled with Space, docking to sell a drop, the portal
 * button, sector chat, keys held back by a focused text field, the overlay keys and radar clicks.
 * The helpers share one path: Ship reads the own position from the session, ClickAt projects a
 * world point through the main camera into a mouse click, FlyTo orders movement through the
 * InputController and waits, and Nearest and Destroy build on these to find and kill an NPC.
 */
using Priviria.V1;
using Selbevan.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace Selbevan.Tests
{
    /// <summary>In play: the HUD, clicks in the world, the keys, docking, portals, chat and structures.</summary>
    [Collection("client")]
    public class PlayTests
    {
        /// <summary>
        /// The own ship's position from the session's last state, cast to float for Unity vectors.
        /// </summary>
        internal static Vector2 Ship(ClientRun run) => new Vector2((float)run.Session.Self.X, (float)run.Session.Self.Y);

        /// <summary>A left click on the screen where <paramref name="world"/> is, as the mouse gives it.</summary>
        internal static void ClickAt(ClientRun run, Vector2 world)
        {
            // WorldView.ToUnity maps game coordinates into scene space first; the camera then
            // gives pixels, of which only x and y go to the mouse.
            Vector3 screen = Camera.main.WorldToScreenPoint(WorldView.ToUnity(world.x, world.y));
            Mouse.current.Click(new Vector2(screen.x, screen.y));
            // Two frames give the input system time to deliver the click before the caller checks
            // anything.
            run.Frames(2);
        }

        internal static void FlyTo(ClientRun run, Vector2 world, float within, string what)
        {
            // Calls the controller's world-click handler directly rather than clicking the mouse,
            // then polls until the ship is within the given distance of the point.
            run.App.GetComponent<InputController>().ClickWorld(world);
            run.Until(() => (Ship(run) - world).magnitude < within, what);
        }

        static EntityState Nearest(ClientRun run, EntityKind kind)
        {
            var self = Ship(run);
            // Orders by straight-line distance from the own ship; First throws when no entity of
            // that kind is in the frame, so callers wait for one first.
            return run.Session.Frame.Where(e => e.Kind == kind)
                .OrderBy(e => (new Vector2((float)e.X, (float)e.Y) - self).magnitude).First();
        }

        /// <summary>Targets the nearest NPC by a click on it and fires with Space until it is destroyed.</summary>
        static void Destroy(ClientRun run, EntityState npc)
        {
            // The ship stops 200 units below the NPC (smaller y), beside it rather than on top, so
            // the NPC itself stays free to click.
            var at = new Vector2((float)npc.X, (float)npc.Y);
            FlyTo(run, at + new Vector2(0, -200), 60, "the ship beside the NPC");
            // The NPC is read again from the current frame because it may have moved while the
            // ship flew; its old position could miss.
            npc = run.Session.Frame.First(e => e.Id == npc.Id);
            ClickAt(run, new Vector2((float)npc.X, (float)npc.Y));
            Assert.Equal(npc.Id, run.Session.TargetId);
            // The click may already have started fire, as the next test asserts; Space toggles
            // fire, so it is pressed only when not firing.
            if (!run.Session.Firing) run.Press(Key.Space);
            run.Until(() => run.Session.Frame.All(e => e.Id != npc.Id), "the NPC destroyed");
        }

        [Fact]
        public void TheHudShowsTheAccount()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay("hudpilot");
            run.Frames(10);
            Assert.Contains("hudpilot", run.Screen);
            // Expects id 1 for this account, it being the first registered on this run's server.
            Assert.Equal("1", run.Root.Q<Label>(className: "h-id__num").text);
            // Money is matched in I18n's number format, the way the HUD prints it.
            Assert.Contains(I18n.Number(run.Session.Player.Money), run.Screen);
        }

        [Fact]
        public void AWorldClickMovesTheShip()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => run.Session.HasSelf, "the own ship");
            var start = Ship(run);
            // The click is 300 units to the right; the wait asks for only half of that, 150, since
            // the ship need not have arrived.
            ClickAt(run, start + new Vector2(300, 0));
            run.Until(() => (Ship(run) - start).magnitude > 150, "the ship moving towards the click");
            // Game y is drawn flipped: a game point (x, y) sits at (x, -y) in the scene, so the
            // check negates y back and allows 40 units of lag.
            var visual = GameObject.Find("Ship " + run.Session.SelfId).transform.localPosition;
            Assert.True((new Vector2(visual.x, -visual.y) - Ship(run)).magnitude < 40f, "the ship's visual stayed behind");
        }

        [Fact]
        public void ClickingAnNpcFiresAndTheCardShowsItsHull()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => run.Session.HasSelf && run.Session.Frame.Any(e => e.Kind == EntityKind.Npc), "NPCs");
            var npc = Nearest(run, EntityKind.Npc);
            FlyTo(run, new Vector2((float)npc.X, (float)npc.Y - 200), 60, "the ship beside the NPC");
            ClickAt(run, new Vector2((float)npc.X, (float)npc.Y));
            Assert.Equal(npc.Id, run.Session.TargetId);
            Assert.True(run.Session.Firing);
            // The second fill bar on the target card is taken as the hull; a width between 0 and
            // 100 means hit but not yet destroyed.
            var hull = run.Root.Q<VisualElement>(className: "h-target").Query<VisualElement>(className: "h-tl__fill").ToList()[1];
            run.Until(() => hull.style.width.value.value < 100f && hull.style.width.value.value > 0f, "the target's hull falling on the card");
            // Space now turns off the fire that the click started.
            run.Press(Key.Space);
            Assert.False(run.Session.Firing);
        }

        [Fact]
        public void DockedSellSellsTheCargo()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => run.Session.HasSelf && run.Session.Frame.Any(e => e.Kind == EntityKind.Npc), "NPCs");
            Destroy(run, Nearest(run, EntityKind.Npc));
            // The destroyed NPC is expected to leave a resource drop; a click on it gathers it
            // into the hold.
            run.Until(() => run.Session.Frame.Any(e => e.Kind == EntityKind.Resource), "the drop");
            var drop = Nearest(run, EntityKind.Resource);
            ClickAt(run, new Vector2((float)drop.X, (float)drop.Y));
            run.Until(() => GameSession.CargoUnits(run.Session.Player) > 0, "the drop in the hold");
            var station = run.Session.Landmarks.First(l => l.Kind == LandmarkKind.Station);
            FlyTo(run, new Vector2((float)station.X, (float)station.Y), 50, "the station");
            run.Until(() => run.Session.Player.AtStation, "docking");
            // Three frames after docking let the station's buttons appear.
            run.Frames(3);
            long money = run.Session.Player.Money;
            // actions.sellFor is filled with empty proceeds and trimmed, leaving the button's text
            // up to the amount, so any amount matches.
            var sell = run.Find(b => ClientRun.Text(b).StartsWith(I18n.T("actions.sellFor", ("proceeds", "")).Trim()));
            Assert.NotNull(sell);
            run.Click(sell);
            run.Until(() => run.Session.Player.Money > money && GameSession.CargoUnits(run.Session.Player) == 0, "the sale");
        }

        [Fact]
        public void ThePortalButtonTakesTheShipAcross()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => run.Session.HasSelf, "the own ship");
            var portal = run.Session.Landmarks.First(l => l.Kind == LandmarkKind.Portal);
            // Within 40 units of the portal its enter button is expected to show.
            FlyTo(run, new Vector2((float)portal.X, (float)portal.Y), 40, "the portal");
            run.Frames(3);
            run.Click(run.Find(b => ClientRun.Text(b).StartsWith(I18n.T("portal.enter"))));
            // Done when the welcome names the portal's destination sector.
            run.Until(() => run.Session.Welcome.SectorId == portal.DestinationSectorId, "the other sector");
        }

        [Fact]
        public void AChatLineReachesTheSector()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Click(run.Root.Q<Button>(className: "h-chatbtn"));
            var field = run.Root.Q<VisualElement>(className: "h-chat").Query<TextField>().ToList().Last();
            field.value = "hello sector";
            // A pooled Return key-down sent straight to the field submits the line.
            using (var e = KeyDownEvent.GetPooled()) { e.keyCode = KeyCode.Return; e.target = field; field.SendEvent(e); }
            // The line must come back into the chat log.
            run.Until(() => run.Root.Q<VisualElement>(className: "h-chat__log").Query<Label>().ToList().Any(l => l.text.Contains("hello sector")), "the line in the chat");
        }

        [Fact]
        public void KeysWaitWhileATextFieldHoldsTheKeyboard()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => run.Session.HasSelf && run.Session.Frame.Any(e => e.Kind == EntityKind.Npc), "NPCs");
            run.Click(run.Root.Q<Button>(className: "h-chatbtn"));
            // Until the field holds focus, E and M would still act as game keys.
            run.Until(() => run.App.TextFocused, "the chat field focused");
            run.Press(Key.E);
            run.Press(Key.M);
            // E and M had no effect: no target was set and no overlay opened.
            Assert.Equal(0UL, run.Session.TargetId);
            Assert.False(run.App.OverlayOpen);
            // This Escape only releases the text field; it neither clears anything nor opens
            // pause.
            run.Press(Key.Escape);
            Assert.False(run.App.TextFocused);
            Assert.False(run.App.Pause.IsOpen);
            run.Press(Key.E);
            Assert.NotEqual(0UL, run.Session.TargetId);
            // With a target set, Escape clears the target and does not open pause.
            run.Press(Key.Escape);
            Assert.Equal(0UL, run.Session.TargetId);
            Assert.False(run.App.Pause.IsOpen);
        }

        [Fact]
        public void EscCtrlKAndPageKeysOpenTheirPlaces()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Press(Key.M);
            Assert.Equal("map", run.App.Deck.CurrentId);
            // Escape works in layers: the first closes the map, the second opens pause, and the
            // third is pressed before Ctrl+K.
            run.Press(Key.Escape);
            Assert.False(run.App.OverlayOpen);
            run.Press(Key.Escape);
            Assert.True(run.App.Pause.IsOpen);
            run.Press(Key.Escape);
            // Ctrl+K opens the launcher, not the deck of pages.
            run.Press(Key.K, ctrl: true);
            Assert.True(run.App.Launcher.IsOpen);
            Assert.False(run.App.Deck.IsOpen);
        }

        [Fact]
        public void AClickOnTheRadarIsNoWorldClickButMovesThere()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            run.Until(() => run.Session.HasSelf, "the own ship");
            var radar = run.Root.Q<VisualElement>(className: "h-radar__map");
            // ScreenToPanel of the full screen size gives the panel's size; the centre is scaled
            // from panel to screen pixels with y flipped, since screen y grows upward. A centre
            // (100, 50) on a 1000x500 panel with a 2000x1000 screen is pixel (200, 900).
            Vector2 centre = radar.worldBound.center, scale = RuntimePanelUtils.ScreenToPanel(radar.panel, new Vector2(Screen.width, Screen.height));
            Mouse.current.Click(new Vector2(centre.x * Screen.width / scale.x, Screen.height - centre.y * Screen.height / scale.y));
            var start = Ship(run);
            run.Frames(20);
            // A real mouse click over the radar must not become a world click: the ship may drift
            // less than a unit in 20 frames.
            Assert.True((Ship(run) - start).magnitude < 1f, "a click over the radar flew the ship");

            // A ClickEvent at the radar's centre, which stands for the sector's middle, is what
            // orders the move.
            using (var e = ClickEvent.GetPooled()) { e.position = centre; e.target = radar; radar.SendEvent(e); }
            var middle = new Vector2((float)run.Session.Welcome.SectorWidth / 2, (float)run.Session.Welcome.SectorHeight / 2);
            // Success is getting 100 units closer to the sector's middle than the ship was at the
            // start.
            run.Until(() => (Ship(run) - middle).magnitude < (start - middle).magnitude - 100, "the ship flying to the radar's point");
        }
    }
}
