using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>What the player asks of the server (the intents), the catalogue look-ups and the prices derived
    /// from the catalogue and the player's state.</summary>
    public partial class GameSession
    {
        /// <summary>The current target; 0 = none.</summary>
        public ulong TargetId { get; private set; }
        /// <summary>The fire hold of weapon group 1; setting it tells the server.</summary>
        public bool Firing
        {
            get { return firing; }
            set { firing = value; Send(new ClientMessage { FireIntent = new FireIntent { Firing = value } }); }
        }

        /// <summary>The fire hold of weapon group 2; setting it tells the server.</summary>
        public bool Firing2
        {
            get { return firing2; }
            set { firing2 = value; Send(new ClientMessage { FireIntent = new FireIntent { Firing = value, WeaponGroup2 = true } }); }
        }

        bool firing, firing2;

        public void MoveTo(double x, double y)
        {
            Send(new ClientMessage { MoveIntent = new MoveIntent { TargetX = x, TargetY = y } });
        }

        /// <summary>Target an entity and hold fire on it (this also resumes a released fire hold).</summary>
        public void Attack(ulong entityId)
        {
            SetTarget(entityId);
            Firing = true;
        }

        /// <summary>Drop the target and stop firing.</summary>
        public void ClearTarget()
        {
            ReleaseAllFiring();
            SetTarget(0);
        }

        /// <summary>Target the next enemy, nearest first, after the current one.</summary>
        public void CycleTarget()
        {
            if (!HasSelf) return;
            EntityState self = Self;
            var enemies = new List<EntityState>();
            foreach (EntityState e in frame)
                if (IsHostile(e) && e.Hull > 0) enemies.Add(e);
            if (enemies.Count == 0) return;
            enemies.Sort((a, b) => Distance(a, self).CompareTo(Distance(b, self)));
            int current = enemies.FindIndex(e => e.Id == TargetId);
            SetTarget(enemies[(current + 1) % enemies.Count].Id);
        }

        /// <summary>Stop both fire holds.</summary>
        public void ReleaseAllFiring()
        {
            if (Firing) Firing = false;
            if (Firing2) Firing2 = false;
        }

        void SetTarget(ulong entityId)
        {
            TargetId = entityId;
            Send(new ClientMessage { SetTarget = new SetTarget { TargetEntityId = entityId } });
        }

        /// <summary>Fly to a drop and pick it up once in reach.</summary>
        public void Collect(ulong entityId, double x, double y)
        {
            MoveTo(x, y);
            Send(new ClientMessage { CollectIntent = new CollectIntent { EntityId = entityId } });
        }

        /// <summary>Hold or release the afterburner.</summary>
        public void SetBoost(bool on)
        {
            Send(new ClientMessage { BoostIntent = new BoostIntent { Boosting = on } });
        }

        /// <summary>The energy orb's mode: on burns the afterburner.</summary>
        public void SetEMode(bool on)
        {
            SetBoost(on);
        }

        public void SelectAmmoSlot(int index, bool group2)
        {
            Send(new ClientMessage { SelectAmmoSlot = new SelectAmmoSlot { Index = index, Inventory2 = group2 } });
        }

        public void EnterPortal(string portalId)
        {
            Send(new ClientMessage { EnterPortal = new EnterPortal { PortalId = portalId ?? "" } });
        }

        public void Shop(ShopAction action)
        {
            Send(new ClientMessage { ShopAction = action });
        }

        public void SendChat(ChatChannel channel, string body, string recipient)
        {
            Send(new ClientMessage
            {
                SendChatMessage = new SendChatMessage { Channel = channel, Body = body ?? "", RecipientName = recipient ?? "" }
            });
        }

        public void AcceptQuest(string questId)
        {
            Send(new ClientMessage { AcceptQuest = new AcceptQuest { QuestId = questId ?? "" } });
        }

        public void AbandonQuest(string questId)
        {
            Send(new ClientMessage { AbandonQuest = new AbandonQuest { QuestId = questId ?? "" } });
        }

        /// <summary>Track a quest; "" tracks none.</summary>
        public void TrackQuest(string questId)
        {
            Send(new ClientMessage { TrackQuest = new TrackQuest { QuestId = questId ?? "" } });
        }

        // ---------------- catalogue look-ups ----------------

        public FactionInfo Faction(string id) => Catalogue == null ? null : Find(Catalogue.Factions, f => f.Id == id);
        public AmmoInfo Ammo(string id) => Catalogue == null ? null : Find(Catalogue.Ammo, a => a.Id == id);
        public ResourceInfo Resource(string id) => Catalogue == null ? null : Find(Catalogue.Resources, r => r.Id == id);
        public QuestInfo Quest(string id) => Catalogue == null ? null : Find(Catalogue.Quests, q => q.Id == id);

        /// <summary>A ship type by its index in the catalogue (as snapshots name it); null if out of range.</summary>
        public ShipTypeInfo ShipTypeByIndex(uint index) => Catalogue != null && index < Catalogue.Ships.Count ? Catalogue.Ships[(int)index] : null;
        public NPCInfo NpcTypeByIndex(uint index) => Catalogue != null && index < Catalogue.Npcs.Count ? Catalogue.Npcs[(int)index] : null;
        public DesignInfo DesignByIndex(uint index) => Catalogue != null && index < Catalogue.Designs.Count ? Catalogue.Designs[(int)index] : null;

        /// <summary>The equipped ability that is held (the afterburner), or null.</summary>
        public AbilityInfo HoldAbility
        {
            get
            {
                if (Player == null || Catalogue == null || Player.EquippedAbilityId.Length == 0) return null;
                AbilityInfo ability = Find(Catalogue.Abilities, a => a.Id == Player.EquippedAbilityId);
                return ability != null && ability.Held ? ability : null;
            }
        }

        /// <summary>The display name of any catalogue item by its id; the id itself when unknown.</summary>
        public string NameOf(string itemId)
        {
            if (string.IsNullOrEmpty(itemId) || Catalogue == null) return itemId ?? "";
            string key = Find(Catalogue.Resources, r => r.Id == itemId)?.NameKey
                ?? Find(Catalogue.Ammo, a => a.Id == itemId)?.NameKey
                ?? Find(Catalogue.Modules, m => m.Id == itemId)?.NameKey
                ?? Find(Catalogue.Ships, s => s.Id == itemId)?.NameKey
                ?? Find(Catalogue.Drones, d => d.Id == itemId)?.NameKey
                ?? Find(Catalogue.Designs, d => d.Id == itemId)?.NameKey
                ?? Find(Catalogue.Quests, q => q.Id == itemId)?.NameKey
                ?? Find(Catalogue.Abilities, a => a.Id == itemId)?.NameKey
                ?? Find(Catalogue.Recipes, r => r.Id == itemId)?.NameKey
                ?? Find(Catalogue.Structures, s => s.Id == itemId)?.NameKey
                ?? Find(Catalogue.Npcs, n => n.Id == itemId)?.NameKey;
            return key != null ? I18n.T(key) : itemId;
        }

        /// <summary>Ammunition of this kind held.</summary>
        public long AmmoCount(string ammoId)
        {
            long count = 0;
            if (Player != null)
                foreach (AmmoHolding holding in Player.Ammo)
                    if (holding.ItemId == ammoId) count += holding.Count;
            return count;
        }

        public static long CargoUnits(PlayerState player)
        {
            long units = 0;
            if (player != null)
                foreach (CargoHolding holding in player.Cargo) units += holding.Count;
            return units;
        }

        /// <summary>Drops a ship picks up: resources, money and loot boxes.</summary>
        public static bool IsCollectable(EntityKind kind)
        {
            return kind == EntityKind.Resource || kind == EntityKind.Money || kind == EntityKind.Lootbox;
        }

        // ---------------- prices ----------------

        /// <summary>What the cargo fetches if sold here (the server's estimate).</summary>
        public long SellEstimate() => Player != null ? Player.SellEstimate : 0;

        /// <summary>The price of a hull, shield or energy repair here; 0 when there is nothing to repair.</summary>
        public long RepairPrice(ShopActionKind kind)
        {
            if (Catalogue == null || Player == null) return 0;
            EntityState self = Self;
            switch (kind)
            {
                case ShopActionKind.RepairHull:
                    return HasSelf ? Math.Max(0, self.MaxHull - self.Hull) * Catalogue.RepairHullPricePerPoint : 0;
                case ShopActionKind.RepairShield:
                    return HasSelf ? Math.Max(0, self.MaxShield - self.Shield) * Catalogue.RepairShieldPricePerPoint : 0;
                case ShopActionKind.RepairEnergy:
                    return (long)Math.Ceiling(Math.Max(0, Player.MaxEnergy - Player.Energy)) * Catalogue.RepairEnergyPricePerPoint;
                default:
                    return 0;
            }
        }

        /// <summary>The price of repairing everything at once, with the overhaul discount; 0 when nothing to repair.</summary>
        public long OverhaulPrice()
        {
            long full = RepairPrice(ShopActionKind.RepairHull) + RepairPrice(ShopActionKind.RepairShield)
                + RepairPrice(ShopActionKind.RepairEnergy);
            return Catalogue == null ? 0 : (long)Math.Round(full * (1 - Catalogue.OverhaulDiscountFraction));
        }

        internal static T Find<T>(IEnumerable<T> items, Predicate<T> match) where T : class
        {
            foreach (T item in items)
                if (match(item)) return item;
            return null;
        }

        static double Distance(in EntityState a, in EntityState b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
