using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>The energy orb of the touch cluster: the bead, its glyph, the energy ring, the effect ring and its time.</summary>
    public class OrbView
    {
        public VisualElement Orb, Glyph;
        public RingMeter Ring, Effect;
        public Label Time;
    }
}
