/*
 * Draws the game session's world in Unity. Each LateUpdate it shows or hides the world roots
 * according to the session phase and centres an orthographic camera on the own ship. It then
 * reconciles one sprite Visual per moving entity in session.Frame by mark-and-sweep, creating,
 * restyling and destroying visuals as ids appear and vanish. Server coordinates have y pointing
 * down, so ToUnity and ScreenToWorld flip y wherever the two spaces meet. Each Visual carries
 * health bars and a UI Toolkit nameplate; timed effects and floating texts are aged in
 * UpdateEffects, and click hit tests search the current frame. Init must run first, because it
 * creates the roots, markers and session subscriptions that the per-frame methods use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class WorldView
    {
        /// <summary>
        /// Sprite sorting orders per layer, where higher draws on top. Bars (30) and markers (25)
        /// sit above ships (10), and the own ship (12) sits above other ships.
        /// </summary>
        const int OrderBackdrop = -100;
        const int OrderZones = -20;
        const int OrderStation = -10;
        const int OrderPortal = -5;
        const int OrderDrops = 0;
        const int OrderShips = 10;
        const int OrderSelf = 12;
        const int OrderProjectiles = 15;
        const int OrderFx = 20;
        const int OrderMarkers = 25;
        const int OrderBars = 30;
        /// <summary>
        /// ShipSize and NpcSize are fallback drawn sizes in world units, used when the type data
        /// gives neither a visual size nor a collision radius. DroneSize is the fixed size of every
        /// drone.
        /// </summary>
        const float ShipSize = 40f, NpcSize = 32f, DroneSize = 22f, PortalRadius = 46f;
        /// <summary>
        /// ClickRadiusNpc and ClickRadiusShip apply only when the type has no positive collision
        /// radius. ClickCollectRadius bounds the search in CollectableAt.
        /// </summary>
        const float ClickRadiusShip = 28f, ClickRadiusNpc = 40f, ClickRadiusDrone = 36f, ClickCollectRadius = 46f;
        /// <summary>
        /// MoveMarkerSeconds is how long the move ring shrinks and fades after PulseMoveTarget.
        /// </summary>
        const float HitFlashSeconds = 0.12f, DestroyBurstSeconds = 0.45f, MoveMarkerSeconds = 0.55f;

        /// <summary>
        /// Maps a ship type id to the art class used in sprite keys. Unknown ids fall back to
        /// "splinter" in both Appearance and ShipSpriteName.
        /// </summary>
        static readonly Dictionary<string, string> ShipClass = new Dictionary<string, string>
        {
            { "skiff", "splinter" },
            { "courier", "vanguard" },
            { "hauler", "sovereign" },
            { "lancer", "lancer" },
        };

        /// <summary>
        /// Substitute sprite keys for NPCs, consulted only after the derived "npc-..." key fails to
        /// resolve through Shapes.World.
        /// </summary>
        static readonly Dictionary<string, string> NpcArtFallback = new Dictionary<string, string>
        {
            { "npc-rift-warden", "ship-warden-obsidian" },
            { "npc-pirate", "ship-paragon-obsidian" },
            { "npc-freighter", "ship-sovereign-obsidian" },
        };

        GameSession session;
        Camera cam;
        VisualElement labelLayer;
        Transform entityRoot;
        Transform landmarkRoot;
        Transform backdropRoot;
        Transform fxRoot;
        SpriteRenderer targetMarker;
        SpriteRenderer selfMarker;
        SpriteRenderer moveMarker;
        /// <summary>
        /// Camera centre in server coordinates (y down). It keeps its last value while there is no
        /// own ship, so the view stays where it was.
        /// </summary>
        Vector2 cameraPos;
        bool cameraInitialised;

        /// <summary>
        /// Live visuals keyed by entity id. Entries are added and removed only by SyncEntities and
        /// Clear.
        /// </summary>
        readonly Dictionary<ulong, Visual> visuals = new Dictionary<ulong, Visual>();
        /// <summary>
        /// Scratch list of ids to remove, reused every frame, because the dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        readonly List<ulong> stale = new List<ulong>();
        readonly List<Effect> effects = new List<Effect>();
        readonly List<FloatingText> floating = new List<FloatingText>();
        /// <summary>
        /// Each entry is a tile layer, its scroll factor and its wrap period. The period is twice
        /// the tile size because the tiles alternate mirrored.
        /// </summary>
        readonly List<(Transform, float, float)> parallax = new List<(Transform, float, float)>();
        /// <summary>
        /// Transforms rotated every frame at the given speed in degrees per second.
        /// </summary>
        readonly List<(Transform, float)> spinners = new List<(Transform, float)>();
        /// <summary>
        /// Pulsing transforms: minimum scale, maximum scale, angular speed, and the phase offset of
        /// the sine that drives the scale.
        /// </summary>
        readonly List<(Transform, float, float, float, float)> pulsers = new List<(Transform, float, float, float, float)>();
        /// <summary>
        /// Starts well in the past, so the move marker has already expired before the first
        /// PulseMoveTarget.
        /// </summary>
        float moveMarkerStart = -10f;
        /// <summary>
        /// Divides the orthographic size, so a zoom of 2 shows half the height. OnWelcome resets it
        /// from the welcome message.
        /// </summary>
        float zoom = 1f;

        public float Zoom => zoom;

        /// <summary>
        /// Creates the four roots first, because InitFx and BuildBackdrop parent objects to them.
        /// BuildBackdrop must follow InitFx, since it checks whether the nebula material was
        /// created. All three markers start disabled and are later driven by UpdateMarkers.
        /// </summary>
        public void Init(GameSession gameSession, Camera camera, VisualElement worldLabelLayer)
        {
            session = gameSession;
            cam = camera;
            labelLayer = worldLabelLayer;
            entityRoot = NewRoot("Entities");
            landmarkRoot = NewRoot("Landmarks");
            backdropRoot = NewRoot("Backdrop");
            fxRoot = NewRoot("Effects");
            InitFx();
            BuildBackdrop();
            targetMarker = Shapes.NewSprite("TargetMarker", fxRoot, Shapes.Brackets, OrderMarkers, false);
            targetMarker.color = Theme.Accent;
            targetMarker.enabled = false;
            selfMarker = Shapes.NewSprite("SelfMarker", fxRoot, Shapes.Ring(0.05f), OrderMarkers, false);
            selfMarker.color = new Color(1f, 1f, 1f, 0.55f);
            selfMarker.enabled = false;
            moveMarker = Shapes.NewSprite("MoveMarker", fxRoot, Shapes.Ring(0.12f), OrderMarkers, false);
            moveMarker.enabled = false;
            // Welcome rebuilds landmarks and zoom, combat events spawn effects, a respawn plays a
            // ring burst at the own ship, and entering LoggedOut tears down every visual through
            // Clear.
            session.WelcomeReceived += OnWelcome;
            session.CombatEvents += OnCombatEvents;
            session.Respawned += () =>
            {
                if (session.HasSelf)
                    Burst(Pos(session.Self), 30f, 160f, 0.7f, Theme.FxRespawn, Shapes.Ring(0.1f), glowMaterial);
            };
            session.PhaseChanged += () =>
            {
                if (session.Phase == SessionPhase.LoggedOut) Clear();
            };
        }

        /// <summary>
        /// Creates an empty child of this component's transform. Passing false keeps the child's
        /// local transform at identity.
        /// </summary>
        Transform NewRoot(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go.transform;
        }

        /// <summary>
        /// Server space to Unity space with y flipped: server (50, 100) becomes Unity (50, -100,
        /// 0).
        /// </summary>
        public static Vector3 ToUnity(double x, double y) => new Vector3((float)x, -(float)y, 0f);

        static Vector2 Pos(in EntityState e) => new Vector2((float)e.X, (float)e.Y);

        /// <summary>
        /// Converts a server angle in radians to Unity degrees. It is negated because the y flip
        /// reverses the sense of rotation: 0.5 rad becomes about -28.6 degrees.
        /// </summary>
        static float Angle(double rotation) => -(float)rotation * Mathf.Rad2Deg;

        /// <summary>
        /// Inverse of ToUnity for a screen point. The z passed in is the camera's distance to the
        /// z=0 plane, and the result's y is negated back into server space.
        /// </summary>
        public Vector2 ScreenToWorld(Vector2 screen)
        {
            var world = cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, -cam.transform.position.z));
            return new Vector2(world.x, -world.y);
        }

        /// <summary>
        /// The camera is updated first, so entity and label positions are projected through this
        /// frame's camera. Entities sync only while in the world. Structures run either way,
        /// because they hide their own labels when not playing. Markers and effects follow, then
        /// the landmark spinners and pulsers.
        /// </summary>
        void LateUpdate()
        {
            if (session == null) return;
            // Reconnecting counts as in the world, so the scene stays visible during that phase.
            var inWorld = session.Phase == SessionPhase.Playing || session.Phase == SessionPhase.Reconnecting;
            entityRoot.gameObject.SetActive(inWorld);
            landmarkRoot.gameObject.SetActive(inWorld);
            fxRoot.gameObject.SetActive(inWorld);
            UpdateCamera();
            if (inWorld) SyncEntities();
            UpdateStructures(inWorld);
            UpdateMarkers();
            UpdateEffects();
            // Entries whose GameObjects have been destroyed compare equal to null through Unity's
            // overloaded check and are skipped.
            foreach (var (t, speed) in spinners)
                if (t != null) t.Rotate(0f, 0f, speed * Time.deltaTime);
            foreach (var (t, lo, hi, speed, phase) in pulsers)
            {
                if (t == null) continue;
                // The sine is mapped to 0..1 and then to lo..hi. With lo 14 and hi 26 the scale
                // swings between 14 and 26, centred on 20.
                var s = Mathf.Lerp(lo, hi, 0.5f + 0.5f * Mathf.Sin(Time.time * speed + phase));
                t.localScale = new Vector3(s, s, 1f);
            }
        }

        /// <summary>
        /// Follows the own ship in server space and converts to Unity space when placing the
        /// camera, adding the shake offset. The camera's z of -10 keeps it off the z=0 sprite
        /// plane.
        /// </summary>
        void UpdateCamera()
        {
            if (session.HasSelf)
            {
                cameraPos = Pos(session.Self);
                cameraInitialised = true;
            }
            shakeOffset = UpdateShake();
            cam.transform.position = new Vector3(cameraPos.x + shakeOffset.x, -cameraPos.y + shakeOffset.y, -10f);
            // Orthographic size is half the visible height. Zoom is floored at 0.05, so a zero or
            // negative zoom cannot divide by zero or invert the view. For example, a view height
            // of 1080 at zoom 1.5 gives 360.
            cam.orthographicSize = SelbevanApp.WorldViewHeight / 2f / Mathf.Max(0.05f, zoom);

            UpdateBackdropFx();

            // Each layer is placed at cameraPos minus the wrapped offset. On screen it therefore
            // drifts at only factor times the camera speed, and it snaps back by one full period,
            // which is invisible because the pattern repeats every period. Example: factor 0.12,
            // period 4800 and camera x 10000 give offset 1200 and layer x 8800.
            foreach (var (layer, factor, tile) in parallax)
            {
                var wrappedX = Mathf.Repeat(cameraPos.x * factor, tile);
                var wrappedY = Mathf.Repeat(cameraPos.y * factor, tile);
                // y is negated on assignment because cameraPos is in server space.
                layer.position = new Vector3(cameraPos.x - wrappedX, -(cameraPos.y - wrappedY), 0f);
            }
        }

        /// <summary>
        /// Every visual is unmarked, then each entity in the frame marks its visual (creating it if
        /// needed) and updates it. Anything still unmarked afterwards is destroyed in the same
        /// frame its entity left the frame.
        /// </summary>
        void SyncEntities()
        {
            foreach (var v in visuals.Values) v.Seen = false;
            foreach (var entity in session.Frame)
            {
                // Stations and portals are drawn as landmarks, and structures by UpdateStructures,
                // so none of them gets a Visual here.
                if (entity.Kind == EntityKind.Station || entity.Kind == EntityKind.Portal || entity.Kind == EntityKind.Unspecified || entity.Kind == EntityKind.Structure) continue;
                if (!visuals.TryGetValue(entity.Id, out var v))
                {
                    v = CreateVisual(in entity);
                    visuals[entity.Id] = v;
                }
                v.Seen = true;
                UpdateVisual(v, in entity);
            }
            stale.Clear();
            foreach (var kv in visuals) if (!kv.Value.Seen) stale.Add(kv.Key);
            foreach (var id in stale) { DestroyVisual(visuals[id]); visuals.Remove(id); }
        }

        /// <summary>
        /// The sorting order is fixed at creation: the own ship above other craft, projectiles
        /// above ships, drops at 0. The body starts with no sprite; the first UpdateVisual assigns
        /// one because SpriteKey is still null and therefore differs from any key.
        /// </summary>
        Visual CreateVisual(in EntityState entity)
        {
            var v = new Visual { Root = new GameObject($"{entity.Kind} {entity.Id}") };
            v.Root.transform.SetParent(entityRoot, false);
            var order = entity.Id == session.SelfId ? OrderSelf
                : entity.Kind == EntityKind.Projectile ? OrderProjectiles
                : entity.Kind == EntityKind.Resource || entity.Kind == EntityKind.Money || entity.Kind == EntityKind.Lootbox ? OrderDrops : OrderShips;
            v.Body = Shapes.NewSprite("body", v.Root.transform, null, order, false);
            return v;
        }

        /// <summary>
        /// The nameplate lives in the label layer, not under Root, so it is removed separately from
        /// the GameObject.
        /// </summary>
        void DestroyVisual(Visual v)
        {
            if (v.Plate != null) v.Plate.RemoveFromHierarchy();
            Destroy(v.Root);
        }

        /// <summary>
        /// Resolves the sprite key, sprite, drawn size, facing convention and tint from the
        /// session's type tables. If no sprite exists under the chosen key, the key becomes
        /// "#fallback" and a generic triangle (craft) or diamond (other kinds) is used with a
        /// kind-based tint.
        /// </summary>
        void Appearance(in EntityState entity, out string key, out Sprite sprite, out float size, out bool pointsUp, out Color tint)
        {
            pointsUp = true;
            tint = Color.white;
            switch (entity.Kind)
            {
                case EntityKind.Ship:
                    var shipInfo = session.ShipTypeByIndex(entity.ShipType);
                    // Example: ship type "courier" with design variant "obsidian" gives
                    // "ship-vanguard-obsidian". Any other variant gives no suffix.
                    var shipClass = shipInfo != null && ShipClass.TryGetValue(shipInfo.Id, out var asset) ? asset : "splinter";
                    var design = session.DesignByIndex(entity.DesignIndex);
                    var finish = design != null && (design.Variant == "ivory" || design.Variant == "obsidian") ? "-" + design.Variant : "";
                    key = $"ship-{shipClass}{finish}";
                    size = shipInfo != null ? DrawnSize(shipInfo.VisualSize, shipInfo.CollisionRadius, ShipSize) : ShipSize;
                    break;
                case EntityKind.Npc: {
                    var npcKind = session.NpcTypeByIndex(entity.NpcType);
                    var npcType = npcKind != null ? npcKind.Id : "npc.drone";
                    // Strips an "npc." prefix and turns underscores into dashes, so
                    // "npc.rift_warden" becomes "npc-rift-warden".
                    key = $"npc-{(npcType.StartsWith("npc.") ? npcType.Substring(4) : npcType).Replace('_', '-')}";
                    if (Shapes.World(key) == null && NpcArtFallback.TryGetValue(key, out var fallback)) key = fallback;
                    // Rank only scales the fallback size, which is used only when the type has no
                    // visual size or collision radius. Rank 2 gives 32 × 3.2 = 102.4 and rank 1
                    // gives 44.8.
                    size = DrawnSize(npcKind != null ? npcKind.VisualSize : 0, npcKind != null ? npcKind.CollisionRadius : 0,
                        NpcSize * (entity.NpcRank == 2 ? 3.2f : entity.NpcRank == 1 ? 1.4f : 1f));
                    break;
                }
                case EntityKind.Drone:
                    key = "npc-drone"; size = DroneSize;
                    // Friendly drones get a pale blue tint, while hostile ones keep the art's own
                    // colours.
                    tint = session.IsHostile(entity) ? Color.white : new Color(0.75f, 0.9f, 1f);
                    break;
                case EntityKind.Projectile:
                    key = "fx-rocket"; size = 16f;
                    break;
                case EntityKind.Money:
                    key = "item-credit"; size = 16f;
                    break;
                case EntityKind.Lootbox:
                    // "#box" is a sentinel, resolved below to Shapes.Box instead of being looked
                    // up by name.
                    key = "#box"; size = 14f; tint = Theme.Accent;
                    pointsUp = false;
                    break;
                default:
                    key = "item-prisma"; size = 16f;
                    break;
            }
            sprite = key == "#box" ? Shapes.Box : Shapes.World(key);
            if (sprite == null)
            {
                key = "#fallback";
                sprite = entity.Kind == EntityKind.Ship || entity.Kind == EntityKind.Npc || entity.Kind == EntityKind.Drone ? Shapes.Triangle : Shapes.Diamond;
                pointsUp = false;
                tint = entity.Kind == EntityKind.Npc ? Theme.EntityHostile : entity.Kind == EntityKind.Resource ? Theme.EntityResource : Theme.EntityFriendly;
            }
        }

        /// <summary>
        /// Prefers the explicit visual size, then the collision diameter, then the fallback. A
        /// visual size of 0 with radius 18 gives 36.
        /// </summary>
        static float DrawnSize(double visualSize, double collisionRadius, float fallback)
        {
            if (visualSize > 0) return (float)visualSize;
            if (collisionRadius > 0) return (float)collisionRadius * 2f;
            return fallback;
        }

        /// <summary>
        /// Refits the sprite only when its key or size changes, then moves the root, orients craft
        /// and projectiles, and hands off to craft effects, bars and nameplate. A craft with hull 0
        /// hides its body, bars, plate and engine and stops trail emission. Non-craft kinds are
        /// always treated as alive.
        /// </summary>
        void UpdateVisual(Visual v, in EntityState entity)
        {
            Appearance(in entity, out var key, out var sprite, out var size, out var pointsUp, out var tint);
            // Approximately keeps float noise in the size from triggering a refit every frame.
            if (v.SpriteKey != key || !Mathf.Approximately(v.Size, size))
            {
                v.SpriteKey = key;
                v.Size = size;
                v.Body.sprite = sprite;
                Shapes.Fit(v.Body, size);
            }
            // Position stays in server space for hit tests and label placement, while the
            // transform gets the flipped Unity position.
            v.Position = Pos(in entity);
            v.Root.transform.localPosition = ToUnity(entity.X, entity.Y);
            var isCraft = entity.Kind == EntityKind.Ship || entity.Kind == EntityKind.Npc || entity.Kind == EntityKind.Drone;
            var powered = isCraft || entity.Kind == EntityKind.Projectile;
            var aliveForPlate = !isCraft || entity.Hull > 0;
            v.Body.enabled = aliveForPlate;

            // Projectiles face along their velocity and craft along their reported rotation. The
            // 90 degree offset turns up-facing art toward the +x heading that angle 0 means;
            // fallback shapes set pointsUp false to skip it.
            if (entity.Kind == EntityKind.Projectile)
                v.Body.transform.localRotation = Quaternion.Euler(0f, 0f, Angle(Mathf.Atan2((float)entity.Vy, (float)entity.Vx)) - 90f); // els sprites miren en amunt
            else if (isCraft)
                v.Body.transform.localRotation = Quaternion.Euler(0f, 0f, Angle(entity.Rotation) - (pointsUp ? 90f : 0f));
            // Invulnerable craft blink, with alpha oscillating between 0.3 and 0.8 at 6 rad/s.
            if (entity.Invulnerable && isCraft)
                tint.a = 0.55f + 0.25f * Mathf.Sin(Time.time * 6f);
            v.Body.color = tint;

            // Hostility and shield are cached on the Visual because the combat handlers only
            // receive ids.
            v.Hostile = session.IsHostile(in entity);
            v.Shield = entity.Shield;
            UpdateCraftFx(v, in entity, powered, aliveForPlate);
            UpdateBars(v, in entity, isCraft && aliveForPlate);
            UpdatePlate(v, in entity, isCraft && aliveForPlate);
        }

        /// <summary>
        /// Bars appear only for living craft with a positive max hull. Even then they show only
        /// when hull or shield is below its maximum, or when the entity is the current target. All
        /// four renderers are created together, so a null HullBack means none exist yet.
        /// </summary>
        void UpdateBars(Visual v, in EntityState entity, bool craftAlive)
        {
            var showHealth = entity.Hull < entity.MaxHull || (entity.MaxShield > 0 && entity.Shield < entity.MaxShield);
            if (!craftAlive || entity.MaxHull <= 0 || (!showHealth && entity.Id != session.TargetId))
            {
                if (v.HullBack != null)
                    v.ShieldBack.enabled = v.ShieldFill.enabled = v.HullBack.enabled = v.HullFill.enabled = false;
                return;
            }
            if (v.HullBack == null)
            {
                var backColor = new Color(Theme.SurfaceInset.r, Theme.SurfaceInset.g, Theme.SurfaceInset.b, 0.85f);
                v.ShieldBack = Shapes.NewSprite("shieldBack", v.Root.transform, Shapes.White, OrderBars, false);
                v.ShieldFill = Shapes.NewSprite("shield", v.Root.transform, Shapes.White, OrderBars + 1, false);
                v.HullBack = Shapes.NewSprite("hullBack", v.Root.transform, Shapes.White, OrderBars, false);
                v.HullFill = Shapes.NewSprite("hull", v.Root.transform, Shapes.White, OrderBars + 1, false);
                v.ShieldBack.color = v.HullBack.color = backColor;
                v.ShieldFill.color = Theme.VitalShield;
            }
            // Width is 1.3 times the drawn size, capped at 150, and sprites over 160 get thicker
            // bars. Size 40 gives width 52, a hull bar at local y 29, and a shield bar just above
            // it at 33.7.
            var barWidth = Mathf.Min(v.Size * 1.3f, 150f);
            var barHeight = v.Size > 160f ? 5f : 3.2f;
            var hullY = v.Size / 2f + 9f;
            var shieldY = hullY + barHeight + 1.5f;
            // MaxHull is known to be positive here, so the division is defined. Clamp01 covers
            // hull values above the maximum.
            var hullFraction = Mathf.Clamp01((float)entity.Hull / entity.MaxHull);
            Bar(v.HullBack, v.HullFill, barWidth, barHeight, hullY, hullFraction);
            v.HullFill.color = Theme.HullColor(hullFraction);
            var hasShield = entity.MaxShield > 0;
            v.ShieldBack.enabled = v.ShieldFill.enabled = hasShield;
            if (hasShield)
                Bar(v.ShieldBack, v.ShieldFill, barWidth, barHeight, shieldY, Mathf.Clamp01((float)entity.Shield / entity.MaxShield));
        }

        static void Bar(SpriteRenderer back, SpriteRenderer fill, float width, float height, float y, float fraction)
        {
            back.enabled = fill.enabled = true;
            back.transform.localPosition = new Vector3(0f, y, 0f);
            back.transform.localScale = new Vector3(width, height, 1f);
            // El relleno pivota en su borde izquierdo (el escalado nace del centro:
            // desplazado medio ancho a la izquierda y vuelto a estirar para compensar).
            fill.transform.localPosition = new Vector3(-width / 2f + width * fraction / 2f, y, 0f);
            fill.transform.localScale = new Vector3(Mathf.Max(0.001f, width * fraction), height, 1f);
        }

        /// <summary>
        /// Builds nameplate text for living ships with a known identity and for living NPCs of a
        /// known type; in every other case an existing plate is hidden. The Label is created on
        /// first need, ignores pointer picking so clicks pass through to the world, and is
        /// repositioned every frame.
        /// </summary>
        void UpdatePlate(Visual v, in EntityState entity, bool craftAlive)
        {
            string text = null;
            Color color = Theme.TextSecondary;
            if (craftAlive && entity.Kind == EntityKind.Ship
                && session.Identities.TryGetValue(entity.Id, out var id))
            {
                var self = entity.Id == session.SelfId;
                // Only the own ship shows its level. Level 12, clan "ABC", name "Pilot" and ship
                // name "Hawk" give "12  [ABC] Pilot – Hawk".
                var level = self && id.Level > 0 ? $"{id.Level}  " : "";
                var tag = string.IsNullOrEmpty(id.ClanTag) ? "" : $"[{id.ClanTag}] ";
                var ship = string.IsNullOrEmpty(id.ShipDisplayName) ? "" : $" – {id.ShipDisplayName}";
                text = $"{level}{tag}{id.Name}{ship}";
                // GM ships and ships outside the own faction use the danger colour. An empty
                // faction id never counts as friendly.
                var friendly = self || (!string.IsNullOrEmpty(id.FactionId) && id.FactionId == session.OwnFactionId);
                color = id.IsGm || !friendly ? Theme.Danger : Theme.TextPrimary;
            }
            else if (craftAlive && entity.Kind == EntityKind.Npc)
            {
                var npcKind = session.NpcTypeByIndex(entity.NpcType);
                if (npcKind != null)
                {
                    text = $"{(npcKind.Level > 0 ? $"{npcKind.Level}  " : "")}{I18n.Def("npcs", npcKind.NameKey)}";
                    // Rank colours: rank 2 danger, rank 1 warning, any other rank the hostile
                    // entity colour.
                    color = entity.NpcRank == 2 ? Theme.Danger : entity.NpcRank == 1 ? Theme.Warning : Theme.EntityHostile;
                }
            }
            if (text == null)
            {
                if (v.Plate != null) v.Plate.style.display = DisplayStyle.None;
                return;
            }
            if (v.Plate == null)
            {
                v.Plate = new Label { pickingMode = PickingMode.Ignore };
                v.Plate.AddToClassList("nameplate");
                labelLayer.Add(v.Plate);
            }
            v.Plate.style.display = DisplayStyle.Flex;
            // Text is assigned only on change, which skips redundant writes every frame.
            if (v.Plate.text != text) v.Plate.text = text;
            v.Plate.style.color = color;
            // The anchor sits size/2 + 17 units above the sprite centre, because a smaller server
            // y is higher on screen. anchorY 1 puts the label's bottom edge on that point.
            PlaceLabel(v.Plate, v.Position - new Vector2(0f, v.Size / 2f + 17f), 1f);
        }

        /// <summary>
        /// below=true anchors the label's top edge on the point (anchorY 0); false centres it
        /// vertically (0.5).
        /// </summary>
        void PlaceLabel(Label label, Vector2 world, bool below)
        {
            PlaceLabel(label, world, below ? 0f : 0.5f);
        }

        /// <summary>
        /// Projects a server-space point into the label layer's panel and offsets by the label's
        /// resolved size so it is centred horizontally. anchorY sets which fraction of the height
        /// sits on the point. Does nothing until the layer is attached to a panel.
        /// </summary>
        void PlaceLabel(Label label, Vector2 world, float anchorY)
        {
            if (labelLayer.panel == null) return;
            var p = RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(world.x, world.y), cam);
            var width = label.resolvedStyle.width;
            var height = label.resolvedStyle.height;
            if (float.IsNaN(width)) width = 0f;    // abans de la primera distribució
            if (float.IsNaN(height)) height = 0f;
            label.style.left = p.x - width / 2f;
            label.style.top = p.y - height * anchorY;
        }

        /// <summary>
        /// Target brackets follow the targeted entity only while playing and only if it has a
        /// Visual. Structure targets are handled by UpdateStructureMarkers.
        /// </summary>
        void UpdateMarkers()
        {
            var playing = session.Phase == SessionPhase.Playing;
            if (playing && session.TargetId != 0 && visuals.TryGetValue(session.TargetId, out var target))
            {
                targetMarker.enabled = true;
                targetMarker.transform.position = ToUnity(target.Position.x, target.Position.y);
                // Bracket size is 1.5 times the drawn size, at least 48, with a breathing pulse of
                // ±2.
                var size = Mathf.Max(48f, target.Size * 1.5f) + Mathf.Sin(Time.time * 5f) * 2f;
                targetMarker.transform.localScale = new Vector3(size, size, 1f);
                targetMarker.color = Theme.Danger;
            }
            else targetMarker.enabled = false;

            selfMarker.enabled = false;

            // elapsed runs from 0 to 1 over MoveMarkerSeconds while the ring shrinks from 34 to 10
            // units and fades out. At elapsed 0.5 it is 22 units at half alpha.
            var elapsed = (Time.time - moveMarkerStart) / MoveMarkerSeconds;
            moveMarker.enabled = playing && elapsed < 1f;
            if (moveMarker.enabled)
            {
                var s = Mathf.Lerp(34f, 10f, elapsed);
                moveMarker.transform.localScale = new Vector3(s, s, 1f);
                moveMarker.color = new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 1f - elapsed);
            }
        }

        /// <summary>
        /// Uses the type's collision radius, floored at 26, when it is positive. Otherwise NPCs use
        /// 40 scaled by rank (96 for rank 2, 52 for rank 1), drones use 36, and everything else
        /// uses 28.
        /// </summary>
        float ClickRadius(in EntityState entity)
        {
            double physical = 0;
            if (entity.Kind == EntityKind.Npc) physical = session.NpcTypeByIndex(entity.NpcType)?.CollisionRadius ?? 0;
            else if (entity.Kind == EntityKind.Ship) physical = session.ShipTypeByIndex(entity.ShipType)?.CollisionRadius ?? 0;
            if (physical > 0) return Mathf.Max((float)physical, 26f);
            if (entity.Kind == EntityKind.Npc) return ClickRadiusNpc * (entity.NpcRank == 2 ? 2.4f : entity.NpcRank == 1 ? 1.3f : 1f);
            return entity.Kind == EntityKind.Drone ? ClickRadiusDrone : ClickRadiusShip;
        }

        /// <summary>
        /// Same key rule as the ship branch of Appearance, for callers holding a type id rather
        /// than an entity. The variant defaults to empty, which gives no suffix.
        /// </summary>
        public static string ShipSpriteName(string shipTypeId, string variant = "")
        {
            var shipClass = shipTypeId != null && ShipClass.TryGetValue(shipTypeId, out var asset) ? asset : "splinter";
            return "ship-" + shipClass + (variant == "ivory" || variant == "obsidian" ? "-" + variant : "");
        }

        /// <summary>
        /// Panel position of a server-space point. Returns zero until the label layer is attached
        /// to a panel.
        /// </summary>
        public Vector2 WorldToPanel(Vector2 world)
        {
            if (labelLayer.panel == null) return Vector2.zero;
            return RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(world.x, world.y), cam);
        }

        /// <summary>
        /// Both return 0 or null for ids without a Visual, which includes stations, portals and
        /// structures.
        /// </summary>
        public float SizeOf(ulong id) => visuals.TryGetValue(id, out var v) ? v.Size : 0f;

        public Sprite SpriteOf(ulong id) => visuals.TryGetValue(id, out var v) ? v.Body.sprite : null;

        /// <summary>
        /// Restarts the move ring animation at the given server point; UpdateMarkers handles the
        /// shrinking and fading.
        /// </summary>
        public void PulseMoveTarget(Vector2 world)
        {
            moveMarkerStart = Time.time;
            moveMarker.transform.position = ToUnity(world.x, world.y);
        }

        /// <summary>
        /// Returns the id of the nearest hostile entity whose click radius contains the point, or 0
        /// if there is none. On an exact distance tie, the earlier entity in the frame wins.
        /// </summary>
        public ulong HostileAt(Vector2 world)
        {
            ulong found = 0;
            var best = float.MaxValue;
            foreach (var entity in session.Frame)
            {
                if (!session.IsHostile(in entity)) continue;
                var radius = ClickRadius(in entity);
                var distance = (Pos(in entity) - world).magnitude;
                if (distance > radius || distance >= best) continue;
                best = distance;
                found = entity.Id;
            }
            return found;
        }

        /// <summary>
        /// Finds the nearest collectable within 46 units. Returns true exactly when best was
        /// lowered; otherwise found stays default.
        /// </summary>
        public bool CollectableAt(Vector2 world, out EntityState found)
        {
            found = default;
            var best = float.MaxValue;
            foreach (var entity in session.Frame)
            {
                if (!GameSession.IsCollectable(entity.Kind)) continue;
                var distance = (Pos(in entity) - world).magnitude;
                if (distance > ClickCollectRadius || distance >= best) continue;
                best = distance;
                found = entity;
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Ages every effect and floating text from its start time, walking backwards so RemoveAt
        /// does not skip elements. An effect is destroyed once t reaches 1, and its alpha fades
        /// linearly from the stored colour until then.
        /// </summary>
        void UpdateEffects()
        {
            for (var i = effects.Count - 1; i >= 0; i--)
            {
                var fx = effects[i];
                var t = (Time.time - fx.Start) / fx.Duration;
                if (t >= 1f) { Destroy(fx.Go); effects.RemoveAt(i); continue; }
                // Beams keep their length and thin to 30% of their width by the end.
                if (fx.IsBeam)
                    fx.Go.transform.localScale = new Vector3(fx.BeamScale.x, fx.BeamScale.y * (1f - t * 0.7f), 1f);
                // A negative FromScale marks effects that are not scaled uniformly, such as beams.
                if (fx.FromScale >= 0f)
                {
                    // Ease-out curve: at t 0.5 the scale is already 0.75 of the way to ToScale.
                    var scaleCurve = 1f - (1f - t) * (1f - t);
                    var scale = Mathf.Lerp(fx.FromScale, fx.ToScale, scaleCurve);
                    fx.Go.transform.localScale = new Vector3(scale, scale, 1f);
                }
                var color = fx.Color;
                color.a *= 1f - t;
                fx.Renderer.color = color;
            }
            for (var i = floating.Count - 1; i >= 0; i--)
            {
                var ft = floating[i];
                // Floating texts live 0.9 s, fade as 1 − t², and rise from 24 to 54 units above
                // their point.
                var t = (Time.time - ft.Start) / 0.9f;
                if (t >= 1f) { ft.Label.RemoveFromHierarchy(); floating.RemoveAt(i); continue; }
                ft.Label.style.opacity = 1f - t * t;
                PlaceLabel(ft.Label, ft.World + new Vector2(0f, -24f - t * 30f), false);
            }
        }

        /// <summary>
        /// Runs when the phase becomes LoggedOut. It destroys structures, entity visuals, active
        /// effects, floating labels and landmark objects, and empties the spinner list.
        /// </summary>
        void Clear()
        {
            ClearStructures();
            foreach (var v in visuals.Values) DestroyVisual(v);
            visuals.Clear();
            foreach (var fx in effects) Destroy(fx.Go);
            effects.Clear();
            foreach (var ft in floating) ft.Label.RemoveFromHierarchy();
            floating.Clear();
            foreach (Transform child in landmarkRoot) Destroy(child.gameObject);
            spinners.Clear();
        }

        /// <summary>
        /// Per-entity view state. Root owns the body, bars, trail, engine and halo as children,
        /// while Plate lives in the label layer. SpriteKey and Size cache the last applied
        /// appearance, Seen is the sweep mark, and LastPosition lets UpdateCraftFx detect jumps.
        /// </summary>
        class Visual
        {
            public GameObject Root;
            public SpriteRenderer Body;
            public SpriteRenderer HullBack, HullFill, ShieldBack, ShieldFill;
            public Label Plate;
            public string SpriteKey;
            public float Size;
            public bool Seen, Hostile;
            public Vector2 Position, LastPosition;
            public int Shield;
            public TrailRenderer Trail;
            public SpriteRenderer Engine;
            public SpriteRenderer Halo;
        }

        /// <summary>
        /// A timed sprite effect lasting Duration seconds from Start. FromScale and ToScale are
        /// uniform scale endpoints (a FromScale of -1 disables scaling), and beams keep BeamScale
        /// as their base size.
        /// </summary>
        class Effect
        {
            public GameObject Go;
            public SpriteRenderer Renderer;
            public float Start, Duration, FromScale, ToScale;
            public Color Color;
            public bool IsBeam;
            public Vector3 BeamScale;
        }

        /// <summary>
        /// A damage or message label anchored at a server-space point and aged by UpdateEffects.
        /// </summary>
        class FloatingText
        {
            public Label Label;
            public Vector2 World;
            public float Start;
        }
    }
}
