// Stand-in for the game's server: one entity of a sector (ship, NPC or drop).
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed class Body
    {
        public ulong Id;
        public EntityKind Kind;
        public double X, Y, Vx, Vy, Rotation;
        public int Hull, MaxHull, Shield, MaxShield;
        public long Amount;
        public uint ShipType, NpcType;
        /// <summary>Where it flies to, and how fast.</summary>
        public double TargetX, TargetY, Speed;
        /// <summary>The share of <see cref="Speed"/> it flies at: 1 to a target, the thrust along a heading.</summary>
        public double Throttle = 1;
        public bool Moving;
        /// <summary>The player flying this ship; null for NPCs and drops.</summary>
        public Pilot Pilot;
        /// <summary>A drop's resource id, or a structure's type.</summary>
        public string ItemId = "";
        public NpcSpawn Spawn;
        public int Level;
        public double FireReadyAt;
        /// <summary>A drone's owner: the ship it flies with.</summary>
        public ulong Owner;
        /// <summary>A ship's selected design, as its index in the catalogue's designs.</summary>
        public uint DesignIndex;

        public EntityDelta ToDelta()
        {
            return new EntityDelta
            {
                EntityId = Id, Kind = Kind, X = X, Y = Y, Vx = Vx, Vy = Vy, Rotation = Rotation,
                Hull = Hull, MaxHull = MaxHull, Shield = Shield, MaxShield = MaxShield, Amount = Amount,
                ShipType = ShipType, NpcType = NpcType, OwnerEntityId = Owner, DesignIndex = DesignIndex,
            };
        }
    }
}
