using System;

namespace Selbevan.Client
{
    /// <summary>The HUD's radar: the sector minimap at a fixed size. On touch devices holding it runs <see cref="Held"/>.</summary>
    public class Radar : Minimap
    {
        /// <summary>Run when the radar is held (set on touch devices).</summary>
        public Action Held;

        public Radar(GameSession session, int size) : base(session)
        {
            AddToClassList("h-radar__map");
            style.width = size;
            style.height = size;
            Hud.Hold(this, () => Held?.Invoke(), () => Held != null);
        }
    }
}
