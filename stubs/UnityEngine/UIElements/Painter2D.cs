// Part of the stand-in for Unity's UI Toolkit (UnityEngine.UIElements): vector drawing. The stand-in draws nothing:
// Painter2D accepts every call and keeps only its settings.
namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }

    public class Painter2D
    {
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public float lineWidth { get; set; } = 1f;
        public LineCap lineCap { get; set; }

        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void ClosePath() { }
        public void Fill() { }
        public void Stroke() { }
    }

    /// <summary>What an element's generateVisualContent gets to draw with.</summary>
    public class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }
}
