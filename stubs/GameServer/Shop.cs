// Stand-in for the game's server: the station shop (buy, sell, fit, switch ship, repair, resupply, drones, designs,
// extra module slots, map marker packs); the other station services are in Station.cs.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        /// <summary>One shop action; the answer is a ShopResult ("" = done) and, when done, the new PlayerState.</summary>
        void Shop(Pilot pilot, ShopAction action)
        {
            var result = new ShopResult { Kind = action.Kind, Currency = Currency.Money };
            bool anywhere = action.Kind == ShopActionKind.SetAmmoSlots || action.Kind == ShopActionKind.EquipAbility
                || action.Kind == ShopActionKind.UnequipAbility || action.Kind == ShopActionKind.ExchangePremium
                || action.Kind == ShopActionKind.BuyMapMarkerPack;
            result.Reason = pilot.Dead ? "dead" : !pilot.State.AtStation && !anywhere ? "not_docked" : ShopAct(pilot, action, result);
            if (result.Reason.Length == 0)
            {
                Refit(pilot);
                pilot.Dirty = true;
            }
            Answer(pilot, new ServerMessage { ShopResult = result });
        }

        string ShopAct(Pilot pilot, ShopAction action, ShopResult result)
        {
            PlayerState state = pilot.State;
            Body ship = pilot.Ship;
            switch (action.Kind)
            {
                case ShopActionKind.Sell:
                    long units = Cargo(state);
                    if (units == 0) return "nothing_to_sell";
                    foreach (CargoHolding holding in state.Cargo)
                        Progress(pilot, QuestConditionKind.SellResource, holding.ResourceId, holding.Count);
                    result.Units = units;
                    state.Money += CargoValue(state);
                    Stock(state);
                    state.Cargo.Clear();
                    return "";
                case ShopActionKind.BuyShip:
                    ShipTypeInfo bought = Catalogue.Ships.FirstOrDefault(s => s.Id == action.ShipTypeId);
                    if (bought == null) return "unknown_item";
                    if (state.OwnedShipIds.Contains(bought.Id)) return "already_owned";
                    if (state.Level < bought.MinLevel) return "level_too_low";
                    return Pay(state, result, bought.Price, () => state.OwnedShipIds.Add(bought.Id));
                case ShopActionKind.SwitchShip:
                    if (!state.OwnedShipIds.Contains(action.ShipTypeId)) return "not_owned";
                    state.ActiveShipId = action.ShipTypeId;
                    ShipTypeInfo active = Catalogue.Ships.First(s => s.Id == action.ShipTypeId);
                    ship.Hull = active.Hull;
                    ship.Shield = int.MaxValue;
                    return "";
                case ShopActionKind.SellShip:
                    ShipTypeInfo sold = Catalogue.Ships.FirstOrDefault(s => s.Id == action.ShipTypeId);
                    if (sold == null || !state.OwnedShipIds.Contains(sold.Id)) return "not_owned";
                    if (sold.Id == state.ActiveShipId) return "ship_active";
                    // Its modules and drones come out and stay owned.
                    foreach (FittedModule fitted in state.FittedModules.Where(f => f.ShipTypeId == sold.Id).ToList())
                        state.FittedModules.Remove(fitted);
                    foreach (FittedDrone fitted in state.FittedDrones.Where(f => f.ShipTypeId == sold.Id).ToList())
                        state.FittedDrones.Remove(fitted);
                    state.OwnedShipIds.Remove(sold.Id);
                    state.Money += (long)(sold.Price * Catalogue.ShipSellFraction);
                    return "";
                case ShopActionKind.BuyModule:
                    ModuleInfo module = Catalogue.Modules.FirstOrDefault(m => m.Id == action.ModuleId);
                    if (module == null) return "unknown_item";
                    long count = Math.Max(1, action.Count);
                    return Pay(state, result, module.Price * count, () => Own(state, module.Id, (int)count));
                case ShopActionKind.FitModule:
                    ModuleInfo fit = Catalogue.Modules.FirstOrDefault(m => m.Id == action.ModuleId);
                    OwnedModule owned = state.OwnedModules.FirstOrDefault(o => o.ModuleId == action.ModuleId);
                    // Owned counts the fitted ones too: one must be spare.
                    if (fit == null || owned == null || owned.Count <= state.FittedModules.Where(f => f.ModuleId == fit.Id).Sum(f => f.Count)) return "not_owned";
                    if (Fitted(state, fit.Kind) >= Slots(state, fit.Kind)) return "no_free_slot";
                    FittedModule slot = state.FittedModules.FirstOrDefault(f => f.ShipTypeId == state.ActiveShipId && f.ModuleId == fit.Id);
                    if (slot == null) state.FittedModules.Add(slot = new FittedModule { ShipTypeId = state.ActiveShipId, ModuleId = fit.Id });
                    slot.Count++;
                    return "";
                case ShopActionKind.UnfitModule:
                    FittedModule unfit = state.FittedModules.FirstOrDefault(f => f.ShipTypeId == state.ActiveShipId && f.ModuleId == action.ModuleId);
                    if (unfit == null) return "not_fitted";
                    if (--unfit.Count <= 0) state.FittedModules.Remove(unfit);
                    return "";
                case ShopActionKind.BuyAmmo:
                    AmmoInfo ammo = Catalogue.Ammo.FirstOrDefault(a => a.Id == action.ItemId);
                    if (ammo == null || ammo.Infinite) return "unknown_item";
                    long rounds = Math.Max(1, action.Count);
                    return Pay(state, result, ammo.Price * rounds, () =>
                    {
                        AddAmmo(state, ammo.Id, rounds);
                        result.Units = rounds;
                    });
                case ShopActionKind.SetAmmoSlots:
                    state.AmmoSlots1.Clear();
                    state.AmmoSlots1.AddRange(action.AmmoSlots1);
                    state.ActiveAmmoSlot = action.ActiveAmmoSlot;
                    state.AmmoSlots2.Clear();
                    state.AmmoSlots2.AddRange(action.AmmoSlots2);
                    state.ActiveAmmoSlot2 = action.ActiveAmmoSlot2;
                    return "";
                case ShopActionKind.RepairHull:
                    return Repair(state, result, HullPrice(ship), () => ship.Hull = ship.MaxHull);
                case ShopActionKind.RepairShield:
                    return Repair(state, result, ShieldPrice(ship), () => ship.Shield = ship.MaxShield);
                case ShopActionKind.RepairEnergy:
                    return Repair(state, result, EnergyPrice(state), () => state.Energy = state.MaxEnergy);
                case ShopActionKind.RepairOverhaul:
                    long all = (long)Math.Round((HullPrice(ship) + ShieldPrice(ship) + EnergyPrice(state)) * (1 - Catalogue.OverhaulDiscountFraction));
                    return Repair(state, result, all, () =>
                    {
                        ship.Hull = ship.MaxHull;
                        ship.Shield = ship.MaxShield;
                        state.Energy = state.MaxEnergy;
                    });
                case ShopActionKind.ResupplyAmmo:
                    // Every sold ammunition in the slot sets is filled up to one stack.
                    var refill = state.AmmoSlots1.Concat(state.AmmoSlots2).Distinct()
                        .Select(id => Catalogue.Ammo.FirstOrDefault(a => a.Id == id)).Where(a => a != null && !a.Infinite && a.Price > 0)
                        .Select(a => (ammo: a, missing: Math.Max(0, a.StackSize - (state.Ammo.FirstOrDefault(h => h.ItemId == a.Id)?.Count ?? 0))))
                        .Where(r => r.missing > 0).ToList();
                    if (refill.Count == 0) return "nothing_to_resupply";
                    return Pay(state, result, refill.Sum(r => r.missing * r.ammo.Price), () =>
                    {
                        foreach (var (info, missing) in refill)
                        {
                            AddAmmo(state, info.Id, missing);
                            result.Units += missing;
                        }
                    });
                case ShopActionKind.BuyAbility:
                    AbilityInfo ability = Catalogue.Abilities.FirstOrDefault(a => a.Id == action.AbilityId);
                    if (ability == null) return "unknown_item";
                    if (state.OwnedAbilityIds.Contains(ability.Id)) return "already_owned";
                    return Pay(state, result, ability.Price, () => state.OwnedAbilityIds.Add(ability.Id));
                case ShopActionKind.EquipAbility:
                    if (!state.OwnedAbilityIds.Contains(action.AbilityId)) return "not_owned";
                    state.EquippedAbilityId = action.AbilityId;
                    return "";
                case ShopActionKind.UnequipAbility:
                    state.EquippedAbilityId = "";
                    return "";
                case ShopActionKind.BuyDrone:
                    DroneInfo drone = Catalogue.Drones.FirstOrDefault(d => d.Id == action.DroneId);
                    if (drone == null) return "unknown_item";
                    if (state.Level < drone.MinLevel) return "level_too_low";
                    return Pay(state, result, drone.Price, () =>
                    {
                        OwnedDrone hangar = state.OwnedDrones.FirstOrDefault(o => o.DroneId == drone.Id);
                        if (hangar == null) state.OwnedDrones.Add(hangar = new OwnedDrone { DroneId = drone.Id });
                        hangar.Count++;
                    });
                case ShopActionKind.FitDrone:
                    // Owned counts the fitted ones too (on any ship): one must be spare.
                    long spare = state.OwnedDrones.Where(o => o.DroneId == action.DroneId).Sum(o => o.Count)
                        - state.FittedDrones.Where(f => f.DroneId == action.DroneId).Sum(f => f.Count);
                    if (spare <= 0) return "not_owned";
                    if (state.FittedDrones.Where(f => f.ShipTypeId == state.ActiveShipId).Sum(f => f.Count) >= ActiveType(state).DroneSlots) return "no_free_slot";
                    FittedDrone bay = state.FittedDrones.FirstOrDefault(f => f.ShipTypeId == state.ActiveShipId && f.DroneId == action.DroneId);
                    if (bay == null) state.FittedDrones.Add(bay = new FittedDrone { ShipTypeId = state.ActiveShipId, DroneId = action.DroneId });
                    bay.Count++;
                    return "";
                case ShopActionKind.UnfitDrone:
                    FittedDrone recalled = state.FittedDrones.FirstOrDefault(f => f.ShipTypeId == state.ActiveShipId && f.DroneId == action.DroneId);
                    if (recalled == null) return "not_fitted";
                    if (--recalled.Count <= 0) state.FittedDrones.Remove(recalled);
                    return "";
                case ShopActionKind.BuyDesign:
                    DesignInfo design = Catalogue.Designs.FirstOrDefault(d => d.Id == action.DesignId && !d.RewardOnly);
                    if (design == null) return "unknown_item";
                    if (state.OwnedDesignIds.Contains(design.Id)) return "already_owned";
                    if (state.Level < design.MinLevel) return "level_too_low";
                    return Pay(state, result, design.Price, () => state.OwnedDesignIds.Add(design.Id));
                case ShopActionKind.SelectDesign:
                    DesignInfo picked = Catalogue.Designs.FirstOrDefault(d => d.Id == action.DesignId);
                    if (picked == null || !state.OwnedDesignIds.Contains(picked.Id) || !state.OwnedShipIds.Contains(picked.ShipTypeId)) return "not_owned";
                    SelectedDesign chosen = state.SelectedDesigns.FirstOrDefault(s => s.ShipTypeId == picked.ShipTypeId);
                    if (chosen == null) state.SelectedDesigns.Add(chosen = new SelectedDesign { ShipTypeId = picked.ShipTypeId });
                    chosen.DesignId = picked.Id;
                    return "";
                case ShopActionKind.ExpandModuleSlot:
                    ShipTypeInfo yard = Catalogue.Ships.FirstOrDefault(s => s.Id == action.ShipTypeId);
                    if (yard == null || !state.OwnedShipIds.Contains(yard.Id)) return "not_owned";
                    if (ExtraSlots(state, yard.Id) >= yard.MaxExtraModuleSlots) return "limit_reached";
                    return Charge(state, result, action.Currency, "module_slot", yard.Id, () =>
                    {
                        ShipRefitInfo refit = RefitOf(state, yard.Id);
                        if (action.ModuleKind == ModuleKind.Laser) refit.ExtraLaserSlots++;
                        else if (action.ModuleKind == ModuleKind.Shield) refit.ExtraShieldSlots++;
                        else if (action.ModuleKind == ModuleKind.Engine) refit.ExtraEngineSlots++;
                        else refit.ExtraRepairSlots++;
                    });
                case ShopActionKind.BuyMapMarkerPack:
                    return Charge(state, result, action.Currency, "map_marker_pack", "", () => state.MapMarkerLimit += MarkerPackSize);
                default:
                    return Station(pilot, action, result);
            }
        }

        static string Pay(PlayerState state, ShopResult result, long price, Action take)
        {
            if (state.Money < price) return "insufficient_funds";
            state.Money -= price;
            result.Price = price;
            take();
            return "";
        }

        static string Repair(PlayerState state, ShopResult result, long price, Action restore)
        {
            return price <= 0 ? "nothing_to_repair" : Pay(state, result, price, restore);
        }

        long HullPrice(Body ship) => (long)(ship.MaxHull - ship.Hull) * Catalogue.RepairHullPricePerPoint;
        long ShieldPrice(Body ship) => (long)(ship.MaxShield - ship.Shield) * Catalogue.RepairShieldPricePerPoint;
        long EnergyPrice(PlayerState state) => (long)Math.Ceiling(state.MaxEnergy - state.Energy) * Catalogue.RepairEnergyPricePerPoint;

        static void Own(PlayerState state, string moduleId, int count)
        {
            OwnedModule owned = state.OwnedModules.FirstOrDefault(o => o.ModuleId == moduleId);
            if (owned == null) state.OwnedModules.Add(owned = new OwnedModule { ModuleId = moduleId });
            owned.Count += count;
        }

        int Fitted(PlayerState state, ModuleKind kind) => state.FittedModules
            .Where(f => f.ShipTypeId == state.ActiveShipId && Catalogue.Modules.Any(m => m.Id == f.ModuleId && m.Kind == kind))
            .Sum(f => f.Count);

        /// <summary>The active ship's slots of a kind, the extra ones bought for it included.</summary>
        int Slots(PlayerState state, ModuleKind kind)
        {
            ShipTypeInfo type = ActiveType(state);
            ShipRefitInfo refit = state.ShipRefits.FirstOrDefault(r => r.ShipTypeId == type.Id) ?? new ShipRefitInfo();
            return kind == ModuleKind.Laser ? type.LaserSlots + refit.ExtraLaserSlots : kind == ModuleKind.Shield ? type.ShieldSlots + refit.ExtraShieldSlots
                : kind == ModuleKind.Engine ? type.EngineSlots + refit.ExtraEngineSlots : type.RepairSlots + refit.ExtraRepairSlots;
        }

        ShipTypeInfo ActiveType(PlayerState state) => Catalogue.Ships.First(s => s.Id == state.ActiveShipId);

        /// <summary>The extra module slots bought for a ship, of all kinds.</summary>
        static int ExtraSlots(PlayerState state, string shipTypeId) => state.ShipRefits.Where(r => r.ShipTypeId == shipTypeId)
            .Sum(r => r.ExtraLaserSlots + r.ExtraShieldSlots + r.ExtraEngineSlots + r.ExtraRepairSlots);

        /// <summary>The refits of a ship (name, extra slots), made when first needed.</summary>
        static ShipRefitInfo RefitOf(PlayerState state, string shipTypeId)
        {
            ShipRefitInfo refit = state.ShipRefits.FirstOrDefault(r => r.ShipTypeId == shipTypeId);
            if (refit == null) state.ShipRefits.Add(refit = new ShipRefitInfo { ShipTypeId = shipTypeId });
            return refit;
        }
    }
}
