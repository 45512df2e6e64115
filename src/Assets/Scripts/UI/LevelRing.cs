namespace Selbevan.Client
{
    /// <summary>The level ring around the HUD's level number: the experience share, and a burst on level-up.</summary>
    public class LevelRing : RingMeter
    {
        float burstLeft;

        public LevelRing(float size) : base(size)
        {
            AddToClassList("h-levelring");
        }

        /// <summary>Level-up: the ring lights up for a moment.</summary>
        public void Burst()
        {
            burstLeft = HudMotion.On ? 0.6f : 0f;
            EnableInClassList("h-levelring--burst", burstLeft > 0);
        }

        public void Tick(float dt)
        {
            if (burstLeft <= 0) return;
            burstLeft -= dt;
            if (burstLeft <= 0) EnableInClassList("h-levelring--burst", false);
        }
    }
}
