/*
 * Keeps, per game session, the client's copy of structure labels, map markers and territory
 * control, each replaced wholesale by its matching server message and all cleared on Welcome. Get
 * lazily builds one store per session and subscribes it to that session's messages and shop
 * results; the store is kept in a static dictionary keyed by session. Queries read these
 * dictionaries: names, ownership judged against the signed-in account's name, overdue upkeep,
 * loadable ammo and clan control. PlacementProblem checks a spot on the client, Place sends the
 * request, and the server's answer returns through ActionResult, filtered to structure actions.
 */
using System;
using System.Collections.Generic;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>The player structures a session knows of: their labels and map markers, the territory
    /// control of the sector, and placing one.</summary>
    public class StructureStore
    {
        /// <summary>
        /// RelationOf returns only Own or Foreign.
        /// </summary>
        public enum Relation { Own, Clan, Foreign }

        /// <summary>
        /// One store per session, shared by every caller of Get that passes the same session.
        /// </summary>
        static readonly Dictionary<GameSession, StructureStore> stores = new Dictionary<GameSession, StructureStore>();

        readonly GameSession session;
        /// <summary>
        /// Keyed by entity id; a later entry with the same id in one message overwrites an earlier
        /// one.
        /// </summary>
        readonly Dictionary<ulong, StructureLabel> labels = new Dictionary<ulong, StructureLabel>();
        readonly Dictionary<ulong, StructureMarker> markers = new Dictionary<ulong, StructureMarker>();
        /// <summary>
        /// Keyed by territory id, with the same overwrite rule for duplicates.
        /// </summary>
        readonly Dictionary<string, TerritoryControl> controls = new Dictionary<string, TerritoryControl>();

        /// <summary>The answer to a structure action (placing, upkeep, store, ammo).</summary>
        public event Action<ShopResult> ActionResult;

        /// <summary>Bumped whenever labels or territory control change.</summary>
        public int Revision { get; private set; }
        /// <summary>
        /// A live view of the dictionary, not a copy, so it reflects the next StructureMarkers
        /// message.
        /// </summary>
        public IEnumerable<StructureMarker> Markers => markers.Values;

        StructureStore(GameSession session)
        {
            this.session = session;
            // Subscribed once per session, because Get builds only one store for each session.
            session.MessageReceived += OnMessage;
            // Shop results of other kinds are dropped here, so ActionResult listeners only ever
            // see the four structure actions.
            session.ShopResultReceived += result =>
            {
                if (IsStructureAction(result.Kind)) ActionResult?.Invoke(result);
            };
        }

        public static StructureStore Get(GameSession session)
        {
            // The first call for a session builds and subscribes the store; later calls return
            // that same instance.
            if (!stores.TryGetValue(session, out StructureStore store)) stores[session] = store = new StructureStore(session);
            return store;
        }

        static bool IsStructureAction(ShopActionKind kind) =>
            kind == ShopActionKind.PlaceStructure || kind == ShopActionKind.PayStructureUpkeep
            || kind == ShopActionKind.CollectStructureStore || kind == ShopActionKind.LoadStructureAmmo;

        /// <summary>
        /// Each payload replaces its whole dictionary instead of merging, so an entity missing from
        /// the newest list disappears.
        /// </summary>
        void OnMessage(ServerMessage message)
        {
            switch (message.PayloadCase)
            {
                // A Welcome drops everything known and bumps Revision, so views rebuild from an
                // empty state.
                case ServerMessage.PayloadOneofCase.Welcome:
                    labels.Clear();
                    markers.Clear();
                    controls.Clear();
                    Revision++;
                    break;
                case ServerMessage.PayloadOneofCase.StructureLabels:
                    labels.Clear();
                    foreach (StructureLabel label in message.StructureLabels.Labels) labels[label.EntityId] = label;
                    Revision++;
                    break;
                // Unlike labels and territory control, markers don't bump Revision, so views that
                // watch only Revision don't redraw for marker changes alone.
                case ServerMessage.PayloadOneofCase.StructureMarkers:
                    markers.Clear();
                    foreach (StructureMarker marker in message.StructureMarkers.Markers) markers[marker.EntityId] = marker;
                    break;
                case ServerMessage.PayloadOneofCase.TerritoryControlState:
                    controls.Clear();
                    foreach (TerritoryControl control in message.TerritoryControlState.Controls) controls[control.TerritoryId] = control;
                    Revision++;
                    break;
            }
        }

        public bool TryLabel(ulong entityId, out StructureLabel label) => labels.TryGetValue(entityId, out label);
        public bool TryMarker(ulong entityId, out StructureMarker marker) => markers.TryGetValue(entityId, out marker);

        /// <summary>
        /// Returns null when the id is null or empty, when no catalogue has arrived yet, or when no
        /// catalogue structure has that id.
        /// </summary>
        public StructureInfo Info(string structureId) => string.IsNullOrEmpty(structureId) || session.Catalogue == null
            ? null : GameSession.Find(session.Catalogue.Structures, s => s.Id == structureId);

        public string TypeName(string structureId)
        {
            StructureInfo info = Info(structureId);
            // When the catalogue has no entry, this falls back to the raw id, or to "" for a null
            // id.
            return info != null ? I18n.Def("structures", info.NameKey) : structureId ?? "";
        }

        /// <summary>The name a structure was given, or null when unknown.</summary>
        public string DisplayName(ulong entityId)
        {
            // A label's name wins over a marker's name; empty names count as unknown.
            if (labels.TryGetValue(entityId, out StructureLabel label) && label.Name.Length > 0) return label.Name;
            if (markers.TryGetValue(entityId, out StructureMarker marker) && marker.Name.Length > 0) return marker.Name;
            return null;
        }

        /// <summary>
        /// Uses the display name, or the username when that is empty; without an account it is "",
        /// which RelationOf treats as owning nothing.
        /// </summary>
        string OwnName => session.Account == null ? ""
            : string.IsNullOrEmpty(session.Account.display_name) ? session.Account.username : session.Account.display_name;

        /// <summary>
        /// Gives "" while the player's own identity is unknown, which makes IsOwnClan false.
        /// </summary>
        string OwnClanTag => session.Identities.TryGetValue(session.SelfId, out PlayerIdentity me) ? me.ClanTag : "";

        public Relation RelationOf(StructureLabel label)
        {
            if (label == null) return Relation.Foreign;
            // Ownership is decided by matching the owner's name with the player's own name, not by
            // id; a null label or an empty owner name counts as Foreign.
            return label.OwnerName.Length > 0 && label.OwnerName == OwnName ? Relation.Own : Relation.Foreign;
        }

        public static bool IsDecaying(StructureLabel label) => label != null && label.State == "decaying";

        /// <summary>Upkeep is due or its paid time has run out.</summary>
        public bool IsOverdue(StructureLabel label) =>
            label != null && (label.UpkeepDueMoney > 0
                || label.UpkeepPaidUntilUnixMs > 0 && label.UpkeepPaidUntilUnixMs < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        /// <summary>How much of the structure's ammunition the player could load into it now.</summary>
        public long LoadableAmmo(StructureLabel label)
        {
            if (label == null || string.IsNullOrEmpty(label.AmmoId)) return 0;
            // The result is capped by what the player holds and by the free room, and is never
            // negative. With 50 held, capacity 40 and 30 loaded: min(50, 10) = 10. With 35 loaded
            // against a capacity of 30, the result is 0.
            return Math.Max(0L, Math.Min(session.AmmoCount(label.AmmoId), label.AmmoCapacity - label.AmmoCount));
        }

        public TerritoryControl ControlOf(string territoryId) =>
            territoryId != null && controls.TryGetValue(territoryId, out TerritoryControl control) ? control : null;

        public bool IsOwnClan(TerritoryControl control)
        {
            string tag = OwnClanTag;
            // A player without a known clan tag never matches, not even a control whose tag is
            // empty.
            return control != null && tag.Length > 0 && control.ClanTag == tag;
        }

        public static bool NeedsDeposit(StructureInfo info) => info != null && info.HarvestUnitsPerMinute > 0;

        /// <summary>
        /// Counts own structures only among the labels currently held, so it covers only what the
        /// server last sent.
        /// </summary>
        public int OwnCountHere(string structureId)
        {
            int count = 0;
            foreach (StructureLabel label in labels.Values)
                if (label.StructureId == structureId && RelationOf(label) == Relation.Own) count++;
            return count;
        }

        /// <summary>Why the structure can't go at (x, y), as a reason code; "" when it can.</summary>
        public string PlacementProblem(StructureInfo info, float x, float y)
        {
            // The checks run in this order and the first failure is reported, so a low level hides
            // a limit problem.
            if (info == null) return "unknown_structure";
            // Missing player data counts as level too low.
            if (session.Player == null || session.Player.Level < info.MinLevel) return "level_too_low";
            // A MaxPerCharacter of 0 means there is no limit.
            if (info.MaxPerCharacter > 0 && OwnCountHere(info.Id) >= info.MaxPerCharacter) return "structure_limit";
            foreach (Landmark landmark in session.Landmarks)
            {
                double dx = landmark.X - x, dy = landmark.Y - y;
                // Distance is measured to the landmark's edge. With MinDistanceToLandmarks 100 and
                // radius 50, a point 140 from the centre is refused and one 150 away is allowed.
                if (Math.Sqrt(dx * dx + dy * dy) < info.MinDistanceToLandmarks + landmark.Radius) return "too_close_to_landmark";
            }
            foreach (StructureMarker marker in markers.Values)
            {
                double dx = marker.X - x, dy = marker.Y - y;
                // Checked against every known marker whatever its owner, centre to centre, without
                // the other structure's radius.
                if (Math.Sqrt(dx * dx + dy * dy) < info.MinDistanceBetween) return "too_close_to_structure";
            }
            return "";
        }

        public void Place(string structureId, string name, float x, float y)
        {
            // Only sends the request and does not call PlacementProblem; a null name is sent as
            // "", and the outcome arrives through ActionResult.
            session.Shop(new ShopAction { Kind = ShopActionKind.PlaceStructure, StructureId = structureId, NewName = name ?? "", X = x, Y = y });
        }

        public static string ReasonText(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string key = "shopResult." + code;
            // Known codes have their own "shopResult.<code>" text; any other code falls back to a
            // generic refusal that shows the raw code.
            return I18n.Has(key) ? I18n.T(key) : I18n.T("ui.shop.refused", ("reason", code));
        }
    }
}
