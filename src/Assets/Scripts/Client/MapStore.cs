/*
 * Keeps the sector map's data in step with the game session, which the constructor subscribes to.
 * OnMessage replaces markers, shared marker, standings and structures as their messages arrive and
 * raises Changed; other messages are ignored. Marker edits go through Act, which allows one
 * pending action at a time and credits the next MapMarkerActionResult to it. A marker pack
 * purchase sets OfferBusy until the matching ShopResult or ExpireOffer. The sector overview comes
 * over HTTP and is kept for 60 s; the waypoint is held only on the client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Priviria.V1;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>The map's model: the own markers of the sector and the one a group mate shared, the
    /// waypoint, the faction standings, structure markers and territory control, the marker pack offer
    /// and the overview of all sectors (from the server's <c>/api/sectors</c>).</summary>
    public class MapStore
    {
        /// <summary>
        /// None means no marker action is waiting for its result.
        /// </summary>
        public enum MarkerAction { None, Place, Remove, Share }
        public enum OverviewState { Idle, Loading, Ready, Failed }

        /// <summary>
        /// These classes mirror the snake_case JSON of /api/sectors for JsonUtility, so field names
        /// must match the JSON keys.
        /// </summary>
        [Serializable]
        public class SectorStanding
        {
            public string faction_id = "";
            public long points;
        }

        [Serializable]
        public class SectorPortal
        {
            public string name_key = "";
            public string destination_sector_id = "";
        }

        [Serializable]
        public class SectorEntry
        {
            public string id = "";
            public string name_key = "";
            public string[] demand = new string[0];
            public int min_level_to_enter;
            public bool contested;
            public SectorStanding[] faction_standings = new SectorStanding[0];
            public string controlling_faction_id = "";
            public SectorPortal[] portals = new SectorPortal[0];
            public bool pvp_enabled;
            public double price_index;
        }

        /// <summary>
        /// The answer is a JSON object that holds the list under "sectors".
        /// </summary>
        [Serializable]
        class OverviewAnswer
        {
            public SectorEntry[] sectors = new SectorEntry[0];
        }

        /// <summary>A point to fly to, chosen on the map.</summary>
        public class WaypointTarget
        {
            public double X;
            public double Y;
            public string Name = "";
        }

        /// <summary>
        /// In seconds of Time.unscaledTime, so a paused time scale does not stop the overview from
        /// going stale.
        /// </summary>
        const float OverviewMaxAge = 60f;

        readonly GameSession session;
        readonly List<MapMarker> markers = new List<MapMarker>();
        readonly List<StructureMarker> structures = new List<StructureMarker>();
        readonly List<SectorEntry> sectors = new List<SectorEntry>();
        /// <summary>
        /// The single marker action in flight; Busy is true while it is set.
        /// </summary>
        MarkerAction pending;
        /// <summary>
        /// Time.unscaledTime of the last successful overview load.
        /// </summary>
        float overviewAt = -1000f;

        public event Action Changed;
        public event Action<MarkerAction, string> ActionResult;
        public event Action<string, bool> OfferResult;
        public event Action WaypointChanged;

        public IReadOnlyList<MapMarker> Markers => markers;
        public IReadOnlyList<StructureMarker> Structures => structures;
        public IReadOnlyList<SectorEntry> Sectors => sectors;
        public MapMarker Shared { get; private set; }
        public string SharedSender { get; private set; } = "";
        public bool Busy => pending != MarkerAction.None;
        public bool OfferBusy { get; private set; }
        public FactionSectorStandings Standings { get; private set; }
        public OverviewState Overview { get; private set; } = OverviewState.Idle;
        public WaypointTarget Waypoint { get; private set; }
        /// <summary>
        /// An instance is recognised by a closing time in the Welcome; Act refuses marker edits
        /// there.
        /// </summary>
        public bool InInstance => session.Welcome != null && session.Welcome.InstanceClosesAtUnixMs > 0;
        public int NameMaxLength => session.Catalogue != null ? session.Catalogue.MapMarkerNameMaxLength : 0;
        /// <summary>
        /// The player's own limit when positive, else the catalogue's maximum, else 0.
        /// </summary>
        public int MarkerMax => session.Player != null && session.Player.MapMarkerLimit > 0 ? session.Player.MapMarkerLimit
            : session.Catalogue != null ? session.Catalogue.MapMarkerMax : 0;
        public ServiceOffer MarkerPack => PriceRules.MarkerPackOffer(session.Player);

        public MapStore(GameSession session)
        {
            this.session = session;
            session.MessageReceived += OnMessage;
            session.ShopResultReceived += result =>
            {
                // Only marker pack purchases made through BuyMarkerPack are handled; an answer
                // that arrives after ExpireOffer is ignored.
                if (result.Kind != ShopActionKind.BuyMapMarkerPack || !OfferBusy) return;
                OfferBusy = false;
                // The second argument is true on failure, together with the reason text.
                OfferResult?.Invoke(ShopDesk.IsOk(result) ? I18n.T("ui.prices.markers.bought")
                    : PriceRules.ReasonText(result.Reason, result.Currency), !ShopDesk.IsOk(result));
                Changed?.Invoke();
            };
            session.PlayerStateChanged += () => Changed?.Invoke();
        }

        void OnMessage(ServerMessage message)
        {
            switch (message.PayloadCase)
            {
                // A new Welcome drops the sector's data and any pending action, whose result would
                // not come. The sector overview and the waypoint are kept.
                case ServerMessage.PayloadOneofCase.Welcome:
                    markers.Clear();
                    structures.Clear();
                    Shared = null;
                    Standings = null;
                    pending = MarkerAction.None;
                    break;
                case ServerMessage.PayloadOneofCase.MapMarkersUpdate:
                    markers.Clear();
                    markers.AddRange(message.MapMarkersUpdate.Markers);
                    break;
                case ServerMessage.PayloadOneofCase.SharedMapMarker:
                    Shared = message.SharedMapMarker.Marker;
                    SharedSender = message.SharedMapMarker.SenderName;
                    break;
                case ServerMessage.PayloadOneofCase.MapMarkerActionResult:
                    // The result carries no action of its own; it is credited to the pending
                    // action, and Act allows only one at a time. An empty reason means success and
                    // is passed on as "".
                    MarkerAction done = pending;
                    pending = MarkerAction.None;
                    string reason = message.MapMarkerActionResult.Reason;
                    ActionResult?.Invoke(done, reason.Length == 0 ? "" : PriceRules.ReasonText(reason, Currency.Money));
                    break;
                case ServerMessage.PayloadOneofCase.FactionSectorStandings:
                    Standings = message.FactionSectorStandings;
                    break;
                case ServerMessage.PayloadOneofCase.StructureMarkers:
                    structures.Clear();
                    structures.AddRange(message.StructureMarkers.Markers);
                    break;
                default:
                    // Other messages return without raising Changed.
                    return;
            }
            Changed?.Invoke();
        }

        public TerritoryControl ControlOf(string territoryId) => StructureStore.Get(session).ControlOf(territoryId);

        public SectorEntry Sector(string id) => GameSession.Find(sectors, e => e.id == id);

        public string SectorName(string sectorId)
        {
            SectorEntry entry = Sector(sectorId);
            // The sector id is used as the name key when the sector is unknown or has no name key.
            return I18n.Def("sectors", entry != null && entry.name_key.Length > 0 ? entry.name_key : sectorId);
        }

        public string FactionName(string factionId)
        {
            FactionInfo faction = session.Catalogue != null ? session.Faction(factionId) : null;
            // Falls back to the faction id itself, or "" for null.
            return faction != null ? I18n.Def("factions", faction.NameKey) : factionId ?? "";
        }

        public void RequestStandings()
        {
            session.Send(new ClientMessage { RequestFactionStandings = new RequestFactionStandings() });
        }

        /// <summary>Loads the sector overview; without <paramref name="force"/> a fresh one is kept.</summary>
        public async void RefreshOverview(bool force)
        {
            // Only one load at a time; calls made during a load are ignored.
            if (Overview == OverviewState.Loading) return;
            // For example, a load at 100 s is reused at 130 s and reloaded at 170 s unless force
            // is set.
            if (!force && Overview == OverviewState.Ready && Time.unscaledTime - overviewAt < OverviewMaxAge) return;
            Overview = OverviewState.Loading;
            Changed?.Invoke();
            SectorEntry[] loaded = await Load(session.Api);
            // On failure the previous sectors are kept but the state becomes Failed.
            if (loaded == null) Overview = OverviewState.Failed;
            else
            {
                sectors.Clear();
                sectors.AddRange(loaded);
                Overview = OverviewState.Ready;
                overviewAt = Time.unscaledTime;
            }
            Changed?.Invoke();
        }

        static async Task<SectorEntry[]> Load(ApiClient api)
        {
            try
            {
                string json = await api.GetJson("/api/sectors");
                // A body that parses to null yields an empty list rather than a failure.
                return JsonUtility.FromJson<OverviewAnswer>(json)?.sectors ?? new SectorEntry[0];
            }
            catch (Exception e) when (e is ApiException || e is ArgumentException)
            {
                // API errors and JsonUtility's ArgumentException for malformed JSON are logged and
                // turned into null; any other exception propagates.
                Debug.LogWarning("[map] sector overview: " + e.Message);
                return null;
            }
        }

        bool Act(MarkerAction action, ClientMessage message)
        {
            // When refused, nothing is sent and the caller gets false.
            if (Busy || InInstance) return false;
            // Set before sending so that any result arriving afterwards finds the action pending.
            pending = action;
            session.Send(message);
            Changed?.Invoke();
            return true;
        }

        public bool Place(string name, double x, double y) =>
            Act(MarkerAction.Place, new ClientMessage { SetMapMarker = new SetMapMarker { Name = name ?? "", X = x, Y = y } });

        public bool Remove(string id) =>
            Act(MarkerAction.Remove, new ClientMessage { DeleteMapMarker = new DeleteMapMarker { Id = id } });

        public bool Share(string id) =>
            Act(MarkerAction.Share, new ClientMessage { ShareMapMarker = new ShareMapMarker { Id = id } });

        /// <summary>
        /// A point counts as the waypoint if it lies within 0.5 of it on both axes.
        /// </summary>
        public bool IsWaypoint(double x, double y) =>
            Waypoint != null && Math.Abs(Waypoint.X - x) < 0.5 && Math.Abs(Waypoint.Y - y) < 0.5;

        /// <summary>Sets the waypoint; setting the same point again clears it.</summary>
        public void SetWaypoint(double x, double y, string name)
        {
            // Setting a point at the current waypoint removes the waypoint instead.
            if (IsWaypoint(x, y)) { ClearWaypoint(); return; }
            Waypoint = new WaypointTarget { X = x, Y = y, Name = name ?? "" };
            WaypointChanged?.Invoke();
            Changed?.Invoke();
        }

        public void ClearWaypoint()
        {
            // Returns early so no events fire when there is no waypoint.
            if (Waypoint == null) return;
            Waypoint = null;
            WaypointChanged?.Invoke();
            Changed?.Invoke();
        }

        public bool BuyMarkerPack(PriceTag price)
        {
            if (OfferBusy) return false;
            var action = new ShopAction { Kind = ShopActionKind.BuyMapMarkerPack };
            // The chosen price is written into the action before it is sent.
            PriceRules.Choose(action, price);
            // Blocks further purchases until the shop result or ExpireOffer clears it.
            OfferBusy = true;
            session.Shop(action);
            Changed?.Invoke();
            return true;
        }

        /// <summary>Drops a pack purchase the server left unanswered.</summary>
        public void ExpireOffer()
        {
            // Returns early so Changed fires only when a purchase was actually waiting.
            if (!OfferBusy) return;
            OfferBusy = false;
            Changed?.Invoke();
        }

        /// <summary>The landmark of this sector that the quest points at.</summary>
        public bool QuestTarget(QuestInfo def, out Landmark place)
        {
            place = null;
            if (def == null || string.IsNullOrEmpty(def.ConditionTarget)) return false;
            foreach (Landmark landmark in session.Landmarks)
            {
                // The first landmark whose id or resource id equals the quest's condition target
                // wins.
                if (landmark.Id == def.ConditionTarget || landmark.ResourceId == def.ConditionTarget)
                {
                    place = landmark;
                    return true;
                }
            }
            return false;
        }
    }
}
