/*
 * Draws one sector-map symbol in a fixed 18-unit square for the legend, by passing its glyph to
 * SectorMapView.DrawGlyph whenever UI Toolkit regenerates the element's content.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>One map symbol for the legend, drawn as the sector map draws it.</summary>
    public class MapLegendGlyph : VisualElement
    {
        const float Size = 18f;
        readonly SectorMapView.Glyph glyph;

        public MapLegendGlyph(SectorMapView.Glyph glyph)
        {
            this.glyph = glyph;
            // Pointer events pass through to whatever lies beneath.
            pickingMode = PickingMode.Ignore;
            style.width = Size;
            style.height = Size;
            style.flexShrink = 0f;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            // The centre is half of Size on each axis, so with 18 the glyph sits at (9, 9).
            SectorMapView.DrawGlyph(context.painter2D, glyph, new Vector2(Size / 2f, Size / 2f));
        }
    }
}
