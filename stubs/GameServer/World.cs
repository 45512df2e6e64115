// Stand-in for the game's server: the world (sectors, ships, NPCs, drops), simulated on one tick loop.
using System.Diagnostics;
using System.Text.Json;
using Google.Protobuf;
using Priviria.V1;

namespace Selbevan.GameServer
{
    /// <summary>
    /// The plainest world the client's jobs need: ships fly to their targets, a targeted NPC in range takes
    /// hits while the pilot fires and drops a resource when destroyed, NPCs shoot back, drops are collected,
    /// a station docks, a portal leads to the other sector, a logout counts down and closes with 4015.
    /// Everything runs under one lock; <see cref="Tick"/> runs at <see cref="TickRateHz"/> and sends the snapshots.
    /// </summary>
    public sealed partial class World
    {
        public const int TickRateHz = 20;
        public const int LogoutCloseCode = 4015;
        public const int DemoOverCloseCode = 4020;
        const double LogoutSeconds = 5, RespawnSeconds = 5, NpcRespawnSeconds = 8, DemoSeconds = 600;
        const double NpcRange = 350, NpcFireSeconds = 1.5, CollectRadius = 80;

        public readonly object Gate = new object();
        public readonly Catalogue Catalogue;
        readonly List<Sector> sectors = new List<Sector>();
        readonly Dictionary<long, Pilot> pilots = new Dictionary<long, Pilot>();
        readonly Stopwatch clock = Stopwatch.StartNew();
        ulong nextId = 1, tick;
        long nextMessageId = 1;
        double now;

        World(Catalogue catalogue)
        {
            Catalogue = catalogue;
        }

