/*
 * Keeps the client's picture of the world as the server reports it and turns it into the frame to
 * draw. Apply takes each server message with its receive time, updates the matching state, raises
 * the matching event, and then raises MessageReceived for every message. Snapshots replace the
 * latest entity states and deltas patch them. Each one stores a copy in samples, and BuildFrame
 * places every entity between the two samples around a render time that lags Now. The alive flag
 * is cleared by a Destroyed event for the own ship and set again by the first frame that holds it.
 */
using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The world as the server last told it: what each server message changes, and the entities
    /// interpolated between snapshots for the frame being drawn.</summary>
    public partial class GameSession
    {
        /// <summary>One line of chat, as the chat panel shows it.</summary>
        public class ChatLine
        {
            public ChatChannel Channel;
            public string Body = "";
            public string Sender = "";
            public string SenderFaction = "";
            public long MessageId;
            public bool Own;
        }

        /// <summary>
        /// AddLine drops the oldest line once the chat holds more than this many.
        /// </summary>
        const int ChatKept = 500;
        /// <summary>
        /// With the default interval of 0.05 s, eight samples cover 0.4 s. That is well beyond the
        /// default render delay of 0.1 s, so BuildFrame can find a sample older than the render
        /// time.
        /// </summary>
        const int SamplesKept = 8;

        public Welcome Welcome { get; private set; }
        public Catalogue Catalogue { get; private set; }
        /// <summary>The last PlayerState; a new object with each sample.</summary>
        public PlayerState Player { get; private set; }
        public ClanState Clan { get; private set; }
        public GroupState Group { get; private set; }
        public FriendState Friends { get; private set; }
        public DailyStatus Daily { get; private set; }
        public StationMarketState Market { get; private set; }
        public WorldEventState WorldEvent { get; private set; }
        /// <summary>
        /// Only AddLine appends to this list, so the cap of ChatKept holds for every line that
        /// arrives through this class.
        /// </summary>
        public readonly List<ChatLine> Chat = new List<ChatLine>();

        /// <summary>The entities of this frame, interpolated between the two snapshots around the render time.</summary>
        public IReadOnlyList<EntityState> Frame => frame;
        public IReadOnlyList<Landmark> Landmarks => Welcome != null ? (IReadOnlyList<Landmark>)Welcome.Landmarks : Array.Empty<Landmark>();
        /// <summary>Who each ship belongs to, by entity id.</summary>
        public IReadOnlyDictionary<ulong, PlayerIdentity> Identities => identities;

        /// <summary>
        /// 0 before the first Welcome and after ResetWorld; every own-ship check goes through this
        /// id.
        /// </summary>
        public ulong SelfId => Welcome != null ? Welcome.EntityId : 0;
        /// <summary>
        /// Reads the frame, not latest, so this changes only when BuildFrame runs.
        /// </summary>
        public bool HasSelf => SelfId != 0 && frameIndex.ContainsKey(SelfId);
        /// <summary>
        /// Gives a default EntityState when the ship is missing; callers such as CycleTarget and
        /// RepairPrice check HasSelf before trusting its fields.
        /// </summary>
        public EntityState Self => HasSelf ? frame[frameIndex[SelfId]] : default(EntityState);
        public bool SelfAlive => alive && HasSelf;
        /// <summary>Snapshots received in the last second.</summary>
        public float SnapshotRate { get; private set; }
        public int PingMs { get; private set; }
        public string LastDeathCause { get; private set; } = "";
        public string LastCollectReason { get; private set; } = "";
        /// <summary>A pick-up gave ammunition since the session began.</summary>
        public bool AmmoGained { get; private set; }

        public event Action WelcomeReceived;
        public event Action PlayerStateChanged;
        public event Action<ServerMessage> MessageReceived;
        /// <summary>The own ship was destroyed: cargo units lost, and who did it.</summary>
        public event Action<long, string> Died;
        public event Action Respawned;
        /// <summary>A pick-up succeeded.</summary>
        public event Action<CollectResult> Collected;
        public event Action<ShopResult> ShopResultReceived;
        public event Action<IList<CombatEvent>> CombatEvents;
        /// <summary>One entry of the event log.</summary>
        public event Action<LogEntry> LogReceived;

        /// <summary>
        /// frame and frameIndex are rebuilt together; frameIndex maps an entity id to its position
        /// in frame.
        /// </summary>
        readonly List<EntityState> frame = new List<EntityState>();
        readonly Dictionary<ulong, int> frameIndex = new Dictionary<ulong, int>();
        readonly Dictionary<ulong, PlayerIdentity> identities = new Dictionary<ulong, PlayerIdentity>();
        /// <summary>
        /// The newest known state of each entity: a snapshot replaces it wholesale and a delta
        /// patches it in place.
        /// </summary>
        readonly Dictionary<ulong, EntityState> latest = new Dictionary<ulong, EntityState>();
        /// <summary>
        /// Copies of latest with their receive times, oldest first, at most SamplesKept of them.
        /// </summary>
        readonly List<(double at, Dictionary<ulong, EntityState> entities)> samples = new List<(double, Dictionary<ulong, EntityState>)>();
        /// <summary>
        /// Receive times of samples; BuildFrame drops those older than one second and counts the
        /// rest as SnapshotRate.
        /// </summary>
        readonly Queue<double> snapshotTimes = new Queue<double>();
        /// <summary>
        /// Cleared by a Destroyed event naming the own ship; set by the first Welcome and by the
        /// first frame that holds the ship again.
        /// </summary>
        bool alive;
        /// <summary>
        /// logoutEndsAt is 0 when no logout is running. collectedAt starts at -10, more than three
        /// seconds before any receive time of 0 or later, so no ammo gain is credited before the
        /// first successful pick-up.
        /// </summary>
        double logoutEndsAt, collectedAt = -10;

        /// <summary>
        /// Clears everything tied to one connection. Because Welcome becomes null, the next Welcome
        /// counts as the first and enters alive. Catalogue, PingMs and LastDeathCause are kept.
        /// </summary>
        void ResetWorld()
        {
            Welcome = null;
            Player = null;
            Clan = null;
            Group = null;
            Friends = null;
            Daily = null;
            Market = null;
            WorldEvent = null;
            Chat.Clear();
            ClearEntities();
            identities.Clear();
            TargetId = 0;
            // The fields are set directly rather than through Firing and Firing2, so no FireIntent
            // is sent during the reset.
            firing = firing2 = false;
            alive = false;
            AmmoGained = false;
            logoutEndsAt = 0;
            SnapshotRate = 0;
            snapshotTimes.Clear();
        }

        void ClearEntities()
        {
            latest.Clear();
            samples.Clear();
            frame.Clear();
            frameIndex.Clear();
        }

        /// <summary>
        /// at must come from the same clock as Now, because BuildFrame compares sample times with
        /// Now and OnPlayerState compares at with collectedAt.
        /// </summary>
        void Apply(ServerMessage message, double at)
        {
            switch (message.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.Welcome:
                    // The first Welcome enters alive; one after a death brings the ship back with its first frame.
                    alive |= Welcome == null;
                    Welcome = message.Welcome;
                    // Entities from the old world are dropped so BuildFrame never interpolates
                    // between worlds.
                    ClearEntities();
                    TargetId = 0;
                    // Direct field writes again, so no fire intent goes out for the new world.
                    firing = firing2 = false;
                    SetPhase(SessionPhase.Playing);
                    WelcomeReceived?.Invoke();
                    break;
                case ServerMessage.PayloadOneofCase.Catalogue:
                    Catalogue = message.Catalogue;
                    break;
                case ServerMessage.PayloadOneofCase.PlayerState:
                    OnPlayerState(message.PlayerState, at);
                    break;
                case ServerMessage.PayloadOneofCase.Snapshot:
                    // A full snapshot replaces the set, so entities missing from it vanish from
                    // latest.
                    latest.Clear();
                    foreach (EntitySnapshot e in message.Snapshot.Entities) latest[e.EntityId] = From(e);
                    Sampled(at);
                    break;
                case ServerMessage.PayloadOneofCase.Delta:
                    OnDelta(message.Delta, at);
                    break;
                case ServerMessage.PayloadOneofCase.Identities:
                    // Identities are only added or overwritten here; only ResetWorld removes them.
                    foreach (PlayerIdentity identity in message.Identities.Identities) identities[identity.EntityId] = identity;
                    break;
                case ServerMessage.PayloadOneofCase.Pong:
                    // Round trip from the echoed client time. For example, sent at 1000 ms and
                    // answered at 1045 ms gives 45; the clamp keeps it at 0 if the clock stepped
                    // back.
                    PingMs = (int)Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - message.Pong.ClientTimeUnixMs);
                    break;
                case ServerMessage.PayloadOneofCase.ShopResult:
                    ShopResultReceived?.Invoke(message.ShopResult);
                    break;
                case ServerMessage.PayloadOneofCase.CollectResult:
                    // An empty reason means success, so LastCollectReason is also overwritten with
                    // "" on success.
                    LastCollectReason = message.CollectResult.Reason;
                    if (message.CollectResult.Reason.Length == 0)
                    {
                        // Opens the three-second window in which OnPlayerState credits rising ammo
                        // to this pick-up.
                        collectedAt = at;
                        Collected?.Invoke(message.CollectResult);
                    }
                    break;
                case ServerMessage.PayloadOneofCase.Log:
                    // LogReceived fires once per entry, in message order.
                    foreach (LogEntry entry in message.Log.Entries) LogReceived?.Invoke(entry);
                    break;
                case ServerMessage.PayloadOneofCase.ChatMessage:
                    AddChat(message.ChatMessage);
                    break;
                case ServerMessage.PayloadOneofCase.ChatHistory:
                    foreach (ChatMessage chat in message.ChatHistory.Messages)
                        if (!Chat.Exists(line => line.MessageId == chat.MessageId)) AddChat(chat);
                    break;
                case ServerMessage.PayloadOneofCase.ClanState: Clan = message.ClanState; break;
                case ServerMessage.PayloadOneofCase.GroupState: Group = message.GroupState; break;
                case ServerMessage.PayloadOneofCase.FriendState: Friends = message.FriendState; break;
                case ServerMessage.PayloadOneofCase.DailyStatus: Daily = message.DailyStatus; break;
                case ServerMessage.PayloadOneofCase.StationMarketState: Market = message.StationMarketState; break;
                case ServerMessage.PayloadOneofCase.WorldEventState: WorldEvent = message.WorldEventState; break;
            }
            // Raised last, after the state above is updated, and also for payload cases this
            // switch ignores; MapStore relies on this for its own messages.
            MessageReceived?.Invoke(message);
        }

        void OnPlayerState(PlayerState state, double at)
        {
            // For example, a pick-up at 10.0 and a state at 11.5 whose ammo totals 200 against a
            // previous 150 sets AmmoGained. Only ResetWorld clears it again.
            if (Player != null && at - collectedAt < 3 && AmmoTotal(state) > AmmoTotal(Player)) AmmoGained = true;
            Player = state;
            // A LogoutRemainingMs of 4500 received at 100 s gives logoutEndsAt = 104.5.
            logoutEndsAt = state.LogoutRemainingMs > 0 ? at + state.LogoutRemainingMs / 1000.0 : 0;
            PlayerStateChanged?.Invoke();
        }

        void OnDelta(DeltaSnapshot delta, double at)
        {
            // Departures are removed before updates are applied, so an id listed in both comes
            // back from its update.
            foreach (ulong id in delta.Left) latest.Remove(id);
            foreach (EntityDelta d in delta.Updated)
            {
                // A new entity starts from the default EntityState, so any field the delta does
                // not carry stays at its zero value.
                latest.TryGetValue(d.EntityId, out EntityState e);
                e.Id = d.EntityId;
                e.Kind = d.Kind;
                // Only fields whose Has flag is set are sent; all others keep their last known
                // value.
                if (d.HasX) e.X = d.X;
                if (d.HasY) e.Y = d.Y;
                if (d.HasVx) e.Vx = d.Vx;
                if (d.HasVy) e.Vy = d.Vy;
                if (d.HasRotation) e.Rotation = d.Rotation;
                if (d.HasHull) e.Hull = d.Hull;
                if (d.HasMaxHull) e.MaxHull = d.MaxHull;
                if (d.HasShield) e.Shield = d.Shield;
                if (d.HasMaxShield) e.MaxShield = d.MaxShield;
                if (d.HasAmount) e.Amount = d.Amount;
                if (d.HasInvulnerable) e.Invulnerable = d.Invulnerable;
                if (d.HasShipType) e.ShipType = d.ShipType;
                if (d.HasOwnerEntityId) e.OwnerEntity = d.OwnerEntityId;
                if (d.HasDesignIndex) e.DesignIndex = d.DesignIndex;
                if (d.HasNpcRank) e.NpcRank = d.NpcRank;
                if (d.HasNpcType) e.NpcType = d.NpcType;
                // The patched copy must be stored back, because e is a copy taken out of latest.
                latest[d.EntityId] = e;
            }
            foreach (PlayerIdentity identity in delta.Identities) identities[identity.EntityId] = identity;
            // Sampled before the combat events are handled, so NameOfEntity looks up the destroyer
            // in the updated latest.
            Sampled(at);

            if (delta.Events.Count == 0) return;
            foreach (CombatEvent e in delta.Events)
            {
                // A Destroyed event names the destroyed entity as its source and the destroyer as its target.
                if (e.Kind != CombatEventKind.Destroyed || e.SourceEntityId != SelfId || !alive) continue;
                // Clearing alive first means later Destroyed events for the own ship, in this
                // delta or the next, raise Died no more than once per life.
                alive = false;
                LastDeathCause = e.CauseId;
                // For example, 40 cargo units with a loss fraction of 0.25 gives 10. Math.Round
                // rounds halves to even, so 2.5 becomes 2.
                long lost = Player != null && Catalogue != null ? (long)Math.Round(CargoUnits(Player) * Catalogue.CargoLossFraction) : 0;
                // The second argument is "" when the destroyer is neither a known player nor a
                // known NPC type.
                Died?.Invoke(lost, NameOfEntity(e.TargetEntityId));
            }
            // All of the delta's events go to CombatEvents, after any Died.
            CombatEvents?.Invoke(delta.Events);
        }

        static EntityState From(EntitySnapshot s)
        {
            return new EntityState
            {
                Id = s.EntityId, Kind = s.Kind, X = s.X, Y = s.Y, Vx = s.Vx, Vy = s.Vy, Rotation = s.Rotation,
                Hull = s.Hull, MaxHull = s.MaxHull, Shield = s.Shield, MaxShield = s.MaxShield, Amount = s.Amount,
                Invulnerable = s.Invulnerable, ShipType = s.ShipType, OwnerEntity = s.OwnerEntityId,
                DesignIndex = s.DesignIndex, NpcRank = s.NpcRank, NpcType = s.NpcType,
            };
        }

        /// <summary>Keep a copy of the world as of this snapshot for interpolation.</summary>
        void Sampled(double at)
        {
            // The dictionary is copied so later deltas, which patch latest, leave this sample
            // unchanged.
            samples.Add((at, new Dictionary<ulong, EntityState>(latest)));
            // The oldest sample is dropped once there are more than SamplesKept.
            if (samples.Count > SamplesKept) samples.RemoveAt(0);
            snapshotTimes.Enqueue(at);
        }

        /// <summary>Build this frame's entities: the render time lags the newest snapshot by the Welcome's
        /// render delay, and each entity is placed between the two snapshots around it.</summary>
        void BuildFrame()
        {
            while (snapshotTimes.Count > 0 && snapshotTimes.Peek() < Now - 1) snapshotTimes.Dequeue();
            // The count of receive times within the last second of Now.
            SnapshotRate = snapshotTimes.Count;
            frame.Clear();
            frameIndex.Clear();
            // With no samples the frame stays empty and HasSelf is false.
            if (samples.Count == 0) return;

            // The snapshot interval, for example 1/20 Hz = 0.05 s; 0.05 is also used when the rate
            // is unknown.
            double interval = Welcome != null && Welcome.SnapshotRateHz > 0 ? 1.0 / Welcome.SnapshotRateHz : 0.05;
            // For example, 10 Hz with 3 intervals gives a 0.3 s delay; the default of 2 intervals
            // at 0.05 s gives 0.1 s.
            double delay = (Welcome != null && Welcome.RenderDelayIntervals > 0 ? Welcome.RenderDelayIntervals : 2) * interval;
            double renderAt = Now - delay;
            // The first sample newer than the render time, or -1 if none is.
            int next = samples.FindIndex(s => s.at > renderAt);
            // If no sample is newer, the newest is used with from equal to to, so entities hold
            // still instead of being extrapolated. If all samples are newer, from also equals to.
            var to = next < 0 ? samples[samples.Count - 1] : samples[next];
            var from = next > 0 ? samples[next - 1] : to;
            // For example, from at 10.00, to at 10.05 and renderAt at 10.02 give t = 0.4. Equal
            // times give t = 1.
            double t = to.at > from.at ? Math.Max(0, Math.Min(1, (renderAt - from.at) / (to.at - from.at))) : 1;
            foreach (EntityState target in to.entities.Values)
            {
                EntityState e = target;
                // Entities new in to appear at their target position. Entities only in from are
                // not drawn.
                if (from.entities.TryGetValue(e.Id, out EntityState before))
                {
                    // Only position and rotation are interpolated; hull, shield and every other
                    // field come from to.
                    e.X = before.X + (target.X - before.X) * t;
                    e.Y = before.Y + (target.Y - before.Y) * t;
                    // IEEERemainder wraps the difference into -π..π, so the ship turns the short
                    // way: from 350° to 10° it turns +20°, not -340°.
                    double turn = Math.IEEERemainder(target.Rotation - before.Rotation, 2 * Math.PI);
                    e.Rotation = before.Rotation + turn * t;
                }
                frameIndex[e.Id] = frame.Count;
                frame.Add(e);
            }
            // The ship is back, whichever message brought it: the first frame that holds it again.
            if (!alive && HasSelf && latest.ContainsKey(SelfId))
            {
                // Checking latest as well as the frame means an old sample alone cannot bring the
                // ship back.
                alive = true;
                Respawned?.Invoke();
            }
        }

        void AddChat(ChatMessage chat)
        {
            // Sender can be null, which gives an empty name and faction and never counts as own.
            PlayerIdentity sender = chat.Sender;
            // A message is own if the sender's entity is the own ship, or if the name matches the
            // account's name while no ship id is known or the ids differ.
            var line = new ChatLine
            {
                Channel = chat.Channel,
                Body = chat.Body,
                Sender = sender != null ? sender.Name : "",
                SenderFaction = sender != null ? sender.FactionId : "",
                MessageId = chat.MessageId,
                Own = sender != null && ((SelfId != 0 && sender.EntityId == SelfId) || sender.Name == OwnName),
            };
            AddLine(line);
        }

        /// <summary>Add a line of the system's own to the chat.</summary>
        public void AddSystemLine(string text)
        {
            // A system line has no sender and MessageId 0, and uses the Unspecified channel.
            AddLine(new ChatLine { Channel = ChatChannel.Unspecified, Body = text ?? "" });
        }

        void AddLine(ChatLine line)
        {
            Chat.Add(line);
            // Drops the oldest line, so Chat never holds more than ChatKept lines.
            if (Chat.Count > ChatKept) Chat.RemoveAt(0);
        }

        /// <summary>Show a notice on the HUD's notice line.</summary>
        public void Notify(string text, bool error)
        {
            // Does nothing when the app or its HUD is absent.
            SelbevanApp.Instance?.Hud?.ShowNotice(text, error);
        }

        /// <summary>The entity by id in this frame.</summary>
        public bool TryGetEntity(ulong id, out EntityState entity)
        {
            // Looks only at the built frame, so an entity present in latest but not yet framed is
            // not found.
            if (frameIndex.TryGetValue(id, out int index))
            {
                entity = frame[index];
                return true;
            }
            entity = default(EntityState);
            return false;
        }

        /// <summary>
        /// The display name is used when set, otherwise the username; "" before the account is
        /// known.
        /// </summary>
        string OwnName => Account == null ? "" : string.IsNullOrEmpty(Account.display_name) ? Account.username : Account.display_name;

        /// <summary>The own faction: from the own identity, else the account's.</summary>
        public string OwnFactionId =>
            identities.TryGetValue(SelfId, out PlayerIdentity own) && own.FactionId.Length > 0 ? own.FactionId
            : Account != null ? Account.faction_id ?? "" : "";

        /// <summary>Whether an entity is an enemy: NPCs always, ships and drones of another faction.</summary>
        public bool IsHostile(in EntityState entity)
        {
            // Every NPC counts as hostile, whatever its faction.
            if (entity.Kind == EntityKind.Npc) return true;
            if (entity.Kind != EntityKind.Ship && entity.Kind != EntityKind.Drone) return false;
            // A drone is judged by its owner's identity and a ship by its own.
            ulong owner = entity.Kind == EntityKind.Drone ? entity.OwnerEntity : entity.Id;
            if (owner == SelfId) return false;
            // With no identity, or an empty faction, the entity is not hostile. A ship whose
            // identity has not arrived yet cannot be cycled to.
            return identities.TryGetValue(owner, out PlayerIdentity identity)
                && identity.FactionId.Length > 0 && identity.FactionId != OwnFactionId;
        }

        /// <summary>A player's name, or an NPC's type name, for an entity of the last snapshot.</summary>
        string NameOfEntity(ulong id)
        {
            // Players are named from identities even when they are gone from latest.
            if (identities.TryGetValue(id, out PlayerIdentity identity)) return identity.Name;
            if (latest.TryGetValue(id, out EntityState e) && e.Kind == EntityKind.Npc)
            {
                // An NPC is named through its type index in the catalogue; "" if the type or the
                // catalogue is missing.
                NPCInfo npc = NpcTypeByIndex(e.NpcType);
                if (npc != null) return I18n.T(npc.NameKey);
            }
            return "";
        }

        /// <summary>
        /// Sums every ammo holding; state must not be null.
        /// </summary>
        static long AmmoTotal(PlayerState state)
        {
            long total = 0;
            foreach (AmmoHolding holding in state.Ammo) total += holding.Count;
            return total;
        }
    }
}
