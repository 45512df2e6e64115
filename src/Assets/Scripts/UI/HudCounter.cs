using System;

namespace Selbevan.Client
{
    /// <summary>A number that rolls towards its value (wallet, hull, shield) instead of jumping.</summary>
    public class HudCounter
    {
        double shown;
        long last;
        bool known;

        /// <summary>Moves the shown number towards <paramref name="target"/>; true when it changed (and on the first
        /// step, which shows the value at once).</summary>
        public bool Step(long target, float dt, out long value, float speed = 8f)
        {
            if (!known || !HudMotion.On)
            {
                shown = target;
            }
            else if (shown != target)
            {
                double next = shown + (target - shown) * Math.Min(1.0, speed * dt);
                shown = Math.Abs(target - next) < 1.0 ? target : next;
            }
            value = (long)Math.Round(shown);
            bool changed = !known || value != last;
            known = true;
            last = value;
            return changed;
        }

        /// <summary>The next step shows its value at once.</summary>
        public void Reset() => known = false;
    }
}
