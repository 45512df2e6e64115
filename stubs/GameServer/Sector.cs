// Stand-in for the game's server: a sector, its landmarks, spawns and the bodies in it.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed class Sector
    {
        public string Id = "";
        public double Width, Height;
        public readonly List<Landmark> Landmarks = new List<Landmark>();
        public readonly List<SpawnPoint> PlayerSpawns = new List<SpawnPoint>();
        public readonly List<NpcSpawn> NpcSpawns = new List<NpcSpawn>();
        /// <summary>No fights between pilots here; the width of the danger band along the edges (0: none) and the hull it
        /// takes a second; the territories.</summary>
        public bool SafeSector;
        public double DangerZoneWidth, DangerZoneDamage;
        public readonly List<TerritoryInfo> Territories = new List<TerritoryInfo>();
        public readonly Dictionary<ulong, Body> Bodies = new Dictionary<ulong, Body>();
        /// <summary>This tick's combat events, sent with the next snapshot.</summary>
        public readonly List<CombatEvent> Events = new List<CombatEvent>();
        /// <summary>NPCs to bring back: when, and from which spawn.</summary>
        public readonly List<(double at, NpcSpawn spawn)> Respawns = new List<(double, NpcSpawn)>();
        /// <summary>The last lines of the sector's chat, sent to a pilot joining here.</summary>
        public readonly List<ChatMessage> Chat = new List<ChatMessage>();
    }

    /// <summary>Where NPCs of one type live, how many, and what they drop.</summary>
    public sealed class NpcSpawn
    {
        public double X, Y;
        public string Npc = "";
        public int Count;
        public string Drop = "";
    }
}
