/*
 * Keeps a client-side energy value that is reset to each new server sample and advanced each frame
 * between samples. Boost and fire draw it down; with nothing draining, the regeneration pause
 * counts down first and then regeneration refills it up to Max. The next sample always replaces
 * the estimate, so drift lasts only until then. Shown fire cost is capped by how far the server's
 * energy fell between the previous two samples.
 */
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Smooths the server's player-owned energy between its samples and tracks whether
    /// regeneration is paused. The server owns all of the numbers; this object only
    /// smooths the picture between them and classifies what those numbers mean.
    /// </summary>
    public class EnergyModel
    {
        /// <summary>
        /// The last sample taken; compared by reference, so any new PlayerState object counts as a
        /// new sample.
        /// </summary>
        PlayerState seen;
        bool fireSpends;
        double fireBudget;

        public bool Live { get; private set; }
        public double Current { get; private set; }
        public double Max { get; private set; }
        public double RegenPerSecond { get; private set; }
        public double PauseLeft { get; private set; }
        public double PauseSpan { get; private set; }

        /// <summary>
        /// Clamped to 0..1, and full when Max is 0 or less.
        /// </summary>
        public float Fraction => Max > 0 ? (float)System.Math.Max(0, System.Math.Min(1, Current / Max)) : 1f;
        public bool Low => Live && EnergyRules.IsLow(Current, Max);
        public bool RegenPaused => Live && PauseLeft > 0;

        public void Reset()
        {
            // Clearing the sample makes the next Tick take the current state as fresh, with no
            // spent energy.
            seen = null;
            PauseLeft = PauseSpan = 0;
            fireSpends = false;
            fireBudget = 0;
        }

        /// <summary>Advance the displayed value; call once per rendered frame.</summary>
        public void Tick(GameSession session, double dt)
        {
            var p = session.Player;
            if (p == null)
            {
                return;
            }
            Live = EnergyRules.Live(session.Catalogue);
            // Each new sample overwrites the estimate, so local drain and regeneration never build
            // up across samples.
            if (!ReferenceEquals(p, seen))
            {
                // What the fire hold spent between the last two samples bounds how much
                // firing is shown to spend before the next one.
                double spent = seen != null ? seen.Energy - p.Energy : 0;
                seen = p;
                Current = p.Energy;
                Max = p.MaxEnergy;
                RegenPerSecond = p.EnergyRegenPerSecond;
                PauseLeft = Live ? System.Math.Max(0, p.EnergyRegenDelayRemaining) : 0;
                // PauseSpan only grows until Reset, holding the longest pause seen.
                PauseSpan = System.Math.Max(PauseSpan, PauseLeft);
                // Firing is shown to spend only when energy fell and regeneration is paused.
                // Example: 80 to 65 gives a budget of 15.
                fireSpends = spent > 0 && PauseLeft > 0;
                fireBudget = System.Math.Max(0, spent);
            }
            if (!Live || !session.SelfAlive)
            {
                return;
            }
            double drain = 0;
            if (p.BoostActive)
            {
                drain += EnergyRules.BoostDrainPerSecond(session.HoldAbility) * dt;
            }
            if (fireSpends && session.TargetId != 0)
            {
                double cost = 0;
                if (session.Firing)
                {
                    cost += FireCostPerSecond(session, p.AmmoSlots1, p.ActiveAmmoSlot);
                }
                if (session.Firing2)
                {
                    cost += FireCostPerSecond(session, p.AmmoSlots2, p.ActiveAmmoSlot2);
                }
                // Per-frame fire cost is capped by what is left of the budget, so firing never
                // shows more spend than the last interval.
                cost = System.Math.Min(cost * dt, fireBudget);
                fireBudget -= cost;
                drain += cost;
            }
            // The pause only counts down in frames with no drain, and regeneration only runs once
            // it reaches 0.
            if (drain > 0)
            {
                Current = System.Math.Max(0, Current - drain);
            }
            else if (PauseLeft > 0)
            {
                PauseLeft = System.Math.Max(0, PauseLeft - dt);
            }
            else
            {
                Current = System.Math.Min(Max, Current + RegenPerSecond * dt);
            }
        }

        static double FireCostPerSecond(GameSession session, System.Collections.Generic.IList<string> slots, int active)
        {
            // The ammo's weapon is matched with or without the "weapon." prefix; the result is
            // energy cost times fire rate, or 0 for an out-of-range slot, a missing catalogue,
            // unknown ammo or no matching weapon.
            var ammo = active >= 0 && active < slots.Count && session.Catalogue != null ? session.Ammo(slots[active]) : null;
            if (ammo == null)
            {
                return 0;
            }
            foreach (var weapon in session.Catalogue.Weapons)
            {
                if (weapon.Id == ammo.Weapon || weapon.Id == "weapon." + ammo.Weapon)
                {
                    return System.Math.Max(0, weapon.EnergyCost * weapon.FireRate);
                }
            }
            return 0;
        }
    }
}
