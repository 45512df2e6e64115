// Stand-in for the game's server: a sector's zones (the stations' protection, the danger band along its edges) and its
// territories, each held by the clan whose beacons in it give the most influence, with the sell bonus at its stations.
using System.Text.Json;
using Google.Protobuf;
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        /// <summary>The share a held territory's stations add to the sales of its clan's members (world.json).</summary>
        double territorySellBonus;
        /// <summary>Who holds each territory and since when, by territory id; a free one has no entry.</summary>
        readonly Dictionary<string, TerritoryControl> territoryHolders = new Dictionary<string, TerritoryControl>();

        /// <summary>A sector's zones and territories from its entry in world.json.</summary>
        static void ReadZones(Sector sector, JsonElement entry)
        {
            sector.SafeSector = entry.TryGetProperty("safe_sector", out JsonElement safe) && safe.GetBoolean();
            if (entry.TryGetProperty("danger_zone_width", out JsonElement band)) sector.DangerZoneWidth = band.GetDouble();
            if (entry.TryGetProperty("danger_zone_damage", out JsonElement damage)) sector.DangerZoneDamage = damage.GetDouble();
            if (!entry.TryGetProperty("territories", out JsonElement territories)) return;
            foreach (JsonElement t in territories.EnumerateArray()) sector.Territories.Add(JsonParser.Default.Parse<TerritoryInfo>(t.GetRawText()));
        }

        /// <summary>Each tick: where the ship is (a station's protection radius, the danger band, which wears its hull down
        /// until it is destroyed) and whether it is docked at a station of a territory its clan holds.</summary>
        void Zones(Pilot pilot, Landmark dockedAt, double dt)
        {
            PlayerState state = pilot.State;
            Sector sector = pilot.Sector;
            Body ship = pilot.Ship;
            double depth = Math.Min(Math.Min(ship.X, sector.Width - ship.X), Math.Min(ship.Y, sector.Height - ship.Y));
            bool safe = sector.Landmarks.Any(l => l.ProtectionRadius > 0 && Distance(ship, l.X, l.Y) <= l.ProtectionRadius);
            bool danger = depth < sector.DangerZoneWidth;
            string tag = ClanOf(pilot)?.Tag;
            bool bonus = dockedAt != null && tag != null && sector.Territories.Any(t => t.StationIds.Contains(dockedAt.Id)
                && territoryHolders.TryGetValue(t.Id, out TerritoryControl control) && control.ClanTag == tag);
            if (safe != state.InProtectionZone || danger != state.InDangerZone || bonus != state.SellBonusActive) pilot.Dirty = true;
            state.InProtectionZone = safe;
            state.InDangerZone = danger;
            state.SellBonusActive = bonus;
            if (!danger) return;
            ship.Hull = Math.Max(0, ship.Hull - (int)Math.Round(sector.DangerZoneDamage * dt));
            if (ship.Hull == 0) ShipDestroyed(pilot, 0, "danger_zone");
        }

        /// <summary>Each tick: who holds the sector's territories; the sector's pilots are told when that changed.</summary>
        void Territories(Sector sector)
        {
            bool changed = false;
            foreach (TerritoryInfo territory in sector.Territories)
            {
                string tag = HolderOf(sector, territory);
                if (tag == territoryHolders.GetValueOrDefault(territory.Id)?.ClanTag) continue;
                changed = true;
                if (tag == null) territoryHolders.Remove(territory.Id);
                else territoryHolders[territory.Id] = new TerritoryControl
                {
                    TerritoryId = territory.Id, ClanTag = tag, SinceUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
            }
            if (changed)
                foreach (Pilot pilot in PilotsIn(sector)) SendTerritories(pilot);
        }

        /// <summary>The tag of the clan whose members' structures in the territory add up to the most influence; null when
        /// no clan has any there.</summary>
        string HolderOf(Sector sector, TerritoryInfo territory)
        {
            return sector.Bodies.Values
                .Where(b => b.Kind == EntityKind.Structure && Distance(b, territory.X, territory.Y) <= territory.Radius)
                .Select(b => (clan: PilotOf(structureLabels[b.Id].OwnerName) is Pilot owner ? ClanOf(owner) : null, influence: Catalogue.Structures.First(s => s.Id == b.ItemId).Influence))
                .Where(e => e.clan != null && e.influence > 0)
                .GroupBy(e => e.clan.Tag, e => e.influence)
                .OrderByDescending(g => g.Sum())
                .FirstOrDefault()?.Key;
        }

        /// <summary>How many territories the clan of this tag holds now.</summary>
        int TerritoriesHeld(string tag) => territoryHolders.Values.Count(c => c.ClanTag == tag);

        /// <summary>Who holds the territories of the pilot's sector (after its Welcome, and on each change).</summary>
        void SendTerritories(Pilot pilot)
        {
            var state = new TerritoryControlState { SectorId = pilot.Sector.Id };
            foreach (TerritoryInfo territory in pilot.Sector.Territories)
                if (territoryHolders.TryGetValue(territory.Id, out TerritoryControl control)) state.Controls.Add(control);
            pilot.Link?.Send(new ServerMessage { TerritoryControlState = state });
        }
    }
}
