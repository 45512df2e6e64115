/*
 * Draws a small crest in one colour with the vector painter. The constructor sizes the element,
 * turns off pointer picking and hooks Draw. Set stores the shape and colour and requests a
 * repaint, and Draw fits the shape into the largest square that fits the content box.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>A small crest: a filled shape (circle, square, diamond, triangle, shield) in a colour. Clan crests
    /// come as a shape name and a colour token; the faction mark is set from the faction's symbol and colour.</summary>
    public class CrestSwatch : VisualElement
    {
        string shape;
        Color color;

        public CrestSwatch(string shape, string colorToken, float size)
        {
            AddToClassList("k-crest");
            pickingMode = PickingMode.Ignore;
            style.width = style.height = size;
            style.flexShrink = 0;
            generateVisualContent += Draw;
            // An empty colour token falls back to the theme's secondary text colour.
            Set(shape, string.IsNullOrEmpty(colorToken) ? Theme.TextSecondary : Theme.Token(colorToken));
        }

        public void Set(string shape, Color color)
        {
            // Unchanged values skip the repaint; a null shape is stored as "", so a later null
            // call no longer counts as unchanged and repaints again.
            if (this.shape == shape && this.color == color) return;
            this.shape = shape ?? "";
            this.color = color;
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext ctx)
        {
            var r = contentRect;
            // s is the side of the centred square and h is half of it, so every shape spans c-h to
            // c+h on both axes.
            float s = Mathf.Min(r.width, r.height);
            if (s <= 0) return;
            var c = new Vector2(r.width / 2, r.height / 2);
            float h = s / 2;
            var p = ctx.painter2D;
            p.fillColor = color;
            p.BeginPath();
            switch (shape)
            {
                case "square":
                    p.MoveTo(c + new Vector2(-h, -h)); p.LineTo(c + new Vector2(h, -h));
                    p.LineTo(c + new Vector2(h, h)); p.LineTo(c + new Vector2(-h, h));
                    break;
                case "diamond":
                    p.MoveTo(c + new Vector2(0, -h)); p.LineTo(c + new Vector2(h, 0));
                    p.LineTo(c + new Vector2(0, h)); p.LineTo(c + new Vector2(-h, 0));
                    break;
                case "triangle":
                    // The apex sits at top centre and the base runs along the bottom edge.
                    p.MoveTo(c + new Vector2(0, -h)); p.LineTo(c + new Vector2(h, h)); p.LineTo(c + new Vector2(-h, h));
                    break;
                case "shield":
                    p.MoveTo(c + new Vector2(-h, -h)); p.LineTo(c + new Vector2(h, -h));
                    // A pentagon: the top half is square, and the lower half tapers to a point at
                    // bottom centre.
                    p.LineTo(c + new Vector2(h, 0)); p.LineTo(c + new Vector2(0, h)); p.LineTo(c + new Vector2(-h, 0));
                    break;
                // Any other name, including "circle" and "", draws a full circle.
                default:
                    p.Arc(c, h, new Angle(0f), new Angle(360f));
                    break;
            }
            p.ClosePath();
            p.Fill();
        }
    }
}
