/*
 * Builds and refreshes the HUD's context prompts, its menu band, the on-screen touch controls and
 * the quest and map waypoints. Each Build method creates its elements once and keeps them in
 * fields, and the matching Update method reads those fields every frame with the current
 * PlayerState, so a Build method must run before its Update method. Touch input comes in through
 * TouchDown, TouchUp and TouchCancelAll with a finger id and a panel position. Those calls are
 * matched to TouchTarget entries in touchTargets, and UpdateTouchControls fires hold actions by
 * polling how long each press has lasted. Waypoints are worked out again every frame from quest
 * state, nearby landmarks and NPCs, and a route search across sectors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class Hud
    {
        // Context prompts: the selected structure pill, the portal enter button and
        // the docked station bar with its sell, repair and services buttons.
        void BuildContext()
        {
            // One layer holds all three context prompts: the structure pill, the portal button and
            // the station bar.
            contextBox = Ui.In(Ui.Layer("h-context"), Root);
            // The lambda reads the structId field when the button is clicked, not when it is
            // built, so it always selects whatever structure is current at that moment.
            structPill = HudMotion.Reveals(Ui.In(
                K.Button("", () => SelectStructure(structId), K.Tone.Secondary, size: K.Size.L, icon: "package"), contextBox));
            // portalId is read at click time as well; UpdateContext sets it each frame, and it is
            // "" when no portal is in range.
            portalButton = HudMotion.Reveals(Ui.In(K.Button("", () => session.EnterPortal(portalId), K.Tone.Primary, size: K.Size.L, icon: "chevron-up"), contextBox));

            stationBar = HudMotion.Reveals(Ui.In(K.Box("h-station", "glass"), contextBox));
            var where = Ui.In(Ui.Layer("h-station__where"), stationBar);
            Ui.In(K.Text(I18n.T("ui.docked"), "c-muted", "t-12"), where);
            stationName = Ui.In(K.Text("", "t-medium", "t-14"), where);
            sellButton = Ui.In(K.Button("", () => session.Shop(new ShopAction { Kind = ShopActionKind.Sell }),
                                        K.Tone.Primary, K.Size.M, icon: "wallet"), stationBar);
            // On phone this button is never given a parent, so the Show and text updates that
            // UpdateContext makes to it have no visible effect there.
            repairButton = K.Button("", () => session.Shop(new ShopAction { Kind = ShopActionKind.RepairOverhaul }),
                                    K.Tone.Secondary, icon: "rotate-cw");
            repairButton.style.marginLeft = 8;
            if (!phoneHud)
            {
                Ui.In(repairButton, stationBar);
            }
            // The services button opens the "base" page. Only the desktop layout adds a V key hint
            // next to it.
            var dockedServices = Ui.In(K.Button(I18n.T("actions.stationServices"), () => app.OpenPage("base"),
                                                K.Tone.Secondary, icon: "package"), stationBar);
            dockedServices.style.marginLeft = 8;
            if (!phoneHud)
                Ui.In(Ui.Cls(K.Key("V"), "keyhint"), dockedServices).style.marginLeft = 6;
        }

        /// <summary>
        /// Runs each frame. It chooses the portal prompt, shows or hides the docked station bar and
        /// fills in its labels and prices.
        /// </summary>
        void UpdateContext(PlayerState player)
        {
            // The portal enter prompt shows while the ship is inside a portal's radius.
            portalId = "";
            // portalId is cleared above, so the prompt hides as soon as the ship leaves every
            // portal. The loop takes the first containing portal in Landmarks order, which is not
            // always the nearest one.
            if (session.HasSelf)
                foreach (var l in session.Landmarks)
                {
                    if (l.Kind != LandmarkKind.Portal) continue;
                    double dx = session.Self.X - l.X, dy = session.Self.Y - l.Y;
                    // A point exactly on the radius still counts as inside. For example, an offset
                    // of (3, 4) gives a distance of 5, and with a radius of 5 the portal is
                    // chosen.
                    if (Math.Sqrt(dx * dx + dy * dy) > l.Radius) continue;
                    portalId = l.Id;
                    string name = I18n.Def("sectors", l.NameKey);
                    // The "F" key hint is left out while touch controls are active, because there
                    // is no keyboard to press it.
                    K.SetButtonText(portalButton, I18n.T("portal.enter") + "  ·  " + name + (TouchControlsActive ? "" : "   F"));
                    break;
                }
            HudMotion.Present(portalButton, portalId.Length > 0);

            // A null player counts as not docked, which hides the bar and clears the at-station
            // class.
            bool docked = player?.AtStation == true;
            HudMotion.Present(stationBar, docked);
            Root.EnableInClassList("at-station", docked);
            // Returning early leaves the station labels stale, but they sit inside the hidden bar.
            if (!docked) return;

            string nearestStation = "";
            // If several landmarks match, the last one wins. If none match, the name is empty.
            foreach (var l in session.Landmarks)
                if (l.Id == player.NearestStationId) nearestStation = I18n.Def("sectors", l.NameKey);
            stationName.text = nearestStation;

            // With no cargo the sell button hides and its text is not updated.
            long cargoUnits = GameSession.CargoUnits(player);
            Ui.Show(sellButton, cargoUnits > 0);
            if (cargoUnits > 0)
                K.SetButtonText(sellButton,
                    I18n.T(phoneHud ? "ui.m.sellFor" : "actions.sellFor", ("proceeds", I18n.Number(session.SellEstimate()))));

            // A price of zero or less hides the repair button.
            long repair = session.OverhaulPrice();
            Ui.Show(repairButton, repair > 0);
            if (repair > 0)
                K.SetButtonText(repairButton,
                    I18n.T("stationServices.overhaulFor", ("price", I18n.Number(repair))));
        }

        // phoneHud shows a single launcher button; the desktop gets the menu band
        // (shop · ship · map · quests · more). The quest dot marks claimable rewards.
        void BuildMenu()
        {
            // The phone gets only the launcher button, with the quest dot inside it. It returns
            // early so the desktop band is never built.
            if (phoneHud)
            {
                var more = new Button(() => app.OpenLauncher());
                // Removing Unity's default button class lets only the HUD's own classes style it.
                more.RemoveFromClassList(Button.ussClassName);
                Ui.In(Ui.Cls(more, "p-menubtn", "glass"), Root);
                Ui.In(K.Icon("grip-vertical", 20, Theme.TextPrimary), more);
                questDot = Ui.In(K.Box("h-menu__dot"), more);
                // Both layouts start with the quest dot hidden. This method only creates it and
                // never shows it.
                Ui.Show(questDot, false);
                return;
            }
            var menu = Ui.In(K.Box("h-menu", "glass"), Root);
            MenuButton(menu, "rocket", I18n.T("actions.shop"), "shop");
            MenuButton(menu, "shield", I18n.T("actions.inventory"), "ship");
            MenuButton(menu, "map", I18n.T("actions.minimap"), "map");
            // The quest dot is attached to the Quests button so it marks that entry.
            var questsBtn = MenuButton(menu, "target", I18n.T("actions.quests"), "quests");
            questDot = Ui.In(K.Box("h-menu__dot"), questsBtn);
            Ui.Show(questDot, false);
            var moreButton = new Button(() => app.OpenLauncher());
            moreButton.RemoveFromClassList(Button.ussClassName);
            Ui.In(Ui.Cls(moreButton, "h-menu__btn", "h-menu__btn--more"), menu);
            Ui.In(K.Icon("grip-vertical", 20, Theme.TextPrimary), moreButton);
            Ui.In(K.Text(I18n.T("phoneNav.more"), "h-menu__label"), moreButton);
            // The Tab key hint is added to the band itself, not to any one button.
            Ui.In(Ui.Cls(K.Key("Tab"), "keyhint"), menu).style.marginTop = 6;
        }

        /// <summary>
        /// Creates a page button with an icon and a label and adds it to the band. It returns the
        /// button so a caller can attach extra elements, as the quest dot does.
        /// </summary>
        Button MenuButton(VisualElement menu, string icon, string label, string page)
        {
            var b = Ui.In(Ui.Cls(new Button(() => app.OpenPage(page)), "h-menu__btn"), menu);
            b.RemoveFromClassList(Button.ussClassName);
            Ui.In(K.Icon(icon, 20, Theme.TextPrimary), b);
            Ui.In(K.Text(label, "h-menu__label", "nowrap"), b);
            return b;
        }

        /// <summary>Fires onHold once the pointer has been held for the given time,
        /// if `enabled` allows it at press time. Fired is reset on pointer-down, so a
        /// click handler can check it to swallow the click that follows a hold.</summary>
        public static HoldFlag Hold(VisualElement element, Action onHold,
                                    Func<bool> enabled = null, int milliseconds = 500)
        {
            // Each call gets its own flag and timer, so several elements can use Hold without
            // sharing state.
            var flag = new HoldFlag();
            IVisualElementScheduledItem timer = null;
            element.RegisterCallback<PointerDownEvent>(_ =>
            {
                flag.Fired = false;
                // Pausing the earlier timer means a quick second press never leaves an old hold
                // pending.
                timer?.Pause();
                // enabled is checked only on pointer-down. If it becomes false during a held
                // press, the hold still fires.
                if (enabled != null && !enabled()) return;
                // The flag is set before onHold runs. It stays true after pointer-up until the
                // next pointer-down, so the click that follows a hold can see it.
                timer = element.schedule.Execute(() => { flag.Fired = true; onHold(); })
                               .StartingIn(milliseconds);
            }, TrickleDown.TrickleDown);
            element.RegisterCallback<PointerUpEvent>(_ => timer?.Pause(), TrickleDown.TrickleDown);
            element.RegisterCallback<PointerCancelEvent>(_ => timer?.Pause(), TrickleDown.TrickleDown);
            // Leaving the element also stops the timer, so dragging off cancels the hold. This
            // callback is registered without TrickleDown.
            element.RegisterCallback<PointerLeaveEvent>(_ => timer?.Pause());
            return flag;
        }

        // ---- Touch controls ------------------------------------------------
        // Virtual stick on the left, the action cluster on the right: one round fire
        // disc with smaller beads around it (drones, rockets, energy orb, tracking).

        public bool TouchControlsActive => touchRoot != null && !hardwareInput;
        /// <summary>
        /// Before the stick exists this falls back to 56, which is the phone stick radius.
        /// </summary>
        public float StickRadius => stick?.Radius ?? 56f;
        /// <summary>
        /// Resets the touch state and builds the stick and the right-hand cluster. The clear of
        /// hardwareInput and the touchShown flag make the controls start out visible.
        /// </summary>
        void BuildTouchControls()
        {
            hardwareInput = false;
            touchShown = true;
            droneFlyoutUntil = 0;
            Root.AddToClassList("touch-on");

            // Phone gets a smaller stick than the desktop touch layout.
            stick = Ui.In(new VirtualStick
            {
                Radius = phoneHud ? 56f : 68f,
                Knob = phoneHud ? 24f : 30f,
                IdleInset = phoneHud ? new Vector2(96f, 96f) : new Vector2(124f, 264f),
            }, Root);

            touchRoot = Ui.In(Ui.Layer("layer", "t-cluster"), Root);
            // Sizes differ by layout: phone uses fire 76, beads 52 and ring radius 100; desktop
            // uses 88, 64 and 112.
            float fire = phoneHud ? 76f : 88f, side = phoneHud ? 52f : 64f, ring = phoneHud ? 100f : 112f;
            // right and bottom place the centre of the fire disc from the corner. On phone that is
            // 16 + 76/2 = 54 on each axis.
            float right = (phoneHud ? 16f : 24f) + fire / 2, bottom = (phoneHud ? 16f : 24f) + fire / 2;

            var fireEl = BeadAt(Ui.In(K.Box("t-btn", "t-fire", "glass"), touchRoot), fire, 0, true);
            fireGlyph = Ui.In(K.Icon("crosshair", 30, Theme.TextPrimary), fireEl);
            // Tapping the fire disc toggles the primary weapon; UpdateTouchControls then reflects
            // session.Firing on it.
            touchFire = Target(fireEl, () => ToggleWeapon(false));

            // The beads are created at the angles -8, 28, 64 and 100 around the fire disc, and the
            // flyout below reuses the drones bead's -8.
            var dronesEl = BeadAt(Ui.In(K.Box("t-btn", "glass"), touchRoot), side, -8, false);
            // On phone, the drone state widget takes the bead's place when present.
            if (phoneHud && droneState != null) Ui.In(droneState, dronesEl);
            else Ui.In(K.Icon("rocket", 20, Theme.TextPrimary), dronesEl);
            // Tapping the drones bead opens the order flyout for 4 seconds of unscaled time.
            // UpdateTouchControls compares droneFlyoutUntil against the clock to decide whether it
            // shows.
            touchDrones = Target(dronesEl, null, () => droneFlyoutUntil = Time.unscaledTime + 4f);

            var swapEl = BeadAt(Ui.In(K.Box("t-btn", "glass"), touchRoot), side, 28, false);
            rocketGlyph = Ui.In(K.Icon("flame", 22, Theme.TextPrimary), swapEl);
            touchRockets = Target(swapEl, () => ToggleWeapon(true));

            var orbEl = BeadAt(Ui.In(K.Box("t-btn", "t-orb", "glass"), touchRoot), side, 64, false);
            touchOrb = new OrbView { Orb = orbEl, Glyph = Ui.In(K.Icon("zap", 22, Theme.VitalEnergy), orbEl) };
            touchOrb.Ring = Ui.In(Ui.Cls(new RingMeter(side)
                { Color = Theme.VitalEnergy, Thickness = 2.5f, Track = new Color(1, 1, 1, 0.10f) }, "t-orb__ring"), orbEl);
            // A smaller, track-less ring inside the energy ring for the time-remaining sweep.
            touchOrb.Effect = Ui.In(Ui.Cls(new RingMeter(side - 12f)
                { Color = Theme.TextPrimary, Thickness = 2f, Track = new Color(1, 1, 1, 0f) }, "t-orb__effect"), orbEl);
            // The inner effect ring starts hidden; this method never shows it.
            Ui.Show(touchOrb.Effect, false);
            touchOrb.Time = Ui.In(K.Text("", "t-orb__time"), orbEl);
            // Pressing the orb applies DesiredEMode at once and stores it in appliedEMode. A hold
            // calls DeferDrift, and on release DeferDrift runs only if the desired mode has
            // changed since the press.
            Target(orbEl, down: () => { appliedEMode = DesiredEMode(); session.SetEMode(appliedEMode); },
                          hold: DeferDrift,
                          released: () => { if (appliedEMode != DesiredEMode()) DeferDrift(); });

            // The remaining bead of the touch cluster: opens the tracking overlay.
            var targetEl = BeadAt(Ui.In(K.Box("t-btn", "glass"), touchRoot), side, 100, false);
            Ui.In(K.Icon("target", 20, Theme.TextPrimary), targetEl);
            Target(targetEl, () => app.OpenTracking());

            // The drone order flyout opens beside the drones bead.
            touchFlyout = HudMotion.Reveals(Ui.In(Ui.Layer("t-flyout"), touchRoot), "m-rev--right");
            // The flyout sits beside the drones bead. On phone, right is 54 + 100·cos(-8°) + 26 +
            // 8 ≈ 187 and bottom is 54 + 100·sin(-8°) − 26 ≈ 14.
            touchFlyout.style.right = right + ring * Mathf.Cos(Mathf.Deg2Rad * -8) + side / 2 + 8;
            touchFlyout.style.bottom = bottom + ring * Mathf.Sin(Mathf.Deg2Rad * -8) - side / 2;
            orderFollow = Order("droneOrder.follow", DroneFollow);
            orderAttack = Order("droneOrder.attack", DroneAttack);
            orderReturn = Order("droneOrder.return", DroneReturn);
        }

        /// <summary>
        /// Registers an element as a touch target. Registering the same element again replaces its
        /// entry in touchTargets.
        /// </summary>
        TouchTarget Target(VisualElement element,
            Action down = null, Action tap = null, Action hold = null, Action released = null)
        {
            var t = new TouchTarget { El = element, Down = down, Tap = tap, Hold = hold, Released = released };
            touchTargets[element] = t;
            return t;
        }

        /// <summary>
        /// Adds a drone order button to the flyout. A tap runs the order and closes the flyout by
        /// zeroing droneFlyoutUntil.
        /// </summary>
        TouchTarget Order(string textKey, Action order)
        {
            var el = Ui.In(K.Box("t-order", "glass"), touchFlyout);
            Ui.In(K.Text(I18n.T(textKey), "t-order__label"), el);
            return Target(el, tap: () => { order(); droneFlyoutUntil = 0; });
        }

        // The touch target under a finger, picked off the panel root.
        TouchTarget TargetAt(Vector2 panel)
        {
            // While the cluster is hidden, or before Root has joined a panel, no touch can hit a
            // target.
            if (!touchShown || Root.panel == null) return null;
            // Walking up from the picked element finds the bead even when the finger lands on its
            // icon or label. Elements that ignore picking are never returned by Pick.
            for (var e = Root.panel.Pick(panel); e != null; e = e.parent)
                if (touchTargets.TryGetValue(e, out var t)) return t;
            return null;
        }

        public bool TouchDown(int finger, Vector2 panel)
        {
            var t = TargetAt(panel);
            // A target already held by another finger rejects a second one. Returning false lets
            // the caller handle that touch some other way.
            if (t == null || t.Finger != NoFinger) return false;
            t.Finger = finger;
            // DownAt and HoldFired are the values UpdateTouchControls uses to time this press's
            // hold.
            t.DownAt = Time.unscaledTime;
            t.HoldFired = false;
            t.El.AddToClassList("t-press");
            t.Down?.Invoke();
            return true;
        }

        public void TouchUp(int finger, Vector2 panel, bool cancelled)
        {
            // Only the first target held by this finger is handled; the method then returns.
            foreach (var t in touchTargets.Values)
            {
                if (t.Finger != finger) continue;
                // Tap = released on the target it went down on, and not held long
                // enough to have fired its hold.
                bool tap = !cancelled && !t.HoldFired && t.Tap != null && TargetAt(panel) == t;
                // The target is released before the tap runs, so its Released action always comes
                // before its Tap.
                ReleaseTarget(t);
                if (tap) t.Tap();
                return;
            }
        }

        /// <summary>
        /// Releases every held target, and each one's Released action runs. UpdateTouchControls
        /// calls this when it hides the cluster so no bead stays pressed.
        /// </summary>
        public void TouchCancelAll()
        {
            foreach (var t in touchTargets.Values)
                if (t.Finger != NoFinger) ReleaseTarget(t);
        }

        void ReleaseTarget(TouchTarget target)
        {
            target.Finger = NoFinger;
            target.El.RemoveFromClassList("t-press");
            target.Released?.Invoke();
        }

        /// <summary>
        /// Any touch clears the hardware-input flag, which shows the touch controls again.
        /// </summary>
        public void TouchWake() => hardwareInput = false;

        // Hardware input switches the HUD away from the touch controls.
        public void HardwareInputUsed()
        {
            // Phone: the touch controls are the only way to play, so they stay.
            if (touchRoot == null || phoneHud) return;
            // On desktop this hides the touch controls, because TouchControlsActive becomes false.
            hardwareInput = true;
        }

        // A touch in the HUD's left region starts a stick grab there. The region
        // is in panel space.
        public bool InStickZone(Vector2 panel)
        {
            // No stick zone exists while touch controls are inactive.
            if (stick == null || !TouchControlsActive) return false;
            var b = Root.worldBound;
            // Before layout the width can be NaN or zero. The check stops a stick grab from
            // starting against an unmeasured root.
            if (float.IsNaN(b.width) || b.width <= 0) return false;
            // The zone is the left 40% on phone and the left 30% on desktop. For example, with
            // xMin 0 and width 1000, desktop takes touches with x below 300.
            return panel.x < b.xMin + b.width * (phoneHud ? 0.4f : 0.3f);
        }

        /// <summary>
        /// Converts the panel-space origin into Root's local space before handing it to the stick.
        /// </summary>
        public void StickSet(Vector2 panelOrigin, Vector2 offset)
            => stick?.Set(Root.WorldToLocal(panelOrigin), offset);

        public void StickRelease() => stick?.Release();

        void UpdateTouchControls(PlayerState player)
        {
            // want says whether touch mode is on at all. show also needs the ship to be alive and
            // no chat, build panel or structure card to be open.
            bool want = TouchControlsActive, show = want && session.SelfAlive
                && !ChatOpen && !buildOpen && !StructCardOpen;
            Root.EnableInClassList("touch-on", want);
            if (show != touchShown)
            {
                touchShown = show;
                touchRoot.EnableInClassList("t-off", !show);
                // Showing is immediate; hiding is deferred so the fade-out can play.
                if (show) Ui.Show(touchRoot, true);
                else
                {
                    // Hiding releases any held beads and closes the flyout, so nothing stays
                    // pressed while the cluster is invisible.
                    TouchCancelAll();
                    droneFlyoutUntil = 0;
                    // The 220 ms delayed hide checks touchShown again, so if the controls are
                    // shown inside that window they stay visible.
                    touchRoot.schedule.Execute(() => { if (!touchShown) Ui.Show(touchRoot, false); }).StartingIn(220);
                }
            }
            // The stick is hidden while the ship is dead.
            stick.style.opacity = want && session.SelfAlive ? 1f : 0f;
            if (!show) return;

            // Hold actions fire once per press.
            float now = Time.unscaledTime;
            // Holds are polled here, not timed, so one fires on the first update after
            // TouchHoldSeconds have passed. HoldFired keeps it to once per press and also blocks
            // the tap when the finger lifts.
            foreach (var t in touchTargets.Values)
                if (t.Finger != NoFinger && !t.HoldFired && t.Hold != null && now - t.DownAt >= TouchHoldSeconds)
                {
                    t.HoldFired = true;
                    t.Hold();
                }

            // The fire and rocket beads mirror the session's firing flags, and their glyphs switch
            // to the inverse tint while on.
            touchFire.El.EnableInClassList("t-fire--on", session.Firing);
            K.SetIconTint(fireGlyph, session.Firing ? Theme.TextInverse : Theme.TextPrimary);
            touchRockets.El.EnableInClassList("t-btn--on", session.Firing2);
            K.SetIconTint(rocketGlyph, session.Firing2 ? Theme.TextInverse : Theme.TextPrimary);

            // The drones bead shows while any drone fitting is mounted, the flyout
            // only while it is open.
            bool hasDrones = player != null && droneFittedNow > 0;
            Ui.Show(touchDrones.El, hasDrones);
            bool flyout = hasDrones && now < droneFlyoutUntil;
            HudMotion.Present(touchFlyout, flyout);
            touchDrones.El.EnableInClassList("t-btn--open", flyout);
            if (!flyout) return;
            orderFollow.El.EnableInClassList("t-order--on", droneModeNow == DroneMode.Follow);
            orderAttack.El.EnableInClassList("t-order--on", droneModeNow == DroneMode.Attack);
            orderReturn.El.EnableInClassList("t-order--on", droneModeNow == DroneMode.Return);
            // Attack is marked idle when nothing is targeted and drones are not already attacking.
            orderAttack.El.EnableInClassList("t-order--idle", session.TargetId == 0 && droneModeNow != DroneMode.Attack);
            touchFlyout.EnableInClassList("t-flyout--waiting", droneWaitingNow);
        }

        // -- Waypoints ------------------------------------------------------
        // Quest and set-map waypoints.

        void BuildWaypoint()
        {
            // One layer draws both pointers; each gets its own label below.
            waypointLayer = Ui.In(new WaypointLayer(questPointer, pickedPointer), Root);
            questPointer.Label = Ui.In(K.Text("", "h-wp__label", "shadow"), waypointLayer);
            pickedPointer.Label = Ui.In(K.Text("", "h-wp__label", "shadow"), waypointLayer);
            foreach (var p in new[] { questPointer, pickedPointer })
            {
                p.Label.pickingMode = PickingMode.Ignore; // an overlay: never steal clicks
                p.Label.style.opacity = 0;
                // Pointers start unplaced and fully transparent, so nothing is drawn until
                // PlaceWaypoint has run.
                p.Placed = false;
                p.Alpha = 0f;
            }
        }

        // At most one quest waypoint, for the tracked quest: the server's waypoint
        // override when set, else the nearest target matching the quest's condition.
        public bool QuestWaypointActive => questPointer.Active;
        public Vector2 QuestWaypointWorld => questPointer.World;

        // Set-map waypoint, independent of quests. It clears on a sector change and,
        // unless told otherwise, on arrival.
        public void SetWaypointSectors(MapStore store) => waypointSectors = store;

        public bool HasWaypointTarget => pickedPointer.Active;
        public Vector2 WaypointTargetWorld => pickedPointer.World;

        /// <summary>
        /// Stores a map waypoint and the sector it was set in. With no Welcome yet, the sector is
        /// stored as "", so the first sector id that arrives later clears the waypoint.
        /// </summary>
        public void SetWaypointTarget(double x, double y, string label = "", bool clearOnArrival = true)
        {
            pickedPointer.Active = true;
            pickedPointer.Point = true;
            pickedPointer.World = new Vector2((float)x, (float)y);
            pickedPointer.Caption = label ?? "";
            pickedPointer.LabelUnits = -1;
            pickedSector = session.Welcome != null ? session.Welcome.SectorId : "";
            pickedClearOnArrival = clearOnArrival;
        }

        /// <summary>
        /// Only deactivates the pointer; the position, label and sector are kept until the next
        /// set.
        /// </summary>
        public void ClearWaypointTarget() => pickedPointer.Active = false;

        /// <summary>
        /// Runs each frame. The quest pointer is worked out again from scratch, while the picked
        /// pointer stays until a sector change, arrival or an explicit clear.
        /// </summary>
        void UpdateWaypoint(PlayerState player, float dt)
        {
            bool have = player != null && session.HasSelf && session.SelfAlive && session.Welcome != null;
            Vector2 self = have ? new Vector2((float)session.Self.X, (float)session.Self.Y) : Vector2.zero;

            questPointer.Active = false;
            // Without a live ship and a Welcome message no quest target is resolved, so the quest
            // pointer stays inactive.
            if (have && ResolveQuestWaypoint(player, self, out var quest, out bool questPoint))
            {
                questPointer.Active = true;
                questPointer.World = quest;
                questPointer.Point = questPoint;
            }
            if (pickedPointer.Active && session.Welcome != null && session.Welcome.SectorId != pickedSector)
                pickedPointer.Active = false; // crossed a sector line
            // Arrival means coming closer than WaypointArrivedUnits, and it only applies when the
            // waypoint was set with clearOnArrival.
            if (pickedPointer.Active && have && pickedClearOnArrival
                && (pickedPointer.World - self).magnitude < WaypointArrivedUnits)
                pickedPointer.Active = false;

            PlaceWaypoint(questPointer, have, self, dt);
            PlaceWaypoint(pickedPointer, have, self, dt);
            // The breathing animation honours Reduce Motion, and the layer repaints
            // only while a waypoint is drawn (plus one frame to clear it).
            waypointLayer.Breath = HudMotion.On ? Mathf.Repeat(Time.unscaledTime / 2.4f, 1f) : -1f;
            bool drawn = questPointer.Alpha > 0 || pickedPointer.Alpha > 0
                || questPointer.SpotVisible || pickedPointer.SpotVisible;
            // waypointDrawn holds the last frame's state, so one more repaint happens after the
            // pointers disappear and clears them.
            if (drawn || waypointDrawn) waypointLayer.MarkDirtyRepaint();
            waypointDrawn = drawn;
        }

        /// <summary>
        /// Resolves where the quest pointer points. point is true only for a server override; every
        /// other result comes back with point false.
        /// </summary>
        bool ResolveQuestWaypoint(PlayerState player, Vector2 self, out Vector2 world, out bool point)
        {
            world = default; point = false;
            if (player.WaypointOverride != null)
            {
                world = new Vector2((float)player.WaypointOverride.X, (float)player.WaypointOverride.Y);
                point = true;
                return true;
            }
            ActiveQuest tracked = null;
            // Only the first tracked active quest is used.
            foreach (var aq in player.ActiveQuests)
                if (aq.Tracked) { tracked = aq; break; }
            var q = tracked != null ? session.Quest(tracked.QuestId) : null;
            if (q == null) return false;
            string target = q.ConditionTarget ?? "";
            switch (q.ConditionKind)
            {
                case QuestConditionKind.DestroyNpcs:
                    // The nearest danger zone whose ResourceId equals the target is used first. If
                    // none matches, the nearest live NPC of that type id is used.
                    return NearestLandmark(self, LandmarkKind.DangerZone, target, null, null, out world)
                        || NearestNpc(self, target, out world);
                case QuestConditionKind.DeliverResource:
                    return NearestLandmark(self, LandmarkKind.Deposit, target, null, null, out world);
                case QuestConditionKind.ReachSector:
                    return PortalToward(self, target, out world);
                case QuestConditionKind.DeliverToStation:
                {
                    // "<sector>/<station>/<resourceType>": a station in another sector
                    // is reached through the portal toward that sector.
                    var parts = target.Split('/');
                    // The target must have exactly three non-empty parts. For example "a/b/c"
                    // passes, while "a//c" or "a/b" give no waypoint. The third part is only
                    // checked here, never used.
                    if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0) return false;
                    // In the station's own sector, it points to the station whose id is parts[1];
                    // otherwise it points to the portal leading toward parts[0].
                    return session.Welcome.SectorId == parts[0]
                        ? NearestLandmark(self, LandmarkKind.Station, null, parts[1], null, out world)
                        : PortalToward(self, parts[0], out world);
                }
                default:
                    return false;
            }
        }

        // The closest landmark of a kind matching every non-null filter.
        bool NearestLandmark(Vector2 self, LandmarkKind kind, string resourceId, string id, string destination, out Vector2 world)
        {
            // Squared distances are compared so no square root is needed. On ties the earlier
            // landmark is kept.
            world = default;
            float best = float.MaxValue;
            foreach (var l in session.Landmarks)
            {
                if (l.Kind != kind) continue;
                if (resourceId != null && l.ResourceId != resourceId) continue;
                if (id != null && l.Id != id) continue;
                if (destination != null && l.DestinationSectorId != destination) continue;
                var at = new Vector2((float)l.X, (float)l.Y);
                float d = (at - self).sqrMagnitude;
                if (d < best) { best = d; world = at; }
            }
            // Returns false when nothing matched, because best is still MaxValue.
            return best < float.MaxValue;
        }

        bool NearestNpc(Vector2 self, string npcTypeId, out Vector2 world)
        {
            world = default;
            float best = float.MaxValue;
            foreach (var e in session.Frame)
            {
                // Destroyed NPCs (hull at or below zero) and types that cannot be looked up are
                // skipped.
                if (e.Kind != EntityKind.Npc || e.Hull <= 0) continue;
                var info = session.NpcTypeByIndex(e.NpcType);
                if (info == null || info.Id != npcTypeId) continue;
                var at = new Vector2((float)e.X, (float)e.Y);
                float d = (at - self).sqrMagnitude;
                if (d < best) { best = d; world = at; }
            }
            return best < float.MaxValue;
        }

        // Toward another sector: its portal when one is here, else the portal of the
        // first hop of a route over the sector overview.
        bool PortalToward(Vector2 self, string sectorId, out Vector2 world)
        {
            world = default;
            // An empty target, or the sector the ship is already in, gives no portal.
            if (string.IsNullOrEmpty(sectorId) || session.Welcome.SectorId == sectorId) return false;
            // A portal here that leads straight to the target sector is used before any route
            // search.
            if (NearestLandmark(self, LandmarkKind.Portal, null, null, sectorId, out world)) return true;
            if (waypointSectors == null) return false;
            // An empty sector list means the overview has not loaded. The request is throttled by
            // WaypointOverviewRetry and skipped while loading, and later frames try again.
            if (waypointSectors.Sectors.Count == 0)
            {
                // No overview yet: request it, at most once per retry interval and
                // not while a request is loading, and let a later frame place the hop.
                if (waypointSectors.Overview != MapStore.OverviewState.Loading
                    && Time.unscaledTime - waypointOverviewAskedAt > WaypointOverviewRetry)
                {
                    waypointOverviewAskedAt = Time.unscaledTime;
                    waypointSectors.RefreshOverview(false);
                }
                return false;
            }
            // The route's first hop names the neighbouring sector, and the pointer aims at the
            // portal here that leads to it.
            var hop = FirstHop(session.Welcome.SectorId, sectorId);
            return hop.Length > 0 && NearestLandmark(self, LandmarkKind.Portal, null, null, hop, out world);
        }

        /// <summary>First sector along a shortest route <paramref name="from"/> →
        /// <paramref name="to"/>, "" if none: breadth-first over the overview's
        /// portals. Memoized per (from, to, graph size).</summary>
        string FirstHop(string from, string to)
        {
            // Only one route is cached. The key includes the sector count, so a graph that has
            // grown forces a new search; an unreachable target caches "" the same way.
            string key = from + "|" + to + "|" + waypointSectors.Sectors.Count;
            if (key == routeKey) return routeHop;
            routeKey = key;
            routeHop = "";
            // prev maps each visited sector to the first hop from `from` on the way to it; `from`
            // itself maps to "".
            var prev = new Dictionary<string, string> { [from] = "" };
            var frontier = new Queue<string>();
            frontier.Enqueue(from);
            while (frontier.Count > 0)
            {
                var at = frontier.Dequeue();
                var s = waypointSectors.Sector(at);
                if (s?.portals != null)
                    foreach (var p in s.portals)
                    {
                        var next = p?.destination_sector_id;
                        if (string.IsNullOrEmpty(next) || prev.ContainsKey(next)) continue;
                        // Neighbours of `from` are their own first hop, and deeper sectors inherit
                        // their parent's. For example, with A→B and B→C and a route from A to C,
                        // prev[B] = B, then prev[C] = prev[B] = B, so B is returned.
                        prev[next] = at == from ? next : prev[at];
                        // Breadth-first order means the first time `to` is reached is along a
                        // route with the fewest hops.
                        if (next == to) { routeHop = prev[next]; return routeHop; }
                        frontier.Enqueue(next);
                    }
            }
            return routeHop;
        }
    }
}
