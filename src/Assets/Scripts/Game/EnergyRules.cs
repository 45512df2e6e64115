using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>What the energy numbers of the catalogue mean: whether energy is in play at all, when it is low,
    /// and the module families that feed it (energy cells and regenerators sit in shield and engine slots).</summary>
    public static class EnergyRules
    {
        /// <summary>Below this share of the maximum, energy counts as low.</summary>
        public const double LowShare = 0.2;

        /// <summary>Energy is in play when some ship of the catalogue has any.</summary>
        public static bool Live(Catalogue catalogue)
        {
            if (catalogue == null) return false;
            foreach (ShipTypeInfo ship in catalogue.Ships)
                if (ship.MaxEnergy > 0) return true;
            return false;
        }

        public static bool IsLow(double current, double max)
        {
            return max > 0 && current < max * LowShare;
        }

        /// <summary>What the held ability (the afterburner) burns each second; 0 without one.</summary>
        public static double BoostDrainPerSecond(AbilityInfo holdAbility)
        {
            return holdAbility != null ? System.Math.Max(0, holdAbility.DrainPerSecond) : 0;
        }

        /// <summary>Energy repairs cost nothing in this catalogue.</summary>
        public static bool EnergyRepairFree(Catalogue catalogue)
        {
            return catalogue == null || catalogue.RepairEnergyPricePerPoint <= 0;
        }

        public static double ShipMaxEnergy(ShipTypeInfo ship)
        {
            return ship != null ? ship.MaxEnergy : 0;
        }

        public static double ShipEnergyRegen(ShipTypeInfo ship)
        {
            return ship != null ? ship.EnergyRegenPerSecond : 0;
        }

        /// <summary>A module's family: its slot kind, or an energy family by the stat it raises.</summary>
        public static ModuleKind Family(ModuleInfo module)
        {
            if (module == null) return ModuleKind.Unspecified;
            if (module.Stat == "max_energy") return ModuleKind.EnergyCell;
            if (module.Stat == "energy_regen") return ModuleKind.EnergyRegen;
            return module.Kind;
        }

        /// <summary>The slot kind a family occupies.</summary>
        public static ModuleKind SlotOf(ModuleKind family)
        {
            switch (family)
            {
                case ModuleKind.EnergyCell: return ModuleKind.Shield;
                case ModuleKind.EnergyRegen: return ModuleKind.Engine;
                default: return family;
            }
        }

        /// <summary>Every family of the given slot kinds, in display order (each slot kind, then its energy family).</summary>
        public static ModuleKind[] Families(params ModuleKind[] slotKinds)
        {
            var families = new List<ModuleKind>();
            foreach (ModuleKind slot in slotKinds)
            {
                families.Add(slot);
                foreach (ModuleKind family in new[] { ModuleKind.EnergyCell, ModuleKind.EnergyRegen })
                    if (family != slot && SlotOf(family) == slot) families.Add(family);
            }
            return families.ToArray();
        }

        /// <summary>The icon of an energy family; null for the plain slot kinds.</summary>
        public static string FamilyIcon(ModuleKind family)
        {
            switch (family)
            {
                case ModuleKind.EnergyCell: return "battery";
                case ModuleKind.EnergyRegen: return "zap";
                default: return null;
            }
        }
    }
}
