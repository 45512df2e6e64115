using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// A circular meter ("k-ring"): a faint full track and an arc from the top, clockwise, for the
    /// share set with Set.
    public class RingMeter : VisualElement
    {
        readonly float diameter;
        float fraction;
        Color color = Theme.Accent;
        Color track = new Color(1f, 1f, 1f, 0.12f);
        float thickness = 3f;

        /// The arc's colour.
        public Color Color { get => color; set { color = value; MarkDirtyRepaint(); } }

        /// The track's colour; fully transparent hides it.
        public Color Track { get => track; set { track = value; MarkDirtyRepaint(); } }

        /// The line width in pixels.
        public float Thickness { get => thickness; set { thickness = value; MarkDirtyRepaint(); } }

        public RingMeter(float diameter)
        {
            this.diameter = diameter;
            AddToClassList("k-ring");
            pickingMode = PickingMode.Ignore;
            style.width = diameter;
            style.height = diameter;
            generateVisualContent += Draw;
        }

        /// Shows this share of the ring (0..1).
        public void Set(float fraction01)
        {
            float clamped = Mathf.Clamp01(fraction01);
            if (Mathf.Approximately(clamped, fraction))
            {
                return;
            }
            fraction = clamped;
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext context)
        {
            Painter2D painter = context.painter2D;
            Vector2 centre = new Vector2(diameter / 2f, diameter / 2f);
            float radius = (diameter - thickness) / 2f;
            painter.lineWidth = thickness;
            painter.lineCap = LineCap.Round;
            if (track.a > 0f)
            {
                painter.strokeColor = track;
                painter.BeginPath();
                painter.Arc(centre, radius, 0f, 360f);
                painter.Stroke();
            }
            if (fraction > 0f)
            {
                painter.strokeColor = color;
                painter.BeginPath();
                painter.Arc(centre, radius, -90f, -90f + 360f * fraction);
                painter.Stroke();
            }
        }
    }
}