        /// <summary>The world of world.json beside the assembly.</summary>
        public static World Load()
        {
            string json = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(World).Assembly.Location) ?? "", "world.json"));
            using JsonDocument doc = JsonDocument.Parse(json);
            var world = new World(JsonParser.Default.Parse<Catalogue>(doc.RootElement.GetProperty("catalogue").GetRawText()));
            foreach (JsonElement s in doc.RootElement.GetProperty("sectors").EnumerateArray())
            {
                var sector = new Sector
                {
                    Id = s.GetProperty("id").GetString(), Width = s.GetProperty("width").GetDouble(), Height = s.GetProperty("height").GetDouble()
                };
                ReadZones(sector, s);
                foreach (JsonElement l in s.GetProperty("landmarks").EnumerateArray())
                    sector.Landmarks.Add(JsonParser.Default.Parse<Landmark>(l.GetRawText()));
                foreach (JsonElement p in s.GetProperty("player_spawns").EnumerateArray())
                    sector.PlayerSpawns.Add(new SpawnPoint { X = p.GetProperty("x").GetDouble(), Y = p.GetProperty("y").GetDouble() });
                foreach (JsonElement n in s.GetProperty("npc_spawns").EnumerateArray())
                {
                    var spawn = new NpcSpawn
                    {
                        X = n.GetProperty("x").GetDouble(), Y = n.GetProperty("y").GetDouble(), Npc = n.GetProperty("npc").GetString(),
                        Count = n.GetProperty("count").GetInt32(), Drop = n.GetProperty("drop").GetString()
                    };
                    sector.NpcSpawns.Add(spawn);
                    for (int i = 0; i < spawn.Count; i++) world.SpawnNpc(sector, spawn);
                }
                world.sectors.Add(sector);
            }
            world.LoadEvent(doc.RootElement);
            world.territorySellBonus = doc.RootElement.GetProperty("territory_sell_bonus").GetDouble();
            world.SeatBots();
            return world;
        }

        /// <summary>Run the tick loop until the server stops.</summary>
        public void Start(CancellationToken stop)
        {
            Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / TickRateHz));
                try
                {
                    while (await timer.WaitForNextTickAsync(stop))
                    {
                        try
                        {
                            lock (Gate) Tick();
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine("[world] tick failed: " + e);
                        }
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        /// <summary>A client's socket opened: put its ship into the world and send Welcome, Catalogue, PlayerState.</summary>
        public Pilot Join(Account account, Link link)
        {
            lock (Gate)
            {
                if (!pilots.TryGetValue(account.Id, out Pilot pilot))
                {
                    pilot = NewPilot(account);
                    pilots[account.Id] = pilot;
                }
                // A second socket of the same account takes over; the first one ends.
                pilot.Link?.Close(GameHub.UnauthorizedCloseCode);
                pilot.Link = link;
                pilot.Known.Clear();
                pilot.LogoutAt = 0;
                pilot.State.LogoutRemainingMs = 0;
                if (account.IsDemo && pilot.DemoEndsAt == 0) pilot.DemoEndsAt = now + DemoSeconds;
                Enter(pilot, pilot.Sector ?? sectors[0], null);
                link.Send(new ServerMessage { Catalogue = Catalogue });
                Login(pilot);
                SendChatHistory(pilot);
                SendState(pilot);
                return pilot;
            }
        }

        /// <summary>A client's socket closed: its ship leaves the world (its holdings stay).</summary>
        public void Leave(Pilot pilot, Link link)
        {
            lock (Gate)
            {
                if (pilot.Link != link) return;
                pilot.Link = null;
                pilot.Sector?.Bodies.Remove(pilot.Ship.Id);
                Ground(pilot);
            }
        }

        Pilot NewPilot(Account account)
        {
            ShipTypeInfo ship = Catalogue.Ships[0];
            var state = new PlayerState
            {
                Money = 1000, ActiveShipId = ship.Id, CargoCapacity = ship.CargoCapacity, Level = 1, Rank = 1,
                NextExperience = Catalogue.LevelThresholds.Count > 1 ? Catalogue.LevelThresholds[1] : 0,
                Energy = ship.MaxEnergy, MaxEnergy = ship.MaxEnergy, EnergyRegenPerSecond = ship.EnergyRegenPerSecond,
                CollectRadius = CollectRadius, DamageMultiplier = 1, MapMarkerLimit = Catalogue.MapMarkerMax,
            };
            state.OwnedShipIds.Add(ship.Id);
            foreach (AmmoInfo ammo in Catalogue.Ammo)
            {
                state.AmmoSlots1.Add(ammo.Id);
                if (!ammo.Infinite) state.Ammo.Add(new AmmoHolding { ItemId = ammo.Id, Count = 50 });
            }
            foreach (AbilityInfo ability in Catalogue.Abilities)
                if (ability.Price == 0) state.OwnedAbilityIds.Add(ability.Id);
            var pilot = new Pilot { Account = account, State = state };
            pilot.Ship = new Body { Id = nextId++, Kind = EntityKind.Ship, Pilot = pilot };
            Refit(pilot);
            pilot.Ship.Hull = pilot.Ship.MaxHull;
            pilot.Ship.Shield = pilot.Ship.MaxShield;
            return pilot;
        }

        /// <summary>Put a pilot's ship into a sector (at a spawn, or at a given point) and send the sector's Welcome.</summary>
        void Enter(Pilot pilot, Sector sector, SpawnPoint at)
        {
            pilot.Sector?.Bodies.Remove(pilot.Ship.Id);
            Ground(pilot);
            pilot.Sector = sector;
            pilot.Known.Clear();
            pilot.TargetId = pilot.CollectId = 0;
            pilot.Firing = false;
            Body ship = pilot.Ship;
            at ??= sector.PlayerSpawns[0];
            ship.X = ship.TargetX = at.X;
            ship.Y = ship.TargetY = at.Y;
            ship.Moving = false;
            ship.Vx = ship.Vy = 0;
            if (pilot.Dead)
            {
                pilot.Dead = false;
                ship.Hull = ship.MaxHull;
                ship.Shield = ship.MaxShield;
            }
            sector.Bodies[ship.Id] = ship;
            pilot.Link?.Send(new ServerMessage { Welcome = WelcomeFor(pilot) });
            SendStructures(pilot);
            SendTerritories(pilot);
            SendMarkers(pilot);
            Entered(pilot);
            pilot.Dirty = true;
        }

        Welcome WelcomeFor(Pilot pilot)
        {
            Sector sector = pilot.Sector;
            var welcome = new Welcome
            {
                EntityId = pilot.Ship.Id, RespawnSeconds = RespawnSeconds, SectorWidth = sector.Width, SectorHeight = sector.Height,
                SnapshotRateHz = TickRateHz, RenderDelayIntervals = 2, SectorId = sector.Id,
                IsAdmin = pilot.Account.IsStaff, IsDemo = pilot.Account.IsDemo,
                DemoSecondsLeft = pilot.Account.IsDemo ? (int)Math.Max(0, pilot.DemoEndsAt - now) : 0,
            };
            foreach (NpcSpawn spawn in sector.NpcSpawns) welcome.NpcSpawns.Add(new SpawnPoint { X = spawn.X, Y = spawn.Y });
            welcome.Landmarks.AddRange(sector.Landmarks);
            welcome.Territories.AddRange(sector.Territories);
            welcome.DangerZoneWidth = sector.DangerZoneWidth;
            welcome.SafeSector = sector.SafeSector;
            if (pilot.Account.IsStaff) welcome.AdminCommands.AddRange(AdminCommands);
            Instanced(welcome, sector);
            return welcome;
        }

        /// <summary>The ship's numbers from its type and fitted modules.</summary>
        void Refit(Pilot pilot)
        {
            PlayerState state = pilot.State;
            int index = Catalogue.Ships.ToList().FindIndex(s => s.Id == state.ActiveShipId);
            ShipTypeInfo type = Catalogue.Ships[Math.Max(0, index)];
            double shield = 100 + Bonus(state, "shield"), speed = 1 + Bonus(state, "speed"), energy = type.MaxEnergy + Bonus(state, "max_energy");
            Body ship = pilot.Ship;
            ship.ShipType = (uint)Math.Max(0, index);
            string design = state.SelectedDesigns.FirstOrDefault(d => d.ShipTypeId == type.Id)?.DesignId;
            ship.DesignIndex = (uint)Math.Max(0, Catalogue.Designs.ToList().FindIndex(d => d.Id == design));
            ship.MaxHull = type.Hull;
            ship.MaxShield = (int)shield;
            ship.Hull = Math.Min(ship.Hull, ship.MaxHull);
            ship.Shield = Math.Min(ship.Shield, ship.MaxShield);
            ship.Speed = type.MaxSpeed * speed;
            state.CargoCapacity = type.CargoCapacity;
            state.MaxEnergy = energy;
            state.EnergyRegenPerSecond = type.EnergyRegenPerSecond;
            state.Energy = Math.Min(state.Energy, energy);
        }

        /// <summary>What the modules fitted to the active ship add to one stat.</summary>
        double Bonus(PlayerState state, string stat) => state.FittedModules.Where(f => f.ShipTypeId == state.ActiveShipId)
            .Sum(f => (Catalogue.Modules.FirstOrDefault(m => m.Id == f.ModuleId && m.Stat == stat)?.Bonus ?? 0) * f.Count);

        void SpawnNpc(Sector sector, NpcSpawn spawn)
        {
            int type = Catalogue.Npcs.ToList().FindIndex(n => n.Id == spawn.Npc);
            NPCInfo info = Catalogue.Npcs[Math.Max(0, type)];
            double angle = nextId * 2.4;
            var npc = new Body
            {
                Id = nextId++, Kind = EntityKind.Npc, NpcType = (uint)Math.Max(0, type), Spawn = spawn, Level = info.Level,
                X = spawn.X + Math.Cos(angle) * 120, Y = spawn.Y + Math.Sin(angle) * 120,
                MaxHull = 60 * info.Level, MaxShield = 20 * info.Level,
            };
            npc.Hull = npc.MaxHull;
            npc.Shield = npc.MaxShield;
            sector.Bodies[npc.Id] = npc;
        }

        void Tick()
        {
            double dt = Math.Min(0.2, clock.Elapsed.TotalSeconds - now);
            now = clock.Elapsed.TotalSeconds;
            tick++;
            RunEvent();
            foreach (Sector sector in sectors)
            {
                for (int i = sector.Respawns.Count - 1; i >= 0; i--)
                {
                    if (sector.Respawns[i].at > now) continue;
                    SpawnNpc(sector, sector.Respawns[i].spawn);
                    sector.Respawns.RemoveAt(i);
                }
                foreach (Body body in sector.Bodies.Values) Move(body, dt);
                Harvest(sector, dt);
                Territories(sector);
                foreach (Pilot pilot in PilotsIn(sector)) Step(pilot, dt);
                foreach (Body npc in sector.Bodies.Values.Where(b => b.Kind == EntityKind.Npc).ToList()) NpcFire(sector, npc);
                foreach (Pilot pilot in PilotsIn(sector)) Snapshot(pilot);
                sector.Events.Clear();
            }
        }

        List<Pilot> PilotsIn(Sector sector) => pilots.Values.Where(p => p.Link != null && p.Sector == sector).ToList();

        /// <summary>The pilot of this name (one who has played, or Nova), or null. Read and changed under <see cref="Gate"/>.</summary>
        public Pilot PilotOf(string name) => pilots.Values.Concat(bots).FirstOrDefault(p => Same(p.Name, name));

        void Move(Body body, double dt)
        {
            if (!body.Moving)
            {
                body.Vx = body.Vy = 0;
                return;
            }
            double dx = body.TargetX - body.X, dy = body.TargetY - body.Y, distance = Math.Sqrt(dx * dx + dy * dy);
            double speed = body.Speed * body.Throttle * (body.Pilot != null && body.Pilot.State.BoostActive ? 1.5 : 1);
            double step = speed * dt;
            if (distance <= Math.Max(step, 1))
            {
                body.X = body.TargetX;
                body.Y = body.TargetY;
                body.Moving = false;
                body.Vx = body.Vy = 0;
                return;
            }
            body.Rotation = Math.Atan2(dy, dx);
            body.Vx = dx / distance * speed;
            body.Vy = dy / distance * speed;
            body.X += dx / distance * step;
            body.Y += dy / distance * step;
        }

        /// <summary>One pilot's tick: respawn, fire, collect, drones, dock, energy, logout and demo time.</summary>
        void Step(Pilot pilot, double dt)
        {
            PlayerState state = pilot.State;
            if (pilot.Account.IsDemo && now >= pilot.DemoEndsAt)
            {
                pilot.Link.Close(DemoOverCloseCode);
                return;
            }
            if (pilot.LogoutAt > 0)
            {
                long left = (long)Math.Ceiling(pilot.LogoutAt - now) * 1000;
                if (left <= 0)
                {
                    pilot.LogoutAt = 0;
                    state.LogoutRemainingMs = 0;
                    pilot.Link.Close(LogoutCloseCode);
                    return;
                }
                if (left != state.LogoutRemainingMs) pilot.Dirty = true;
                state.LogoutRemainingMs = left;
            }
            if (pilot.Dead)
            {
                if (now >= pilot.DeadUntil) Enter(pilot, pilot.Sector, null);
                return;
            }
            Body ship = pilot.Ship;
            Fire(pilot);
            Collect(pilot);
            Escort(pilot);

            Landmark station = pilot.Sector.Landmarks.FirstOrDefault(l => l.Kind == LandmarkKind.Station && Distance(ship, l.X, l.Y) <= l.Radius);
            if (state.AtStation != (station != null)) pilot.Dirty = true;
            state.AtStation = station != null;
            state.NearestStationId = station?.Id ?? "";
            Zones(pilot, station, dt);
            if (pilot.Dead) return;

            bool boost = pilot.Boosting && state.Energy > 0 && HeldAbility(state) != null;
            if (boost != state.BoostActive) pilot.Dirty = true;
            state.BoostActive = boost;
            double energy = boost ? state.Energy - HeldAbility(state).DrainPerSecond * dt
                : state.Energy + state.EnergyRegenPerSecond * dt;
            state.Energy = Math.Max(0, Math.Min(state.MaxEnergy, energy));
            bool cooling = state.AbilityCooldownRemaining > 0;
            state.AbilityCooldownRemaining = Math.Max(0, state.AbilityCooldownRemaining - dt);
            state.AbilityEffectRemaining = Math.Max(0, state.AbilityEffectRemaining - dt);
            if (pilot.Dirty || (now - pilot.StateSentAt >= 0.5 && (state.Energy < state.MaxEnergy || cooling))) SendState(pilot);
        }

        AbilityInfo HeldAbility(PlayerState state) =>
            Catalogue.Abilities.FirstOrDefault(a => a.Id == state.EquippedAbilityId && a.Held);

        void Fire(Pilot pilot)
        {
            if (!pilot.Firing || pilot.TargetId == 0 || now < pilot.Ship.FireReadyAt) return;
            if (!pilot.Sector.Bodies.TryGetValue(pilot.TargetId, out Body target) || target.Kind != EntityKind.Npc) return;
            PlayerState state = pilot.State;
            WeaponInfo weapon = Catalogue.Weapons[0];
            if (Distance(pilot.Ship, target.X, target.Y) > weapon.Range) return;
            string ammoId = state.ActiveAmmoSlot < state.AmmoSlots1.Count ? state.AmmoSlots1[state.ActiveAmmoSlot] : "";
            AmmoInfo ammo = Catalogue.Ammo.FirstOrDefault(a => a.Id == ammoId) ?? Catalogue.Ammo.First(a => a.Infinite);
            if (!ammo.Infinite)
            {
                AmmoHolding held = state.Ammo.FirstOrDefault(h => h.ItemId == ammo.Id);
                if (held == null || held.Count <= 0) ammo = Catalogue.Ammo.First(a => a.Infinite);
                else
                {
                    held.Count--;
                    pilot.Dirty = true;
                }
            }
            pilot.Ship.FireReadyAt = now + 1 / weapon.FireRate;
            int damage = (int)Math.Round(weapon.Damage * ammo.DamageMultiplier * (1 + Bonus(state, "damage")));
            Hit(pilot.Sector, pilot.Ship, target, damage, weapon.Id);
            if (target.Hull <= 0) Destroyed(pilot, target, weapon.Id);
        }

        void Hit(Sector sector, Body source, Body target, int damage, string cause)
        {
            sector.Events.Add(new CombatEvent
            {
                Kind = CombatEventKind.Hit, SourceEntityId = source.Id, TargetEntityId = target.Id, Damage = damage,
                SourceX = source.X, SourceY = source.Y, CauseId = cause
            });
            int onShield = Math.Min(target.Shield, damage);
            target.Shield -= onShield;
            target.Hull = Math.Max(0, target.Hull - (damage - onShield));
        }

        /// <summary>An NPC destroyed by a pilot: the event (victim as source), a drop, the reward, a later respawn.</summary>
        void Destroyed(Pilot pilot, Body npc, string cause)
        {
            Sector sector = pilot.Sector;
            sector.Events.Add(new CombatEvent
            {
                Kind = CombatEventKind.Destroyed, SourceEntityId = npc.Id, TargetEntityId = pilot.Ship.Id,
                SourceX = npc.X, SourceY = npc.Y, CauseId = cause
            });
            sector.Bodies.Remove(npc.Id);
            sector.Respawns.Add((now + NpcRespawnSeconds, npc.Spawn));
            var drop = new Body { Id = nextId++, Kind = EntityKind.Resource, X = npc.X, Y = npc.Y, ItemId = npc.Spawn.Drop, Amount = 3 };
            sector.Bodies[drop.Id] = drop;
            pilot.TargetId = 0;
            string npcId = Catalogue.Npcs[(int)npc.NpcType].Id;
            long xp = 20 * npc.Level;
            Reward(pilot, 10 * npc.Level, xp);
            Log(pilot, new LogEntry { Code = "npc_destroyed", ItemId = npcId, Amount = xp });
            Progress(pilot, QuestConditionKind.DestroyNpcs, npcId, 1);
            Achieve(pilot, AchievementConditionKind.DestroyNpcs, npcId, 1);
        }

        void NpcFire(Sector sector, Body npc)
        {
            if (now < npc.FireReadyAt) return;
            Pilot victim = PilotsIn(sector).Where(p => p.InWorld && Distance(p.Ship, npc.X, npc.Y) <= NpcRange)
                .OrderBy(p => Distance(p.Ship, npc.X, npc.Y)).FirstOrDefault();
            if (victim == null) return;
            npc.FireReadyAt = now + NpcFireSeconds;
            Hit(sector, npc, victim.Ship, 4 * npc.Level, "npc_laser");
            if (victim.Ship.Hull > 0) return;
            ShipDestroyed(victim, npc.Id, "npc_laser");
        }

        /// <summary>The own ship destroyed (by an NPC, or by a hazard: no destroyer, 0): the event, cargo lost, respawn
        /// after a while.</summary>
        void ShipDestroyed(Pilot victim, ulong destroyerId, string cause)
        {
            Sector sector = victim.Sector;
            sector.Events.Add(new CombatEvent
            {
                Kind = CombatEventKind.Destroyed, SourceEntityId = victim.Ship.Id, TargetEntityId = destroyerId,
                SourceX = victim.Ship.X, SourceY = victim.Ship.Y, CauseId = cause
            });
            sector.Bodies.Remove(victim.Ship.Id);
            Ground(victim);
            victim.Dead = true;
            victim.DeadUntil = now + RespawnSeconds;
            victim.Firing = false;
            victim.TargetId = victim.CollectId = 0;
            foreach (CargoHolding holding in victim.State.Cargo)
                holding.Count -= (long)Math.Round(holding.Count * Catalogue.CargoLossFraction);
            victim.Dirty = true;
        }

        void Collect(Pilot pilot)
        {
            if (pilot.CollectId == 0) return;
            if (!pilot.Sector.Bodies.TryGetValue(pilot.CollectId, out Body drop))
            {
                pilot.Link.Send(new ServerMessage { CollectResult = new CollectResult { EntityId = pilot.CollectId, Reason = "gone" } });
                pilot.CollectId = 0;
                return;
            }
            if (Distance(pilot.Ship, drop.X, drop.Y) > CollectRadius) return;
            PlayerState state = pilot.State;
            string reason = "";
            if (Cargo(state) + drop.Amount > state.CargoCapacity) reason = "cargo_full";
            else AddCargo(state, drop.ItemId, drop.Amount);
            pilot.Link.Send(new ServerMessage { CollectResult = new CollectResult { EntityId = drop.Id, Reason = reason } });
            pilot.CollectId = 0;
            if (reason.Length > 0) return;
            pilot.Sector.Bodies.Remove(drop.Id);
            Log(pilot, new LogEntry { Code = "collected", ItemId = drop.ItemId, Amount = drop.Amount });
            pilot.Dirty = true;
        }

        static long Cargo(PlayerState state) => state.Cargo.Sum(h => h.Count);

        /// <summary>What the hold would sell for (with the bonus of a station in the clan's own territory).</summary>
        long CargoValue(PlayerState state) =>
            (long)Math.Round(state.Cargo.Sum(h => h.Count * (Catalogue.Resources.FirstOrDefault(r => r.Id == h.ResourceId)?.SellPricePerUnit ?? 0))
                * (state.SellBonusActive ? 1 + territorySellBonus : 1));

        static void AddCargo(PlayerState state, string resourceId, long count)
        {
            CargoHolding holding = state.Cargo.FirstOrDefault(h => h.ResourceId == resourceId);
            if (holding == null) state.Cargo.Add(holding = new CargoHolding { ResourceId = resourceId });
            holding.Count += count;
        }

        static void AddAmmo(PlayerState state, string ammoId, long count)
        {
            AmmoHolding held = state.Ammo.FirstOrDefault(h => h.ItemId == ammoId);
            if (held == null) state.Ammo.Add(held = new AmmoHolding { ItemId = ammoId });
            held.Count += count;
        }

        void Reward(Pilot pilot, long money, long xp)
        {
            PlayerState state = pilot.State;
            state.Money += money;
            state.Experience += xp;
            int level = 1;
            for (int i = 1; i < Catalogue.LevelThresholds.Count; i++)
                if (state.Experience >= Catalogue.LevelThresholds[i]) level = i + 1;
            state.Level = level;
            state.LevelMax = level >= Catalogue.LevelThresholds.Count;
            long from = Catalogue.LevelThresholds[level - 1];
            state.LevelExperience = state.Experience - from;
            state.NextExperience = state.LevelMax ? 0 : Catalogue.LevelThresholds[level] - from;
            pilot.Dirty = true;
        }

        void Log(Pilot pilot, LogEntry entry)
        {
            var batch = new LogBatch();
            batch.Entries.Add(entry);
            pilot.Link?.Send(new ServerMessage { Log = batch });
            Tally(pilot, entry);
        }

        void SendState(Pilot pilot)
        {
            PlayerState state = pilot.State;
            Quote(state);
            Talents(state);
            state.SellEstimate = CargoValue(state);
            pilot.Link?.Send(new ServerMessage { PlayerState = state.Clone() });
            pilot.Dirty = false;
            pilot.StateSentAt = now;
        }

        /// <summary>The sector as this pilot last knew it, brought up to now: every entity in full, who came and
        /// went, this tick's combat events and the identities of ships new to the pilot.</summary>
        void Snapshot(Pilot pilot)
        {
            var delta = new DeltaSnapshot { Tick = tick };
            var known = new HashSet<ulong>();
            foreach (Body body in pilot.Sector.Bodies.Values)
            {
                delta.Updated.Add(body.ToDelta());
                known.Add(body.Id);
                if (body.Pilot != null && !pilot.Known.Contains(body.Id)) delta.Identities.Add(Identity(body.Pilot));
            }
            foreach (ulong id in pilot.Known)
                if (!known.Contains(id)) delta.Left.Add(id);
            delta.Events.AddRange(pilot.Sector.Events);
            pilot.Known = known;
            pilot.Link.Send(new ServerMessage { Delta = delta });
        }

        PlayerIdentity Identity(Pilot pilot)
        {
            return new PlayerIdentity
            {
                EntityId = pilot.Ship.Id, Name = pilot.Name, Level = pilot.State.Level, FactionId = pilot.Account.FactionId ?? "",
                Rank = pilot.State.Rank, IsGm = pilot.Account.IsStaff
            };
        }

        static double Distance(Body body, double x, double y) => Distance(body.X, body.Y, x, y);

        static double Distance(double x1, double y1, double x2, double y2)
        {
            double dx = x1 - x2, dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
