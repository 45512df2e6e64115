using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>One entity of the sector as the client shows it: the server's snapshot values, interpolated
    /// between two snapshots. A value type; <c>default</c> is "none".</summary>
    public struct EntityState
    {
        public ulong Id;
        public EntityKind Kind;
        public double X, Y, Vx, Vy, Rotation;
        public int Hull, MaxHull, Shield, MaxShield;
        /// <summary>Units of a drop; for structures the radius.</summary>
        public long Amount;
        public bool Invulnerable;
        /// <summary>Indices into the catalogue's ships, designs and NPC types.</summary>
        public uint ShipType, DesignIndex, NpcType;
        /// <summary>0 = common, 1 = elite, 2 = boss.</summary>
        public uint NpcRank;
        /// <summary>The entity that owns this one (a drone's ship), 0 = none.</summary>
        public ulong OwnerEntity;
    }
}
