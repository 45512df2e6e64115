/*
 * Draws up to two waypoint markers from the Pointer objects passed to the constructor. It keeps
 * them by reference, so a caller changes their fields and the layer reads them each time it draws
 * its content. Every pointer that is placed and has Alpha above zero becomes one of two marks: a
 * ring stroked around its screen position, with a radius that pulses with Breath, or a filled
 * triangle on the line from the content centre through that position.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>Draws the HUD's two waypoints (quest and map-set): a breathing spot where the waypoint is in view,
    /// a chevron on the screen edge towards it where it is not.</summary>
    public class WaypointLayer : VisualElement
    {
        /// <summary>One waypoint as the HUD places it.</summary>
        public class Pointer
        {
            public Label Label;
            /// <summary>
            /// Draw reads only Placed, SpotVisible and Edge here: an unplaced pointer is skipped,
            /// SpotVisible takes precedence over Edge, and with neither set nothing is drawn.
            /// </summary>
            public bool Active, Point, Placed, SpotVisible, Edge;
            /// <summary>
            /// Multiplies the theme colour's own alpha, so 0.5 on an opaque colour draws at half
            /// opacity; zero or less skips the pointer.
            /// </summary>
            public float Alpha;
            /// <summary>
            /// Draw treats Screen as a point in this element's local space, the same space as the
            /// content centre it aims the triangle from.
            /// </summary>
            public Vector2 World, Screen;
            public string Caption = "";
            public int LabelUnits = -1;
        }

        /// <summary>Breathing phase 0…1; negative holds the spot still (Reduce Motion).</summary>
        public float Breath = -1f;
        /// <summary>
        /// Order sets the colour: index 0, the quest pointer, uses the accent colour, and index 1
        /// the primary text colour.
        /// </summary>
        readonly Pointer[] pointers;

        public WaypointLayer(Pointer quest, Pointer picked)
        {
            pointers = new[] { quest, picked };
            AddToClassList("layer");
            AddToClassList("h-wp");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            var centre = new Vector2(contentRect.width / 2, contentRect.height / 2);
            for (int i = 0; i < pointers.Length; i++)
            {
                var w = pointers[i];
                if (!w.Placed || w.Alpha <= 0f) continue;
                var color = i == 0 ? Theme.Accent : Theme.TextPrimary;
                color.a *= w.Alpha;
                if (w.SpotVisible)
                {
                    // Breath 0.25 gives sin(π/2) = 1 and a 14 px ring, and 0.75 gives 6 px; a
                    // negative Breath holds it at 10 px.
                    float r = 10f + (Breath >= 0f ? 4f * Mathf.Sin(Breath * Mathf.PI * 2f) : 0f);
                    p.strokeColor = color;
                    p.lineWidth = 2f;
                    p.BeginPath();
                    p.Arc(w.Screen, r, new Angle(0f), new Angle(360f));
                    p.Stroke();
                }
                else if (w.Edge)
                {
                    // The tip sits 10 px past Screen, away from the centre, and the base 6 px
                    // before it, 16 px wide; at the exact centre the direction is zero and the
                    // triangle shrinks to a point.
                    var dir = (w.Screen - centre).normalized;
                    var side = new Vector2(-dir.y, dir.x);
                    p.fillColor = color;
                    p.BeginPath();
                    p.MoveTo(w.Screen + dir * 10f);
                    p.LineTo(w.Screen - dir * 6f + side * 8f);
                    p.LineTo(w.Screen - dir * 6f - side * 8f);
                    p.ClosePath();
                    p.Fill();
                }
            }
        }
    }
}
