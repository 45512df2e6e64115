using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>A vital's arc at one side of the cockpit (hull left, shield right). The drawn share eases towards
    /// the set one; <see cref="Alarm"/> and <see cref="Glint"/> flash it.</summary>
    public class ArcGauge : VisualElement
    {
        public Color Color = Color.white;
        readonly bool rightSide;
        float target, shown;
        bool low;

        /// <summary>The low state (hull under its threshold).</summary>
        public bool Low
        {
            get => low;
            set { if (low == value) return; low = value; EnableInClassList("h-arc--low", value); }
        }

        public ArcGauge(bool rightSide)
        {
            this.rightSide = rightSide;
            AddToClassList("h-arc");
            AddToClassList(rightSide ? "h-arc--r" : "h-arc--l");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        public void Set(float share) => target = Mathf.Clamp01(share);

        /// <summary>Shows the share at once, without easing.</summary>
        public void Snap(float share)
        {
            target = shown = Mathf.Clamp01(share);
            MarkDirtyRepaint();
        }

        public void Tick(float dt)
        {
            if (Mathf.Abs(shown - target) < 0.001f) return;
            shown = HudMotion.Approach(shown, target, 10f, dt);
            MarkDirtyRepaint();
        }

        /// <summary>The shield broke.</summary>
        public void Alarm() => HudMotion.Pulse(this, "h-arc--alarm", 700);

        /// <summary>The shield came back.</summary>
        public void Glint() => HudMotion.Pulse(this, "h-arc--glint", 190);

        void Draw(MeshGenerationContext ctx)
        {
            var rect = contentRect;
            float radius = Mathf.Min(rect.width, rect.height) * 0.5f - 3f;
            if (radius <= 0) return;
            var centre = new Vector2(rightSide ? 0f : rect.width, rect.height * 0.5f);
            float start = rightSide ? -60f : 120f, span = 120f;
            var p = ctx.painter2D;
            p.lineWidth = 4f;
            p.strokeColor = new Color(1f, 1f, 1f, 0.10f);
            p.BeginPath();
            p.Arc(centre, radius, new Angle(start), new Angle(start + span));
            p.Stroke();
            if (shown <= 0f) return;
            p.strokeColor = Color;
            p.BeginPath();
            if (rightSide) p.Arc(centre, radius, new Angle(start + span * (1f - shown)), new Angle(start + span));
            else p.Arc(centre, radius, new Angle(start), new Angle(start + span * shown));
            p.Stroke();
        }
    }
}
