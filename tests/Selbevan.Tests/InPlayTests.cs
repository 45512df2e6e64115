/*
 * A single client test covering death: the server sets the ship's hull to 1 and its shield to 0,
 * the ship flies onto an NPC, and the death overlay must appear and then leave once the ship is
 * alive again.
 */
using Priviria.V1;
using Selbevan.Client;
using Xunit;

namespace Selbevan.Tests
{
    /// <summary>In play: the ship destroyed and back.</summary>
    [Collection("client")]
    public class InPlayTests
    {
        [Fact]
        public void TheDeathOverlayLeavesWhenTheShipIsBack()
        {
            using var run = new ClientRun().Start();
            run.RegisterAndPlay();
            // The wait also covers the NPCs, so the test only continues once an NPC is in the
            // frame.
            run.Until(() => run.Session.HasSelf && run.Session.Frame.Any(e => e.Kind == EntityKind.Npc), "NPCs");
            // Server runs the lambda on the server's copy of the pilot, so a single hit is enough
            // to destroy the ship.
            StationPagesTests.Server(p => { p.Ship.Hull = 1; p.Ship.Shield = 0; });
            EntityState npc = run.Session.Frame.First(e => e.Kind == EntityKind.Npc);
            // Flying to the NPC's own position brings the ship into contact with it.
            run.Session.MoveTo(npc.X, npc.Y);
            string overlay = I18n.T("death.moneySafe");
            run.Until(() => run.Screen.Contains(overlay), "the death overlay");
            run.Until(() => run.Session.SelfAlive, "the ship back");
            // The overlay text must be gone once SelfAlive is true.
            Assert.DoesNotContain(overlay, run.Screen);
        }
    }
}
