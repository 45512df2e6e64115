// Stand-in for the game's server: player structures (placing, loading ammunition, removing, a rig's harvest, upkeep)
// and their labels.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        /// <summary>Each structure's label (owner, name, magazine), by the structure's entity id.</summary>
        readonly Dictionary<ulong, StructureLabel> structureLabels = new Dictionary<ulong, StructureLabel>();
        /// <summary>Each rig's harvest short of a whole unit, by the structure's entity id.</summary>
        readonly Dictionary<ulong, double> harvestCarry = new Dictionary<ulong, double>();
        const long DayMs = 24 * 3600 * 1000;

        /// <summary>The structure intents: placing (a ShopAction), loading ammunition, removing. False for any other message.</summary>
        bool Structures(Pilot pilot, ClientMessage message)
        {
            switch (message.PayloadCase)
            {
                case ClientMessage.PayloadOneofCase.ShopAction when message.ShopAction.Kind == ShopActionKind.PlaceStructure:
                    var placed = new ShopResult { Kind = ShopActionKind.PlaceStructure, Currency = Currency.Money };
                    placed.Reason = Place(pilot, message.ShopAction, placed);
                    Answer(pilot, new ServerMessage { ShopResult = placed });
                    return true;
                case ClientMessage.PayloadOneofCase.LoadStructureAmmo:
                    var loaded = new ShopResult { Kind = ShopActionKind.LoadStructureAmmo };
                    loaded.Reason = Load(pilot, message.LoadStructureAmmo, loaded);
                    Answer(pilot, new ServerMessage { ShopResult = loaded });
                    return true;
                case ClientMessage.PayloadOneofCase.ShopAction when message.ShopAction.Kind == ShopActionKind.CollectStructureStore:
                    var collected = new ShopResult { Kind = ShopActionKind.CollectStructureStore };
                    collected.Reason = Unload(pilot, message.ShopAction.StructureEntityId, collected);
                    Answer(pilot, new ServerMessage { ShopResult = collected });
                    return true;
                case ClientMessage.PayloadOneofCase.ShopAction when message.ShopAction.Kind == ShopActionKind.PayStructureUpkeep:
                    var paid = new ShopResult { Kind = ShopActionKind.PayStructureUpkeep, Currency = Currency.Money };
                    paid.Reason = PayUpkeep(pilot, message.ShopAction.StructureEntityId, paid);
                    Answer(pilot, new ServerMessage { ShopResult = paid });
                    return true;
                case ClientMessage.PayloadOneofCase.RemoveStructure:
                    ulong id = message.RemoveStructure.EntityId;
                    bool own = structureLabels.TryGetValue(id, out StructureLabel label) && label.OwnerName == pilot.Name;
                    if (own)
                    {
                        structureLabels.Remove(id);
                        pilot.Sector.Bodies.Remove(id);
                        SendStructures(pilot.Sector);
                    }
                    pilot.Link.Send(new ServerMessage { RemoveStructureResult = new RemoveStructureResult { Reason = own ? "" : "not_owner" } });
                    return true;
                default:
                    return false;
            }
        }

        string Place(Pilot pilot, ShopAction action, ShopResult result)
        {
            StructureInfo info = Catalogue.Structures.FirstOrDefault(s => s.Id == action.StructureId);
            if (pilot.Dead) return "dead";
            if (info == null) return "unknown_structure";
            if (pilot.State.Level < info.MinLevel) return "level_too_low";
            if (string.IsNullOrWhiteSpace(action.NewName)) return "invalid_name";
            if (Distance(pilot.Ship, action.X, action.Y) > info.PlaceRadius) return "too_far";
            if (info.MaxPerCharacter > 0 && structureLabels.Values.Count(l => l.OwnerName == pilot.Name && l.StructureId == info.Id) >= info.MaxPerCharacter)
                return "structure_limit";
            if (pilot.Sector.Landmarks.Any(l => Distance(l.X, l.Y, action.X, action.Y) < info.MinDistanceToLandmarks + l.Radius))
                return "too_close_to_landmark";
            Landmark deposit = pilot.Sector.Landmarks.FirstOrDefault(l => l.Kind == LandmarkKind.Deposit
                && Distance(l.X, l.Y, action.X, action.Y) <= l.Radius + info.DepositRange);
            if (info.HarvestUnitsPerMinute > 0 && deposit == null) return "no_deposit";
            return Pay(pilot.State, result, info.Price, () =>
            {
                var body = new Body
                {
                    Id = nextId++, Kind = EntityKind.Structure, X = action.X, Y = action.Y, Hull = info.Hull, MaxHull = info.Hull,
                    Amount = (long)info.Radius, ItemId = info.Id,
                };
                pilot.Sector.Bodies[body.Id] = body;
                structureLabels[body.Id] = new StructureLabel
                {
                    EntityId = body.Id, Name = action.NewName.Trim(), OwnerName = pilot.Name, StructureId = info.Id, State = "active",
                    AmmoId = info.AmmoId, AmmoCapacity = info.AmmoCapacity, StoreCapacity = info.StoreCapacity,
                    StoreResourceId = deposit?.ResourceId ?? "",
                    UpkeepPaidUntilUnixMs = info.UpkeepPerDay > 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0,
                };
                pilot.Dirty = true;
                SendStructures(pilot.Sector);
            });
        }

        string Load(Pilot pilot, LoadStructureAmmo load, ShopResult result)
        {
            if (!structureLabels.TryGetValue(load.EntityId, out StructureLabel label) || label.OwnerName != pilot.Name) return "not_owner";
            AmmoHolding held = pilot.State.Ammo.FirstOrDefault(h => h.ItemId == label.AmmoId);
            long count = Math.Min(Math.Min(load.Count, held?.Count ?? 0), label.AmmoCapacity - label.AmmoCount);
            if (count <= 0) return "nothing_to_load";
            held.Count -= count;
            label.AmmoCount += count;
            result.Units = count;
            pilot.Dirty = true;
            SendStructures(pilot.Sector);
            return "";
        }

        /// <summary>The owner's structure store into the hold, as much as it takes, from within the collect radius.</summary>
        string Unload(Pilot pilot, ulong id, ShopResult result)
        {
            if (!structureLabels.TryGetValue(id, out StructureLabel label) || label.OwnerName != pilot.Name) return "not_owner";
            if (!pilot.Sector.Bodies.TryGetValue(id, out Body body) || Distance(pilot.Ship, body.X, body.Y) > pilot.State.CollectRadius) return "too_far";
            long units = Math.Min(label.StoreUnits, pilot.State.CargoCapacity - Cargo(pilot.State));
            if (units <= 0) return label.StoreUnits <= 0 ? "nothing_to_collect" : "cargo_full";
            AddCargo(pilot.State, label.StoreResourceId, units);
            label.StoreUnits -= units;
            result.Units = units;
            pilot.Dirty = true;
            SendStructures(pilot.Sector);
            return "";
        }

        /// <summary>Each tick: a rig's store fills from its deposit at its rate up to its capacity, and upkeep falls due since
        /// the structure was placed or last paid, each credit as soon as the share of the day it pays for begins; the labels
        /// go out when either changed.</summary>
        void Harvest(Sector sector, double dt)
        {
            bool changed = false;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (Body body in sector.Bodies.Values.Where(b => b.Kind == EntityKind.Structure))
            {
                StructureLabel label = structureLabels[body.Id];
                StructureInfo info = Catalogue.Structures.First(s => s.Id == label.StructureId);
                if (info.HarvestUnitsPerMinute > 0 && label.StoreUnits < label.StoreCapacity)
                {
                    double carry = harvestCarry.GetValueOrDefault(body.Id) + info.HarvestUnitsPerMinute * dt / 60;
                    long units = (long)carry;
                    harvestCarry[body.Id] = carry - units;
                    label.StoreUnits = Math.Min(label.StoreCapacity, label.StoreUnits + units);
                    changed |= units > 0;
                }
                long due = (long)Math.Ceiling((double)Math.Max(0, nowMs - label.UpkeepPaidUntilUnixMs) * info.UpkeepPerDay / DayMs);
                changed |= due != label.UpkeepDueMoney;
                label.UpkeepDueMoney = due;
            }
            if (changed) SendStructures(sector);
        }

        /// <summary>The upkeep due, from the owner's money: its structure is then paid for as long as that money covers.</summary>
        string PayUpkeep(Pilot pilot, ulong id, ShopResult result)
        {
            if (!structureLabels.TryGetValue(id, out StructureLabel label) || label.OwnerName != pilot.Name) return "not_owner";
            if (label.UpkeepDueMoney <= 0) return "nothing_due";
            StructureInfo info = Catalogue.Structures.First(s => s.Id == label.StructureId);
            return Pay(pilot.State, result, label.UpkeepDueMoney, () =>
            {
                label.UpkeepPaidUntilUnixMs += label.UpkeepDueMoney * DayMs / info.UpkeepPerDay;
                label.UpkeepDueMoney = 0;
                pilot.Dirty = true;
                SendStructures(pilot.Sector);
            });
        }

        /// <summary>The labels and map markers of a sector's structures, to every pilot in it.</summary>
        void SendStructures(Sector sector)
        {
            foreach (Pilot pilot in PilotsIn(sector)) SendStructures(pilot);
        }

        void SendStructures(Pilot pilot)
        {
            var labels = new StructureLabels();
            var markers = new StructureMarkers();
            foreach (Body body in pilot.Sector.Bodies.Values.Where(b => b.Kind == EntityKind.Structure))
            {
                labels.Labels.Add(structureLabels[body.Id]);
                markers.Markers.Add(new StructureMarker { EntityId = body.Id, X = body.X, Y = body.Y, Name = structureLabels[body.Id].Name, StructureId = body.ItemId });
            }
            pilot.Link?.Send(new ServerMessage { StructureLabels = labels });
            pilot.Link?.Send(new ServerMessage { StructureMarkers = markers });
        }
    }
}
