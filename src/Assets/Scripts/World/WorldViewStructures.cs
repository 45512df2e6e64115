/*
 * Renders player-built structures, territory circles and the placement preview on top of the main
 * world view. UpdateStructures, called from LateUpdate, creates roots and markers on first use. It
 * then mark-and-sweeps one StructureVisual per Structure entity in the frame, styled from
 * StructureStore labels and info, and updates territories and the target and selection markers.
 * Combat events are handled a second time here so turrets aim and hits on structures show effects.
 * The placement preview must be refreshed by SetPlacementPreview every frame: it hides once more
 * than one frame passes without a call, and its rings come from a pool reused on each call.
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
        /// Territories draw beneath the sector zones and turret ranges between stations and
        /// portals. Structures sit among drops and ships, and the preview sits above combat
        /// effects.
        /// </summary>
        const int OrderTerritory = -22;
        const int OrderStructureRange = -7;
        const int OrderStructure = 3;
        const int OrderPreview = 22;
        /// <summary>
        /// The fallback radius is used when neither the entity nor the structure info gives one.
        /// Clicks accept at least 30 units even on smaller structures.
        /// </summary>
        const float StructureFallbackRadius = 40f;
        const float StructureClickRadius = 30f;

        readonly Dictionary<ulong, StructureVisual> structureVisuals = new Dictionary<ulong, StructureVisual>();
        readonly List<ulong> structureStale = new List<ulong>();
        readonly List<TerritoryVisual> territoryVisuals = new List<TerritoryVisual>();
        readonly List<SpriteRenderer> previewRings = new List<SpriteRenderer>();
        /// <summary>
        /// Sentinel meaning the territories have not been styled yet.
        /// </summary>
        int territoryRevision = -1;
        /// <summary>
        /// Frame of the last SetPlacementPreview call; -10 keeps the preview hidden.
        /// </summary>
        int previewFrame = -10;
        string territoryStyleKey = "";

        StructureStore structureStore;
        Transform structureRoot, territoryRoot, previewRoot;
        SpriteRenderer structureTargetMarker, structureSelectMarker, previewGhost, previewRim;
        /// <summary>
        /// The welcome object the territory visuals were built from, compared by reference to
        /// detect a new one.
        /// </summary>
        Welcome territoryWelcome;
        /// <summary>
        /// Number of pooled preview rings handed out during the current SetPlacementPreview call.
        /// </summary>
        int previewRingsUsed;
        /// <summary>
        /// Structure id set by HighlightStructure; 0 means none.
        /// </summary>
        ulong highlightedStructure;

        /// <summary>
        /// Runs its body once, using structureStore as the initialised flag. OnStructureCombat is
        /// therefore subscribed exactly once.
        /// </summary>
        void EnsureStructures()
        {
            if (structureStore != null) return;
            structureStore = StructureStore.Get(session);
            structureRoot = NewRoot("Structures");
            territoryRoot = NewRoot("Territories");
            previewRoot = NewRoot("PlacementPreview");
            structureTargetMarker = Shapes.NewSprite("StructureTarget", fxRoot, Shapes.Brackets, OrderMarkers, false);
            structureTargetMarker.color = Theme.Danger;
            structureTargetMarker.enabled = false;
            structureSelectMarker = Shapes.NewSprite("StructureSelect", fxRoot, Shapes.Ring(0.05f), OrderMarkers, false);
            structureSelectMarker.enabled = false;
            session.CombatEvents += OnStructureCombat;
        }

        public void UpdateStructures(bool playing)
        {
            EnsureStructures();
            structureRoot.gameObject.SetActive(playing);
            territoryRoot.gameObject.SetActive(playing);
            // The preview stays visible on the frame of the call and the one after, so a caller
            // updating every frame keeps it up without flicker.
            var hasPreview = playing && Time.frameCount - previewFrame <= 1;
            previewRoot.gameObject.SetActive(hasPreview);
            // Outside play, labels are hidden rather than destroyed, so structures come back
            // intact when play resumes.
            if (!playing)
            {
                foreach (var v in structureVisuals.Values)
                    if (v.Plate != null) v.Plate.style.display = DisplayStyle.None;
                foreach (var v in territoryVisuals) v.Label.style.display = DisplayStyle.None;
                structureTargetMarker.enabled = structureSelectMarker.enabled = false;
                return;
            }
            SyncStructures();
            UpdateTerritories();
            UpdateStructureMarkers();
        }

        /// <summary>
        /// Also resets the territory cache, so the next UpdateTerritories rebuilds it. The root
        /// null check covers a call made before EnsureStructures has run.
        /// </summary>
        public void ClearStructures()
        {
            foreach (var v in structureVisuals.Values) DestroyStructure(v);
            structureVisuals.Clear();
            foreach (var v in territoryVisuals) v.Label.RemoveFromHierarchy();
            territoryVisuals.Clear();
            if (territoryRoot != null)
                foreach (Transform child in territoryRoot) Destroy(child.gameObject);
            territoryWelcome = null;
            territoryRevision = -1;
            highlightedStructure = 0;
        }

        /// <summary>
        /// Returns the nearest non-wreck structure whose radius (at least 30) contains the point,
        /// or 0.
        /// </summary>
        public ulong StructureAt(Vector2 world)
        {
            ulong found = 0;
            var best = float.MaxValue;
            foreach (var kv in structureVisuals)
            {
                var v = kv.Value;
                if (v.Wreck) continue;
                var distance = (v.Position - world).magnitude;
                var radius = Mathf.Max(v.Radius, StructureClickRadius);
                if (distance > radius || distance >= best) continue;
                best = distance;
                found = kv.Key;
            }
            return found;
        }

        /// <summary>
        /// Position and radius of a structure's visual. Returns false with zeroed outputs if the id
        /// has none.
        /// </summary>
        public bool TryStructure(ulong id, out Vector2 position, out float radius)
        {
            if (structureVisuals.TryGetValue(id, out var v))
            {
                position = v.Position;
                radius = v.Radius;
                return true;
            }
            position = default;
            radius = 0f;
            return false;
        }

        public void HighlightStructure(ulong id) => highlightedStructure = id;

        /// <summary>
        /// Same mark-and-sweep as SyncEntities, limited to the Structure entities that SyncEntities
        /// skips.
        /// </summary>
        void SyncStructures()
        {
            foreach (var v in structureVisuals.Values) v.Seen = false;
            foreach (var e in session.Frame)
            {
                if (e.Kind != EntityKind.Structure) continue;
                if (!structureVisuals.TryGetValue(e.Id, out var v))
                {
                    v = new StructureVisual { Root = new GameObject($"Structure {e.Id}") };
                    v.Root.transform.SetParent(structureRoot, false);
                    structureVisuals[e.Id] = v;
                }
                v.Seen = true;
                UpdateStructure(v, in e);
            }
            structureStale.Clear();
            foreach (var kv in structureVisuals)
                if (!kv.Value.Seen) structureStale.Add(kv.Key);
            foreach (var id in structureStale)
            {
                DestroyStructure(structureVisuals[id]);
                structureVisuals.Remove(id);
            }
        }

        /// <summary>
        /// The plate lives in the label layer, outside Root, so it is removed explicitly.
        /// </summary>
        void DestroyStructure(StructureVisual v)
        {
            v.Plate?.RemoveFromHierarchy();
            Destroy(v.Root);
        }

        void UpdateStructure(StructureVisual v, in EntityState e)
        {
            // The store id comes from the structure's label, else its marker, else is empty. It
            // selects the info record and the kind, and unknown kinds draw as beacons.
            structureStore.TryLabel(e.Id, out var label);
            string id = label != null ? label.StructureId
                : structureStore.TryMarker(e.Id, out var marker) ? marker.StructureId : "";
            var info = structureStore.Info(id);
            var kind = info != null && (info.Kind == "mining_rig" || info.Kind == "turret") ? info.Kind : "beacon";
            // Radius priority: the entity's Amount when positive, then the info radius, then 40.
            var radius = e.Amount > 0 ? e.Amount : info != null && info.Radius > 0 ? (float)info.Radius : StructureFallbackRadius;
            // The shape is rebuilt only when kind or radius changes; otherwise the existing
            // sprites are only recoloured below.
            if (v.Kind != kind || !Mathf.Approximately(v.Radius, radius)) BuildStructureShape(v, kind, radius, info);
            v.Position = Pos(in e);
            v.Root.transform.localPosition = ToUnity(e.X, e.Y);
            // A wreck is a structure with hull tracking whose hull has reached 0. Structures
            // without a max hull are never wrecks.
            v.Wreck = e.MaxHull > 0 && e.Hull <= 0;

            // Crest colour: own structures use the primary text colour, clan structures the
            // friendly colour, and others and unlabelled ones the platform colour.
            var relation = structureStore.RelationOf(label);
            var crestColor = label == null ? Theme.EntityPlatform
                : relation == StructureStore.Relation.Own ? Theme.TextPrimary
                : relation == StructureStore.Relation.Clan ? Theme.EntityFriendly
                : Theme.EntityPlatform;
            var decaying = StructureStore.IsDecaying(label);
            var span = radius * 2f;
            var t = Time.time;
            // Per-structure phase (0..10), so neighbouring structures do not pulse in step.
            var phase = (float)(e.Id % 11);
            if (v.Wreck)
            {
                var wreck = new Color(0.32f, 0.33f, 0.36f, 0.6f);
                v.Base.color = new Color(0.05f, 0.06f, 0.08f, 0.7f);
                v.Rim.color = v.Core.color = wreck;
                if (v.Accent != null) v.Accent.enabled = false;
                v.Glow.enabled = false;
                if (v.Range != null) v.Range.enabled = false;
            }
            else
            {
                v.Base.color = new Color(0.06f, 0.08f, 0.12f, 0.95f);
                // Decaying rims blend 20% to 100% toward the warning colour at 3 rad/s.
                v.Rim.color = decaying ? Color.Lerp(crestColor, Theme.Warning, 0.6f + 0.4f * Mathf.Sin(t * 3f)) : crestColor;
                var glowColor = crestColor;
                // A crest colour that parses as an HTML colour overrides the glow tint; unparsable
                // strings keep the crest colour.
                if (label != null && label.CrestColor.Length > 0 && ColorUtility.TryParseHtmlString(label.CrestColor, out var c))
                    glowColor = c;
                v.Glow.enabled = true;
                // The glow spans 1.45 to 1.95 times the diameter.
                var glowScale = span * (1.7f + 0.25f * Mathf.Sin(t * 1.4f + phase));
                v.Glow.transform.localScale = new Vector3(glowScale, glowScale, 1f);
                v.Glow.color = new Color(glowColor.r, glowColor.g, glowColor.b, decaying ? 0.14f : 0.3f);
                switch (kind)
                {
                    case "mining_rig":
                    {
                        // A rig counts as producing when it is labelled, not decaying, assigned a
                        // resource and not full. Only then does its drill ring turn, at 40 degrees
                        // per second.
                        var producing = label != null && !decaying && label.StoreResourceId.Length > 0
                            && label.StoreUnits < label.StoreCapacity;
                        var resource = label != null ? session.Resource(label.StoreResourceId) : null;
                        v.Core.color = resource != null ? Theme.Token(resource.ColorToken) : crestColor;
                        v.Accent.enabled = true;
                        v.Accent.color = new Color(crestColor.r, crestColor.g, crestColor.b, 0.85f);
                        if (producing) v.Accent.transform.Rotate(0f, 0f, -40f * Time.deltaTime);
                        break;
                    }
                    case "turret":
                    {
                        // A dry turret has ammo capacity but no ammo, which dims its barrel and
                        // range ring.
                        var dry = label != null && label.AmmoCapacity > 0 && label.AmmoCount <= 0;
                        v.Core.color = Theme.SurfaceOverlay;
                        v.Accent.enabled = true;
                        v.Accent.color = dry ? new Color(crestColor.r, crestColor.g, crestColor.b, 0.45f) : crestColor;
                        // Idle turrets sweep at 0.35 rad/s. For 1.5 s after a shot,
                        // OnStructureCombat holds the aim toward the target.
                        if (t > v.AimUntil) v.AimAngle += 0.35f * Time.deltaTime;
                        v.Aim.localRotation = Quaternion.Euler(0f, 0f, Angle(v.AimAngle));
                        if (v.Range != null)
                        {
                            var foreign = relation == StructureStore.Relation.Foreign;
                            var tint = foreign ? Theme.Danger : crestColor;
                            v.Range.enabled = true;
                            v.Range.color = new Color(tint.r, tint.g, tint.b, dry ? 0.1f : foreign ? 0.34f : 0.22f);
                        }
                        break;
                    }
                    default:
                    {
                        v.Core.color = crestColor;
                        // The beacon ping expands from 0.5 to 2.4 times the diameter while fading
                        // out, repeating about every 2.4 s (1 / 0.42). It is hidden while
                        // decaying.
                        var expand = Mathf.Repeat(t * 0.42f + phase * 0.09f, 1f);
                        var ringScale = Mathf.Lerp(span * 0.5f, span * 2.4f, expand);
                        v.Accent.enabled = !decaying;
                        v.Accent.transform.localScale = new Vector3(ringScale, ringScale, 1f);
                        v.Accent.color = new Color(glowColor.r, glowColor.g, glowColor.b, 0.55f * (1f - expand));
                        break;
                    }
                }
            }
            UpdateStructureBars(v, in e, label, relation);
            UpdateStructurePlate(v, label, info, relation);
        }

        /// <summary>
        /// Replaces the whole shape subtree. Glow, base disc and rim are common to all kinds. A
        /// mining rig adds a dashed drill ring and a box core turned 45°. A turret adds a disc
        /// core, a barrel under Aim and an optional dashed range ring. A beacon adds a diamond core
        /// and a glowing ping ring. Aim and Range are nulled first so references from a former
        /// turret are not reused.
        /// </summary>
        void BuildStructureShape(StructureVisual v, string kind, float radius, StructureInfo info)
        {
            if (v.Shape != null) Destroy(v.Shape.gameObject);
            v.Kind = kind;
            v.Radius = radius;
            v.Aim = null;
            v.Range = null;
            var shape = new GameObject("shape").transform;
            shape.SetParent(v.Root.transform, false);
            v.Shape = shape;
            var span = radius * 2f;
            v.Glow = Shapes.NewSprite("glow", shape, Shapes.Glow, OrderStructure - 1, true);
            v.Glow.sharedMaterial = glowMaterial;
            v.Base = Shapes.NewSprite("base", shape, Shapes.Disc, OrderStructure, false);
            v.Base.transform.localScale = new Vector3(span, span, 1f);
            v.Rim = Shapes.NewSprite("rim", shape, Shapes.Ring(0.1f), OrderStructure + 1, false);
            v.Rim.transform.localScale = new Vector3(span, span, 1f);
            switch (kind)
            {
                case "mining_rig":
                    v.Accent = Shapes.NewSprite("drill", shape, Shapes.DashedRing(0.25f, 6), OrderStructure + 2, false);
                    v.Accent.transform.localScale = new Vector3(span * 0.78f, span * 0.78f, 1f);
                    v.Core = Shapes.NewSprite("core", shape, Shapes.Box, OrderStructure + 3, false);
                    v.Core.transform.localScale = new Vector3(span * 0.3f, span * 0.3f, 1f);
                    v.Core.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                    break;
                case "turret":
                    v.Core = Shapes.NewSprite("core", shape, Shapes.Disc, OrderStructure + 2, false);
                    v.Core.transform.localScale = new Vector3(span * 0.6f, span * 0.6f, 1f);
                    v.Aim = new GameObject("aim").transform;
                    v.Aim.SetParent(shape, false);
                    v.Accent = Shapes.NewSprite("barrel", v.Aim, Shapes.Triangle, OrderStructure + 3, false);
                    // The barrel is offset along +x so that at rotation 0 it points along the aim
                    // angle.
                    v.Accent.transform.localPosition = new Vector3(span * 0.16f, 0f, 0f);
                    v.Accent.transform.localScale = new Vector3(span * 0.62f, span * 0.62f, 1f);
                    if (info != null && info.Range > 0)
                    {
                        v.Range = Shapes.NewSprite("range", shape, Shapes.DashedRing(0.008f, 72), OrderStructureRange, false);
                        var diameter = (float)info.Range * 2f;
                        v.Range.transform.localScale = new Vector3(diameter, diameter, 1f);
                    }
                    break;
                default:
                    v.Core = Shapes.NewSprite("core", shape, Shapes.Diamond, OrderStructure + 2, false);
                    v.Core.transform.localScale = new Vector3(span * 0.52f, span * 0.52f, 1f);
                    v.Accent = Shapes.NewSprite("ping", shape, Shapes.Ring(0.05f), OrderStructure - 1, true);
                    v.Accent.sharedMaterial = glowMaterial;
                    break;
            }
        }

        /// <summary>
        /// The hull bar shows when damaged, targeted or highlighted. A second bar for stock or ammo
        /// stacks above it, but only for viewers who are not foreign to the structure.
        /// </summary>
        void UpdateStructureBars(StructureVisual v, in EntityState e, StructureLabel label, StructureStore.Relation relation)
        {
            var hullVisible = !v.Wreck && e.MaxHull > 0 && (e.Hull < e.MaxHull || e.Id == session.TargetId || e.Id == highlightedStructure);
            var barWidth = Mathf.Max(34f, v.Radius * 1.5f);
            const float barHeight = 3.2f;
            // Bars start 9 units above the disc. When the hull bar is shown, the next bar moves up
            // by its height plus 1.5.
            var hullY = v.Radius + 9f;
            if (hullVisible)
            {
                if (v.HullBack == null) StructureBar(v, out v.HullBack, out v.HullFill);
                var fraction = Mathf.Clamp01((float)e.Hull / e.MaxHull);
                Bar(v.HullBack, v.HullFill, barWidth, barHeight, hullY, fraction);
                v.HullFill.color = Theme.HullColor(fraction);
                hullY += barHeight + 1.5f;
            }
            else if (v.HullBack != null) v.HullBack.enabled = v.HullFill.enabled = false;

            // La segona barra, per a propietaris i col·legues: mina = stock, torreta = munició.
            var capacity = label == null ? 0 : label.StoreCapacity > 0 ? label.StoreCapacity : label.AmmoCapacity;
            if (v.Wreck || capacity <= 0 || relation == StructureStore.Relation.Foreign)
            {
                if (v.FillBack != null) v.FillBack.enabled = v.FillFill.enabled = false;
                return;
            }
            if (v.FillBack == null) StructureBar(v, out v.FillBack, out v.FillFill);
            var stocked = label.StoreCapacity > 0;
            // Store stock takes precedence over ammo, matching how capacity was chosen above.
            var fill = Mathf.Clamp01((float)(stocked ? label.StoreUnits : label.AmmoCount) / capacity);
            Bar(v.FillBack, v.FillFill, barWidth, barHeight, hullY, fill);
            // A full store turns the accent colour, otherwise cargo. Ammo at or below 20% turns
            // danger, e.g. 4 of 20 is 0.2.
            v.FillFill.color = stocked
                ? (fill >= 1f ? Theme.Accent : Theme.ValueCargo)
                : fill <= 0.2f ? Theme.Danger : Theme.TextSecondary;
        }

        /// <summary>
        /// Creates one back and fill pair as children of Root; the caller sets the fill colour each
        /// frame.
        /// </summary>
        void StructureBar(StructureVisual v, out SpriteRenderer back, out SpriteRenderer fill)
        {
            back = Shapes.NewSprite("barBack", v.Root.transform, Shapes.White, OrderBars, false);
            fill = Shapes.NewSprite("bar", v.Root.transform, Shapes.White, OrderBars + 1, false);
            back.color = new Color(Theme.SurfaceInset.r, Theme.SurfaceInset.g, Theme.SurfaceInset.b, 0.85f);
        }

        /// <summary>
        /// Returns the first matching status in priority order: decaying, then out of ammo (muted
        /// for foreign viewers). For non-foreign viewers it continues with upkeep due, low ammo,
        /// idle rig and full store. The colour defaults to warning.
        /// </summary>
        string StructureStatus(StructureLabel label, StructureStore.Relation relation, out Color color)
        {
            color = Theme.Warning;
            if (label == null) return "";
            if (StructureStore.IsDecaying(label)) { color = Theme.Danger; return I18n.T("structureState.decaying"); }
            if (label.AmmoCapacity > 0 && label.AmmoCount <= 0)
            { color = relation == StructureStore.Relation.Foreign ? Theme.TextMuted : Theme.Danger; return I18n.T("ui.struct.ammoEmpty"); }
            if (relation == StructureStore.Relation.Foreign) return "";
            if (label.UpkeepDueMoney > 0) return I18n.T("ui.struct.upkeepDueShort", ("amount", I18n.Number(label.UpkeepDueMoney)));
            // Low ammo means at most a fifth of capacity, tested in integers: 4 of 20 qualifies
            // because 4 × 5 = 20.
            if (label.AmmoCapacity > 0 && label.AmmoCount * 5 <= label.AmmoCapacity) return I18n.T("ui.struct.ammoLow");
            if (label.StoreCapacity > 0 && label.StoreResourceId.Length == 0) return I18n.T("ui.struct.idle");
            if (label.StoreCapacity > 0 && label.StoreUnits >= label.StoreCapacity) return I18n.T("ui.struct.storeFull");
            return "";
        }

        /// <summary>
        /// Plates exist only for labelled, intact structures. The element tree is built once. A
        /// signature of all displayed fields gates the text and style writes, and the crest swatch
        /// is rebuilt only when its shape or colour changes.
        /// </summary>
        void UpdateStructurePlate(StructureVisual v, StructureLabel label, StructureInfo info, StructureStore.Relation relation)
        {
            if (v.Wreck || label == null) { if (v.Plate != null) v.Plate.style.display = DisplayStyle.None; return; }
            if (v.Plate == null)
            {
                v.Plate = new VisualElement { pickingMode = PickingMode.Ignore };
                v.Plate.AddToClassList("s-plate");
                var head = new VisualElement { pickingMode = PickingMode.Ignore };
                head.AddToClassList("s-plate__head");
                v.Plate.Add(head);
                v.CrestSlot = new VisualElement { pickingMode = PickingMode.Ignore };
                head.Add(v.CrestSlot);
                v.Name = new Label { pickingMode = PickingMode.Ignore };
                v.Name.AddToClassList("s-plate__name");
                head.Add(v.Name);
                v.Sub = new Label { pickingMode = PickingMode.Ignore };
                v.Sub.AddToClassList("s-plate__sub");
                v.Plate.Add(v.Sub);
                v.Status = new Label { pickingMode = PickingMode.Ignore };
                v.Status.AddToClassList("s-plate__status");
                v.Plate.Add(v.Status);
                labelLayer.Add(v.Plate);
            }
            v.Plate.style.display = DisplayStyle.Flex;
            var type = structureStore.TypeName(label.StructureId);
            var title = label.Name.Length > 0 ? label.Name : type;
            var sub = label.OwnerName.Length > 0 ? $"{type}  ·  {label.OwnerName}" : type;
            var status = StructureStatus(label, relation, out var statusColor);
            var crest = label.CrestShape.Length > 0 && label.CrestColor.Length > 0
                ? $"{label.CrestShape}|{label.CrestColor}" : "";
            // Relation is part of the signature because it changes the name colour even when the
            // texts stay the same.
            var signature = $"{title}\n{sub}\n{status}\n{crest}\n{(int)relation}";
            if (signature != v.PlateSignature)
            {
                v.PlateSignature = signature;
                v.Name.text = title;
                v.Name.style.color = relation == StructureStore.Relation.Foreign ? Theme.TextSecondary : Theme.TextPrimary;
                v.Sub.text = sub;
                v.Status.text = status;
                v.Status.style.display = status.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                v.Status.style.color = statusColor;
                if (crest != v.CrestKey)
                {
                    v.CrestKey = crest;
                    v.CrestSlot.Clear();
                    if (crest.Length > 0)
                        v.CrestSlot.Add(new CrestSwatch(label.CrestShape, label.CrestColor, 11f) { style = { marginRight = 5f } });
                }
            }
            if (labelLayer.panel == null) return;
            // Anchored radius + 8 units further along server y, which ToUnity maps to just below
            // the disc on screen.
            var top = RuntimePanelUtils.CameraTransformWorldToPanel(labelLayer.panel, ToUnity(v.Position.x, v.Position.y + v.Radius + 8f), cam);
            v.Plate.style.left = top.x;
            v.Plate.style.top = top.y;
        }

        /// <summary>
        /// Brackets on a targeted structure scale with 2.5 times its radius (at least 48). The
        /// white selection ring marks a highlighted structure unless it is the target or a wreck.
        /// </summary>
        void UpdateStructureMarkers()
        {
            if (session.Phase == SessionPhase.Playing && session.TargetId != 0
                && structureVisuals.TryGetValue(session.TargetId, out var target))
            {
                structureTargetMarker.enabled = true;
                structureTargetMarker.transform.position = ToUnity(target.Position.x, target.Position.y);
                var size = Mathf.Max(48f, target.Radius * 2.5f) + Mathf.Sin(Time.time * 5f) * 2f;
                structureTargetMarker.transform.localScale = new Vector3(size, size, 1f);
            }
            else structureTargetMarker.enabled = false;

            if (highlightedStructure != 0 && highlightedStructure != session.TargetId
                && structureVisuals.TryGetValue(highlightedStructure, out var sel) && !sel.Wreck)
            {
                structureSelectMarker.enabled = true;
                structureSelectMarker.transform.position = ToUnity(sel.Position.x, sel.Position.y);
                var ring = sel.Radius * 2.7f;
                structureSelectMarker.transform.localScale = new Vector3(ring, ring, 1f);
                structureSelectMarker.color = new Color(1f, 1f, 1f, 0.42f);
            }
            else structureSelectMarker.enabled = false;
        }

        /// <summary>
        /// Runs alongside OnCombatEvents on the same batches. A shooting structure turns its aim
        /// toward the target's visual for 1.5 s. A structure that is hit gets a beam, burst, sparks
        /// and damage number, and a destroyed one explodes.
        /// </summary>
        void OnStructureCombat(IList<CombatEvent> events)
        {
            foreach (var ev in events)
            {
                if (ev.Kind == CombatEventKind.Hit)
                {
                    if (structureVisuals.TryGetValue(ev.SourceEntityId, out var shooter))
                    {
                        Vector2 aimAt;
                        // A target with neither kind of visual leaves the aim unchanged and skips
                        // the rest of this event.
                        if (visuals.TryGetValue(ev.TargetEntityId, out var craft)) aimAt = craft.Position;
                        else if (structureVisuals.TryGetValue(ev.TargetEntityId, out var building)) aimAt = building.Position;
                        else continue;
                        shooter.AimAngle = Mathf.Atan2(aimAt.y - shooter.Position.y, aimAt.x - shooter.Position.x);
                        shooter.AimUntil = Time.time + 1.5f;
                    }
                    if (structureVisuals.TryGetValue(ev.TargetEntityId, out var target))
                    {
                        var from = visuals.TryGetValue(ev.SourceEntityId, out var source)
                            ? source.Position : new Vector2((float)ev.SourceX, (float)ev.SourceY);
                        var beam = ev.SourceEntityId == session.SelfId
                            ? new Color(1f, 0.82f, 0.45f) : new Color(1f, 0.3f, 0.35f);
                        // The impact lands within 35% of the radius from the centre.
                        var impact = target.Position + UnityEngine.Random.insideUnitCircle * target.Radius * 0.35f;
                        if (ev.SourceEntityId != 0 && Vector2.SqrMagnitude(from - target.Position) > 1f && !IsProjectileCause(ev.CauseId))
                        {
                            Beam(from, impact, beam);
                            Burst(from, 6f, 22f, 0.09f, beam, Shapes.Glow, glowMaterial);
                        }
                        Burst(impact, 10f, 34f, 0.12f, Theme.FxHit, Shapes.Glow, glowMaterial);
                        EmitSparks(impact, (impact - from).normalized, beam, 7);
                        if (ev.Damage > 0 && Gfx.DamageNumbers) Float(target.Position, ev.Damage.ToString(), Theme.FxHit);
                    }
                }
                else if (ev.Kind == CombatEventKind.Destroyed && structureVisuals.TryGetValue(ev.SourceEntityId, out var dead))
                {
                    // Radius 40 gives size 128 and a shake factor of 1.6 from size / 80.
                    var size = Mathf.Max(90f, dead.Radius * 3.2f);
                    Explode(dead.Position, size);
                    var distance = session.HasSelf ? (dead.Position - Pos(session.Self)).magnitude : 9999f;
                    Shake(Mathf.Lerp(9f, 0f, Mathf.InverseLerp(100f, 900f, distance)) * Mathf.Clamp(size / 80f, 0.8f, 2.2f));
                }
            }
        }

        /// <summary>
        /// Rebuilds territory circles and labels when the session's welcome object changes.
        /// Restyles them when the store revision, own clan tag or locale changes. Every frame it
        /// moves each label to the point on its circle facing the camera.
        /// </summary>
        void UpdateTerritories()
        {
            var welcome = session.Welcome;
            if (welcome == null) return;
            if (!ReferenceEquals(welcome, territoryWelcome))
            {
                territoryWelcome = welcome;
                territoryRevision = -1;
                foreach (var v in territoryVisuals) v.Label.RemoveFromHierarchy();
                territoryVisuals.Clear();
                foreach (Transform child in territoryRoot) Destroy(child.gameObject);
                foreach (var info in welcome.Territories)
                {
                    // Territories without a positive radius get no visual at all.
                    if (info.Radius <= 0) continue;
                    var v = new TerritoryVisual { Info = info };
                    var diameter = (float)info.Radius * 2f;
                    v.Fill = Shapes.NewSprite($"fill {info.Id}", territoryRoot, Shapes.Disc, OrderTerritory, false);
                    v.Fill.transform.localPosition = ToUnity(info.X, info.Y);
                    v.Fill.transform.localScale = new Vector3(diameter, diameter, 1f);
                    v.Ring = Shapes.NewSprite($"ring {info.Id}", territoryRoot, Shapes.Ring(0.01f), OrderTerritory + 1, false);
                    v.Ring.transform.localPosition = ToUnity(info.X, info.Y);
                    v.Ring.transform.localScale = new Vector3(diameter, diameter, 1f);
                    v.Label = new Label { pickingMode = PickingMode.Ignore };
                    v.Label.AddToClassList("nameplate");
                    v.Label.AddToClassList("s-territory");
                    labelLayer.Add(v.Label);
                    territoryVisuals.Add(v);
                }
            }
            // Key of the inputs that affect colour and text, so a clan change or language switch
            // restyles even without a store change.
            var styleKey = (session.Clan != null && session.Clan.InClan ? session.Clan.ClanTag : "") + "|" + I18n.Locale;
            var restyle = territoryRevision != structureStore.Revision || styleKey != territoryStyleKey;
            territoryRevision = structureStore.Revision;
            territoryStyleKey = styleKey;
            foreach (var v in territoryVisuals)
            {
                if (restyle)
                {
                    var control = structureStore.ControlOf(v.Info.Id);
                    var color = Theme.TextSecondary;
                    // Own-clan territory is green. Other controlled territory uses the
                    // controller's crest colour, or the platform colour when that fails to parse.
                    // Uncontrolled territory keeps the secondary colour with no fill.
                    if (control != null && structureStore.IsOwnClan(control)) color = Theme.Success;
                    else if (control != null && !ColorUtility.TryParseHtmlString(control.CrestColor, out color)) color = Theme.EntityPlatform;
                    v.Ring.color = new Color(color.r, color.g, color.b, control != null ? 0.75f : 0.4f);
                    v.Fill.color = new Color(color.r, color.g, color.b, control != null ? 0.035f : 0f);
                    var sectorName = I18n.Def("sectors", v.Info.NameKey);
                    v.Label.text = control != null
                        ? $"{sectorName}  ·  [{control.ClanTag}]"
                        : $"{sectorName}  ·  {I18n.T("ui.struct.territoryFree")}";
                    v.Label.style.color = new Color(color.r, color.g, color.b, 0.9f);
                }
                var centre = new Vector2((float)v.Info.X, (float)v.Info.Y);
                var toward = (cameraPos - centre);
                // With the camera within 1 unit of the centre, the label defaults to server -y,
                // the circle's top on screen.
                toward = toward.sqrMagnitude < 1f ? new Vector2(0f, -1f) : toward.normalized;
                var edge = centre + toward * (float)v.Info.Radius;
                var panel = WorldToPanel(edge);
                var width = labelLayer.resolvedStyle.width;
                var height = labelLayer.resolvedStyle.height;
                // The label is hidden when the edge point lies within 40 px of the panel border or
                // off the panel, and before the layer is attached.
                var visible = labelLayer.panel != null && panel.x > 40f && panel.y > 40f
                    && panel.x < width - 40f && panel.y < height - 40f;
                v.Label.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                if (visible) PlaceLabel(v.Label, edge, 0.5f);
            }
        }

        /// <summary>
        /// Draws one frame of placement preview: a ghost disc and rim at the cursor tinted by
        /// validity. Dashed rings show turret range, placement reach around the own ship, stand-off
        /// distances from landmarks, deposit reach and spacing from existing structures. Any pooled
        /// rings left over from an earlier call are disabled at the end.
        /// </summary>
        public void SetPlacementPreview(StructureInfo info, Vector2 world, bool hasPosition, bool valid)
        {
            EnsureStructures();
            if (info == null) return;
            previewFrame = Time.frameCount;
            previewRingsUsed = 0;
            if (previewGhost == null)
            {
                previewGhost = Shapes.NewSprite("ghost", previewRoot, Shapes.Disc, OrderPreview, false);
                previewRim = Shapes.NewSprite("ghostRim", previewRoot, Shapes.Ring(0.1f), OrderPreview + 1, false);
            }
            var tint = valid ? Theme.Success : Theme.Danger;
            var span = (float)(info.Radius > 0 ? info.Radius : StructureFallbackRadius) * 2f;
            previewGhost.enabled = previewRim.enabled = hasPosition;
            if (hasPosition)
            {
                previewGhost.transform.position = previewRim.transform.position = ToUnity(world.x, world.y);
                previewGhost.transform.localScale = previewRim.transform.localScale = new Vector3(span, span, 1f);
                previewGhost.color = new Color(tint.r, tint.g, tint.b, 0.22f);
                previewRim.color = new Color(tint.r, tint.g, tint.b, 0.95f);
                if (info.Range > 0) PreviewRing(world.x, world.y, (float)info.Range, tint, 0.4f);
            }
            if (session.HasSelf && info.PlaceRadius > 0)
                PreviewRing(session.Self.X, session.Self.Y, (float)info.PlaceRadius, Theme.TextPrimary, 0.5f);
            foreach (var landmark in session.Landmarks)
            {
                var standsOff = landmark.Kind == LandmarkKind.Station
                    || landmark.Kind == LandmarkKind.Portal || landmark.Kind == LandmarkKind.PointOfInterest;
                // Stations, portals and points of interest require the structure's minimum
                // landmark distance. Stations and portals widen that to their protection radius
                // when it is larger.
                var gap = standsOff ? info.MinDistanceToLandmarks : 0d;
                if ((landmark.Kind == LandmarkKind.Station || landmark.Kind == LandmarkKind.Portal)
                    && landmark.ProtectionRadius > gap) gap = landmark.ProtectionRadius;
                if (gap > 0) PreviewRing(landmark.X, landmark.Y, (float)gap, Theme.Danger, 0.5f);
                // For structures that need a deposit, shows how far beyond the deposit's edge they
                // may stand.
                if (landmark.Kind == LandmarkKind.Deposit && StructureStore.NeedsDeposit(info))
                    PreviewRing(landmark.X, landmark.Y, (float)(landmark.Radius + info.DepositRange), Theme.EntityResource, 0.55f);
            }
            if (info.MinDistanceBetween > 0)
                foreach (var marker in structureStore.Markers)
                    PreviewRing(marker.X, marker.Y, (float)info.MinDistanceBetween, Theme.Danger, 0.4f);
            for (var i = previewRingsUsed; i < previewRings.Count; i++) previewRings[i].enabled = false;
        }

        /// <summary>
        /// Only moves previewFrame back; UpdateStructures hides the preview root on its next run.
        /// </summary>
        public void ClearPlacementPreview() => previewFrame = -10;

        /// <summary>
        /// Takes the next pooled dashed ring, creating one when the pool is exhausted. Non-positive
        /// radii take none.
        /// </summary>
        void PreviewRing(double x, double y, float radius, Color color, float alpha)
        {
            if (radius <= 0f) return;
            if (previewRingsUsed >= previewRings.Count)
                previewRings.Add(Shapes.NewSprite("ring", previewRoot, Shapes.DashedRing(0.008f, 72), OrderPreview - 1, false));
            var ring = previewRings[previewRingsUsed++];
            ring.enabled = true;
            ring.color = new Color(color.r, color.g, color.b, alpha);
            ring.transform.position = ToUnity(x, y);
            ring.transform.localScale = new Vector3(radius * 2f, radius * 2f, 1f);
        }

        /// <summary>
        /// Per-structure view state. Shape holds the kind-specific sprites and is replaced on
        /// rebuild, while bars and plate hang elsewhere and persist. Kind and Radius cache the
        /// built shape, AimAngle and AimUntil drive turret aiming, and PlateSignature and CrestKey
        /// gate label updates.
        /// </summary>
        class StructureVisual
        {
            public GameObject Root;
            public Transform Shape;
            public Transform Aim;
            public SpriteRenderer Base, Rim, Core, Accent, Glow, Range;
            public SpriteRenderer HullBack, HullFill, FillBack, FillFill;
            public VisualElement Plate;
            public VisualElement CrestSlot;
            public Label Name, Sub, Status;
            public string Kind;
            public float Radius, AimAngle, AimUntil;
            public Vector2 Position;
            public bool Seen, Wreck;
            public string PlateSignature = "", CrestKey = "";
        }

        /// <summary>
        /// A territory's info with its fill disc, ring and edge label. It is rebuilt whenever a new
        /// welcome object arrives.
        /// </summary>
        class TerritoryVisual
        {
            public TerritoryInfo Info;
            public SpriteRenderer Ring;
            public SpriteRenderer Fill;
            public Label Label;
        }
    }
}
