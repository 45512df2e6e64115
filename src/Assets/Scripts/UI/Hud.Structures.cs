using System;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// Placing and running player structures.
    ///   <c>Build</c>  toggles a panel listing what can be built; while it is open the
    ///       placement preview follows the pointer and a refused spot is shown in red
    ///       with its reason. A structure near the ship, or one that was tapped, gets a card.
    /// </summary>
    public partial class Hud
    {
        /// <summary>Builds the panel and the button; called once from <see cref="Hud"/> with Root set.</summary>
        private void BuildBuild()
        {
            // The handler is added only once, however often the panel is rebuilt, so one placement
            // answer never runs OnStructureAction twice.
            structures = StructureStore.Get(session);
            if (!structuresHooked)
            {
                structuresHooked = true;
                structures.ActionResult += OnStructureAction;
            }

            // Every flag and cached signature is reset so a rebuild starts from a closed, empty
            // panel. buildButton stays null on the phone layout, which UpdateBuild relies on to
            // skip it.
            buildOpen = buildPinned = buildHover = buildAwaiting = false;
            buildSignature = structSignature = "";
            structId = structSelected = structRemoveArmed = 0;
            territoryPill = bonusPill = null;
            buildButton = null;

            //  Laid out in CSS for the top-right corner, which is where desktop finds it; on a
            //  phone that corner is the joystick’s, and the menu row opens this sheet from below.
            if (phoneHud)
            {
                BuildPhoneBuild();
                return;
            }

            buildButton = new Button(ToggleBuild) { tooltip = I18n.T("ui.struct.build") };
            buildButton.RemoveFromClassList("unity-button");
            Ui.In(Ui.Cls(buildButton, "s-buildbtn", "glass"), Root);
            Ui.In(K.Icon("plus", 20, Theme.TextPrimary), buildButton);
            Ui.In(K.Text(I18n.T("ui.struct.build"), "s-buildbtn__label"), buildButton);

            buildPanel = HudMotion.Reveals(Ui.In(K.Box("s-panel", "glass"), Root), "m-rev--right");

            var head = Ui.In(K.Box("row", "mb-8"), buildPanel);
            Ui.In(K.Text(I18n.T("ui.struct.build"), "t-18", "t-medium", "grow"), head);
            Ui.In(K.IconButton("x", CloseBuild), head);

            buildTypes = Ui.In(K.Box(), buildPanel);
            buildDetail = Ui.In(K.Box("mt-8"), buildPanel);

            Ui.In(K.Text(I18n.T("ui.struct.name"), "t-12", "c-muted", "mt-12", "mb-4"), buildPanel);
            buildName = Ui.In(K.Input().Small().OnSubmit(ConfirmBuild), buildPanel);
            // Editing the name clears the signature, so the next frame refreshes the hint and the
            // confirm button.
            buildName.Field.RegisterValueChangedCallback(_ => buildSignature = "");

            buildVerdict = Ui.In(K.Text("", "t-13", "wrap", "mt-12"), buildPanel);

            var actions = Ui.In(K.Box("row", "mt-12"), buildPanel);
            buildConfirm = Ui.In(Ui.Cls(K.Button("", ConfirmBuild, K.Tone.Primary, K.Size.M, icon: "check"), "grow"), actions);
            Ui.In(Ui.Cls(K.Button(I18n.T("shop.cancel"), CloseBuild, K.Tone.Ghost, K.Size.M), "ml-8"), actions);

            structCard = HudMotion.Reveals(Ui.In(K.Box("s-panel", "glass"), Root), "m-rev--right");
            structBody = Ui.In(K.Box(), structCard);
        }

        private void BuildPhoneBuild()
        {
            buildPanel = HudMotion.Reveals(Ui.In(K.Box("p-sheet", "p-build", "glass"), Root), null);
            var main = Ui.In(K.Col("p-build__main"), buildPanel);
            var types = new ScrollView(ScrollViewMode.Horizontal)
            {
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            buildTypes = Ui.In<VisualElement>(Ui.Cls(types, "p-build__types"), main);
            buildName = Ui.In(K.Input().Small().Placeholder(I18n.T("ui.struct.name")).OnSubmit(ConfirmBuild), main);
            buildName.Field.RegisterValueChangedCallback(_ => buildSignature = "");
            var actions = Ui.In(K.Box("row"), main);
            buildConfirm = Ui.In(Ui.Cls(K.Button("", ConfirmBuild, K.Tone.Primary, K.Size.L, icon: "check"), "grow"), actions);
            Ui.In(Ui.Cls(K.Button(I18n.T("shop.cancel"), CloseBuild, K.Tone.Secondary, K.Size.L), "ml-8"), actions);
            var side = Ui.In(K.Col("p-build__side"), buildPanel);
            Ui.In(K.Text(I18n.T("ui.struct.build"), "t-16", "t-medium"), side);
            buildVerdict = Ui.In(K.Text("", "t-13", "wrap", "mt-4", "mb-8"), side);
            buildDetail = Ui.In(K.Scroll(), side);

            structCard = HudMotion.Reveals(Ui.In(K.Box("s-panel", "glass"), Root), "m-rev--right");
            //  The phone’s opens from a tap, so a card taller than the column scrolls rather than
            //  running off the bottom.
            structBody = Ui.In(K.Scroll(), structCard);
        }

        // ---------------------------------------------------------------- building

        public void ToggleBuild()
        {
            if (buildOpen) CloseBuild();
            else OpenBuild(structureId: null);
        }

        /// <summary>
        /// Opens the placement panel, optionally already aimed at one structure type.
        /// </summary>
        public void OpenBuild(string structureId = null)
        {
            // There is nothing to place without a catalogue listing at least one structure.
            if (buildPanel == null || session.Catalogue == null || session.Catalogue.Structures.Count == 0) return;
            CloseChat();
            ClosePicker();
            if (phoneHud) HudMotion.Present(idCard, false);     //  the sheet takes the card's place
            buildOpen = true;
            buildPinned = buildHover = buildAwaiting = false;
            buildProblem = "";
            structSelected = 0;         //  the card the sheet would stand behind is not used for placing
            // While the panel is open, clicks go to placement, so any held fire or boost is let go
            // first.
            session.ReleaseAllFiring();
            session.SetBoost(false);
            // An explicit type is used only if the store knows it. Otherwise the last type is
            // kept, and the first catalogue entry is the fallback when that one is unknown too.
            if (!string.IsNullOrEmpty(structureId) && structures.Info(structureId) != null) SelectBuildType(structureId);
            else if (structures.Info(buildTypeId) == null)
                SelectBuildType(session.Catalogue.Structures[0].Id);
            //  Touch has no mouse to drive the preview: pin it at the angled reach from the
            //  start, so opening the panel shows where the structure would go. It can still be
            //  changed with a second tap.
            if (TouchControlsActive && session.HasSelf)
            {
                var info = structures.Info(buildTypeId);
                // The distance is half the place radius or three body radii, whichever is smaller.
                // With PlaceRadius 200 and Radius 30 that is min(100, 90) = 90 units along +X from
                // the ship.
                float reach = info != null ? (float)Math.Min(info.PlaceRadius * 0.5, info.Radius * 3) : 0f;
                buildPos = new Vector2((float)session.Self.X + reach, (float)session.Self.Y);
                buildPinned = true;
            }
            buildSignature = "";
            HudMotion.Present(buildPanel, true);
        }

        public void CloseBuild()
        {
            if (!buildOpen) return;
            buildOpen = false;
            HudMotion.Present(buildPanel, false);
            app.World.ClearPlacementPreview();
            if (app.TextFocused) app.BlurText();        //  do not leave keystrokes going nowhere
        }

        /// <summary>
        /// Called by <see cref="SelbevanApp"/> on a click while the panel is open: that point is
        /// where the structure will go. Returns false when the panel is closed or has nothing
        /// selected, so the click falls through to targeting.
        /// </summary>
        public bool BuildClick(Vector2 world)
        {
            // A false return lets the click go on to targeting.
            if (!buildOpen || structures.Info(buildTypeId) == null) return false;
            buildPos = world;
            buildPinned = true;
            buildSignature = "";
            return true;
        }

        //  Nudges the placement one notch, by however many world units the caller has worked out
        //  for that input. It starts from the ship when nothing has been aimed yet, so the first
        //  press does not jump to wherever the pointer was left.
        public void BuildNudge(Vector2 worldDelta)
        {
            if (!buildOpen || structures.Info(buildTypeId) == null) return;
            if (!buildPinned && session.HasSelf) buildPos = new Vector2((float)session.Self.X, (float)session.Self.Y);
            buildPos += worldDelta;
            buildPinned = true;
            buildSignature = "";
        }

        private void SelectBuildType(string id)
        {
            buildTypeId = id;
            //  The name tracks the chosen type while the field still holds our suggestion; once
            //  the captain has typed something of his own it stays put.
            var label = structures.TypeName(id);
            // The suggestion is refreshed only while the field is blank or still holds the last
            // suggestion.
            if (buildName != null && (buildName.Value.Trim().Length == 0 || buildName.Value == buildDefaultName))
            {
                // Long type names are cut to their first 24 characters. A 30-character label gives
                // its first 24.
                var suggested = label.Length > 24 ? label.Substring(0, 24) : label;
                buildName.Value = suggested;
                buildDefaultName = suggested;
            }
            buildSignature = "";
        }

        private void ConfirmBuild()
        {
            var info = structures.Info(buildTypeId);
            // Nothing happens without a pinned spot, and nothing happens while a request is in
            // flight, so one click cannot send two placements.
            if (info == null || !buildPinned || buildAwaiting) return;
            string name = buildName.Value.Trim();
            if (name.Length == 0) return;
            structures.Place(info.Id, name, buildPos.x, buildPos.y);
            buildAwaiting = true;
            // The reply has 6 seconds of unscaled time, so a paused or slowed timescale does not
            // stretch the wait. UpdatePlacement unlocks the panel after that.
            buildAwaitingUntil = Time.unscaledTime + 6;
            buildSignature = "";
        }

        private void OnStructureAction(ShopResult result)
        {
            if (result.Kind != ShopActionKind.PlaceStructure) return;
            buildAwaiting = false;
            buildSignature = "";
            // Both "ok" and an empty reason count as success. On any other reason the panel stays
            // open with its name, so the spot can be moved and tried again.
            bool ok = result.Reason == "ok" || string.IsNullOrEmpty(result.Reason);
            if (ok && buildOpen)
            {
                // Both are cleared so the next type chosen finds a blank field and suggests its
                // own name.
                buildDefaultName = "";
                buildName.Value = "";
                CloseBuild();
            }
        }

        // ---------------------------------------------------------------- per frame

        private void UpdateBuild(PlayerState player)
        {
            if (structures == null) return;
            bool buildable = session.Catalogue != null && session.Catalogue.Structures.Count > 0;
            if (buildButton != null)
            {
                Ui.Show(buildButton, buildable && session.SelfAlive);
                buildButton.EnableInClassList("s-buildbtn--on", buildOpen);
            }
            // A dead ship, or a catalogue with nothing in it, closes the panel even though it was
            // opened.
            if (buildOpen && (!session.SelfAlive || !buildable)) CloseBuild();
            UpdatePlacement(player);
            UpdateStructureCard(player);
            UpdateTerritoryPills(player);
        }

        /// <summary>
        /// Keeps the preview on the pointer while nothing is pinned, and re-runs the range check
        /// as it moves.
        /// </summary>
        private void UpdatePlacement(PlayerState player)
        {
            if (!buildOpen) return;
            var info = structures.Info(buildTypeId);
            if (info == null) return;
            if (buildAwaiting && Time.unscaledTime > buildAwaitingUntil)
            {
                buildAwaiting = false;                  //  the server never answered; do not lock the panel
                buildSignature = "";
            }
            var mouse = Pointer.current;
            if (mouse != null && !app.OverlayOpen)
            {
                var screen = mouse.position.ReadValue();
                bool overUi = app.IsPointerOverUi(screen);
                // Touch never follows the pointer: the position changes only through a tap or a
                // nudge.
                if (!buildPinned && !TouchControlsActive)
                {
                    buildHover = !overUi;
                    if (buildHover) buildPos = app.World.ScreenToWorld(screen);
                }
                //  While the name field has focus, a click outside the panel still places: the
                //  field is let go first.
                if (mouse.press.wasPressedThisFrame && !overUi && app.TextFocused)
                {
                    app.BlurText();
                    BuildClick(app.World.ScreenToWorld(screen));
                }
            }

            bool hasPosition = buildPinned || buildHover;
            // When the welcome carries a closing time, the problem is checked even with no
            // position yet. RefreshBuildPanel then hides confirm and locks the name.
            bool instanced = session.Welcome != null && session.Welcome.InstanceClosesAtUnixMs != 0;
            buildProblem = hasPosition || instanced ? structures.PlacementProblem(info, buildPos.x, buildPos.y) : "";
            // While an overlay is open, the preview is left as it was rather than redrawn.
            if (!app.OverlayOpen) app.World.SetPlacementPreview(info, buildPos, hasPosition, buildProblem.Length == 0);

            // The panel is rebuilt only when this key changes. The raw position is not in it, so
            // moving the pointer rebuilds nothing unless the problem text changes. Anything new
            // the panel shows must be added here, or it goes stale.
            var sig = new StringBuilder(buildTypeId).Append('|')
                .Append(session.Catalogue.Structures.Count).Append('|')
                .Append(player?.Money ?? 0).Append('|').Append(player?.Level ?? 0).Append('|')
                .Append(structures.Revision).Append('|').Append(buildProblem).Append('|')
                .Append(buildPinned).Append(hasPosition).Append(buildAwaiting).Append('|')
                .Append(buildName.Value.Trim().Length == 0).Append('|').Append(I18n.Locale);
            if (sig.ToString() == buildSignature) return;
            buildSignature = sig.ToString();
            RefreshBuildPanel(info, player, hasPosition, instanced);
        }

        private void RefreshBuildPanel(StructureInfo selected, PlayerState player, bool hasPosition, bool instanced)
        {
            buildTypes.Clear();
            foreach (var entry in session.Catalogue.Structures)
            {
                var id = entry.Id;                      //  a closure over the string, never over the loop variable
                var row = Ui.In(K.Box("s-type"), buildTypes);
                if (id == buildTypeId) row.AddToClassList("s-type--on");
                row.RegisterCallback<ClickEvent>(_ => SelectBuildType(id));
                Ui.In(K.Text(structures.TypeName(id), "t-14", "t-medium", "grow", "nowrap"), row);
                if (player != null && player.Level < entry.MinLevel)
                    Ui.In(Ui.Cls(K.Badge(I18n.T("shop.needsLevel", ("level", entry.MinLevel)), K.BadgeTone.Warning), "mr-8"), row);
                // Without a player state, every price is shown as affordable.
                Ui.In(K.Price(entry.Price, Currency.Money, player == null || player.Money >= entry.Price), row);
            }

            buildDetail.Clear();
            StructureFacts(buildDetail, selected, structures);

            Ui.Show(buildConfirm, !instanced); buildName.SetEnabled(!instanced);
            bool hasName = buildName.Value.Trim().Length > 0;
            K.SetButtonText(buildConfirm, I18n.T("ui.struct.placeFor", ("price", I18n.Number(selected.Price))));
            // Confirm needs a pinned spot, a non-blank name and no request in flight, matching the
            // checks in ConfirmBuild.
            buildConfirm.SetEnabled(buildPinned && hasName && !buildAwaiting);

            // The verdict has a fixed priority: a refusal reason first, then the missing spot,
            // then the missing name, and only then the all-clear.
            if (buildProblem.Length > 0)
            {
                buildVerdict.text = StructureStore.ReasonText(buildProblem);
                buildVerdict.style.color = Theme.Danger;
            }
            else if (!buildPinned)
            {
                buildVerdict.text = I18n.T(TouchControlsActive ? "ui.struct.hintTap" : "ui.struct.hintClick");
                buildVerdict.style.color = Theme.TextSecondary;
            }
            else if (!hasName)
            {
                buildVerdict.text = I18n.T("ui.struct.hintName");
                buildVerdict.style.color = Theme.TextSecondary;
            }
            else
            {
                buildVerdict.text = I18n.T("ui.struct.looksFree");
                buildVerdict.style.color = Theme.Success;
            }
        }

        /// <summary>
        /// The facts a structure card shows: one row per value, with its own meaning above it,
        /// and a note on the structure's role below.
        /// </summary>
        public static void StructureFacts(VisualElement into, StructureInfo info, StructureStore store)
        {
            void Fact(string key, string value)
            {
                var row = Ui.In(K.Box("s-fact"), into);
                Ui.In(K.Text(I18n.T(key), "s-fact__k"), row);
                Ui.In(K.Text(value, "s-fact__v"), row);
            }

            var session = GameSession.Instance;
            // Values of zero or less get no row at all.
            if (info.Hull > 0) Fact("ui.struct.fact.hull", I18n.Number(info.Hull));
            if (info.UpkeepPerDay > 0) Fact("ui.struct.fact.upkeep", I18n.Number(info.UpkeepPerDay));
            if (info.MaxPerCharacter > 0)
                Fact("ui.struct.fact.limit", I18n.T("ui.struct.limitValue",
                    ("here", store.OwnCountHere(info.Id)), ("max", info.MaxPerCharacter), ("clan", info.MaxPerClan)));
            if (info.Influence > 0) Fact("ui.struct.fact.influence", "+" + info.Influence);
            if (info.Kind == "mining_rig")
            {
                if (info.StoreCapacity > 0) Fact("ui.struct.fact.store", I18n.T("ui.struct.units", ("amount", I18n.Number(info.StoreCapacity))));
                if (info.HarvestValuePerMinute > 0) Fact("ui.struct.fact.harvest", I18n.T("ui.struct.valuePerMinute", ("value", I18n.Number(info.HarvestValuePerMinute))));
            }
            if (info.Kind == "turret")
            {
                if (info.Range > 0) Fact("ui.struct.fact.range", ((int)info.Range) + " m");
                // The magazine row needs the session to name the ammo, so it is left out when
                // there is no instance.
                if (info.AmmoCapacity > 0 && session != null) Fact("ui.struct.fact.magazine", I18n.Number(info.AmmoCapacity) + " × " + session.NameOf(info.AmmoId));
            }
            // Any kind that is neither a rig nor a turret gets the beacon note.
            Ui.In(K.Text(I18n.T(info.Kind == "mining_rig" ? "ui.struct.note.rig"
                : info.Kind == "turret" ? "ui.struct.note.turret" : "ui.struct.note.beacon"), "c-muted", "t-12", "wrap", "mt-8"), into);
        }

        /// <summary>
        /// Selects the structure at a world point. Returns false while the build panel is open or
        /// when nothing is there, so the click can go on elsewhere.
        /// </summary>
        public bool SelectStructureAt(Vector2 world)
        {
            // While building, a click belongs to placement, never to selection.
            if (buildOpen) return false;
            ulong id = app.World.StructureAt(world);
            // The world answers 0 when no structure is at the point.
            if (id == 0) return false;
            SelectStructure(id);
            return true;
        }

        public void SelectStructure(ulong id)
        {
            if (phoneHud)
            {
                if (ChatOpen) CloseChat();
                CloseAmmoSheet();
            }
            structSelected = id;
            // An explicit selection overrides an earlier dismissal by ×.
            structDismissed = 0;
            structSignature = "";
        }

        private ulong PickStructure(PlayerState player)
        {
            if (!session.HasSelf || buildOpen) return 0;
            //  A structure picked by a tap keeps its card after flying clear, so what was
            //  tapped can be removed or read; tapping elsewhere sends it away again.
            if (structSelected != 0 && app.World.TryStructure(structSelected, out _, out _))
                return structSelected;
            // The tapped structure is gone from the world, so selection falls back to the nearest
            // one in reach.
            structSelected = 0;
            ulong best = 0;
            double bestDist = double.MaxValue;
            bool sawDismissedHere = false;
            foreach (var entity in session.Frame)
            {
                if (entity.Kind != EntityKind.Structure) continue;
                //  Hide only structures actually destroyed (Max>0 and Hull ≤ 0).
                if (entity.MaxHull > 0 && entity.Hull <= 0) continue;
                double dx = entity.X - session.Self.X, dy = entity.Y - session.Self.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                // The reach is the larger of 1.5 times the collect radius and 2.5 times the
                // entity's Amount. CollectRadius 40 and Amount 30 give max(60, 75) = 75. With no
                // player only the Amount term counts.
                double reach = Math.Max(player?.CollectRadius * 1.5 ?? 0, entity.Amount * 2.5);
                if (d > reach) continue;
                //  A card the × answered for stays away until the ship leaves the structure.
                if (entity.Id == structDismissed) { sawDismissedHere = true; continue; }
                // The comparison is strict, so on a tie the first in frame order wins.
                if (d < bestDist) { bestDist = d; best = entity.Id; }
            }
            if (!sawDismissedHere) structDismissed = 0;    //  left it behind, so it is worth asking about again
            return best;        //  the nearest one has the card
        }

        /// <summary>
        /// This is stricter than the pick reach: a structure can have a card without being near,
        /// and a zero collect radius is never near.
        /// </summary>
        private static bool InReach(PlayerState player, double distance)
            => player != null && player.CollectRadius > 0 && distance <= player.CollectRadius;

        private void UpdateStructureCard(PlayerState player)
        {
            ulong picked = PickStructure(player);
            // A new pick disarms any pending removal and forces the card to rebuild.
            if (picked != structId)
            {
                structId = picked;
                structRemoveArmed = 0;
                structSignature = "";
            }
            app.World.HighlightStructure(picked);

            // On touch, only a tapped structure shows its card. On desktop, the nearest one in
            // reach does.
            bool show = picked != 0 && (!TouchControlsActive || structSelected == picked);
            HudMotion.Present(structCard, show);

            //  The corner pill reopens it: a far structure never hands the reticle over, so
            //  this is the only way back to its card.
            if (structPill != null)
            {
                // The pill stands in only while the card is hidden and the build panel is closed.
                bool pillOn = picked != 0 && !show && !buildOpen;
                HudMotion.Present(structPill, pillOn);
                if (pillOn)
                    K.SetButtonText(structPill, structures.DisplayName(picked) ?? I18n.T("ui.struct.generic"));
            }
            if (!show) return;

            if (structRemoveArmed != 0 && Time.unscaledTime > structRemoveArmedUntil)
            {
                structRemoveArmed = 0;      //  the second tap came too late: ask again
                structSignature = "";
            }

            bool found = session.TryGetEntity(picked, out var entity);
            structures.TryLabel(picked, out var label);
            // An entity missing from the frame gets an infinite distance, so InReach is false and
            // the distance text is blank.
            double dist = found ? Math.Sqrt(Math.Pow(entity.X - session.Self.X, 2) + Math.Pow(entity.Y - session.Self.Y, 2)) : double.MaxValue;
            bool near = InReach(player, dist);
            bool destroyed = found && entity.MaxHull > 0 && entity.Hull <= 0;
            var relation = structures.RelationOf(label);
            // Hull and distance change every frame and are set directly below, so they are kept
            // out of this key to avoid a rebuild per frame.
            var sig = new StringBuilder().Append(picked).Append('|').Append(structures.Revision).Append('|')
                .Append((int)relation).Append(near).Append(destroyed).Append(found && entity.MaxHull > 0).Append('|')
                .Append(structRemoveArmed).Append('|').Append(I18n.Locale).Append('|').Append(picked == session.TargetId);
            if (label != null && player != null)
            {
                // Affordability of upkeep, loadable ammo, free cargo and overdue state flip the
                // key on their own, so the card is rebuilt whenever any of them changes.
                sig.Append('|').Append(player.Money >= label.UpkeepDueMoney)
                    .Append(structures.LoadableAmmo(label)).Append('|').Append(GameSession.CargoUnits(player) < player.CargoCapacity)
                    .Append(structures.IsOverdue(label));
            }
            if (sig.ToString() != structSignature)
            {
                structSignature = sig.ToString();
                RebuildStructureCard(picked, label, relation, player, found, entity, near, destroyed);
            }

            // The hull bar is only touched for entities that have a maximum hull.
            if (structHull != null && found && entity.MaxHull > 0) structHull.Set(entity.Hull, entity.MaxHull);
            if (structDistance != null) structDistance.text = found ? (int)dist + " m" : "";
        }
    }
}
