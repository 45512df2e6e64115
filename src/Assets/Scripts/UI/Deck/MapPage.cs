/*
 * Runs the sector map page of the deck in one of two layouts, picked from Narrow at build time. On
 * desktop a map column (tools, notice box, strip, map field, legend) sits beside a scrolling side
 * card; on phone the map fills the page under floating tools and a tabbed sheet that holds the
 * side content. A 100 ms schedule calls Tick, which calls Sync only while the page is visible.
 * Sync refreshes the map, expires timed state, and rebuilds the side panel, legend and strip only
 * when sideDirty is set or a signature string changes. Store events and user actions mostly just
 * change fields and set sideDirty. RebuildQuests fills questSpots, which the map reads through its
 * QuestTargets delegate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using static Selbevan.Client.K;

namespace Selbevan.Client
{
    /// <summary>
    /// The sector map as a deck page: every control calls the model in MapStore.
    /// Clicking a marker selects it, and "flying to" one is one click.
    ///
    /// TWO LAYOUTS: a desktop card with the map beside a panel, and, on narrow
    /// screens, a map that fills the page with a compact strip and a details
    /// SHEET behind a button. All the state lives on this object; only the
    /// chrome is rebuilt when the layout or the locale changes.
    /// </summary>
    public class MapPage : DeckPage
    {
        /// <summary>
        /// How long a notice stays up, in unscaled seconds. ShowNotice sets noticeUntil from it,
        /// and Sync hides the box once Time.unscaledTime passes that mark.
        /// </summary>
        const float NoticeSeconds = 4f;

        readonly MapStore store;

        // Shared chrome.
        VisualElement head;
        /// <summary>
        /// The bar above the map. UpdateStrip clears and refills it with the name field, the
        /// selected marker's actions or the place hint, and hides it when none of these applies.
        /// </summary>
        VisualElement strip;
        VisualElement noticeBox;
        /// <summary>
        /// Filled by RebuildLegend. On desktop it sits under the map. On phone it is parked
        /// off-tree and only attached to the side content while the legend tab is chosen.
        /// </summary>
        VisualElement legend;
        VisualElement side;          // sector card on desktop, the sheet's by phone

        // The sheet. Null on desktop.
        VisualElement sheet;
        /// <summary>
        /// Built only by BuildPhone; RebuildSide reselects sheetTab on it so the tabs match the
        /// content after each rebuild.
        /// </summary>
        KTabs sheetTabs;
        /// <summary>
        /// The phone sheet's current tab. It lives on the page rather than in the chrome, so a
        /// rebuild for locale or layout restores it. Part compares against it.
        /// </summary>
        string sheetTab = "here";

        SectorMapView map;
        Button placeButton;
        Label cursorLabel;
        /// <summary>
        /// Reset to null whenever the side panel is rebuilt; Sync only writes to it when
        /// RebuildSide has created a fresh one in the "here" part.
        /// </summary>
        Label positionLabel;         // the side panel's, refreshed each tick
        /// <summary>
        /// Likewise reset on every side rebuild, and set again only when standings are shown.
        /// </summary>
        Label weekLabel;

        KInput nameInput;
        /// <summary>
        /// The locale the chrome was built in. Refresh rebuilds everything when I18n.Locale no
        /// longer matches it.
        /// </summary>
        string builtLocale = "";
        /// <summary>
        /// True while a map click should drop a new marker. NewMap hands the map a delegate that
        /// reads it, so the view sees changes without being told.
        /// </summary>
        bool placeMode;
        /// <summary>
        /// True from a place click on the map until the name is confirmed or cancelled.
        /// namingX/namingY hold the clicked spot, and UpdateStrip also passes them to the map as
        /// the pending marker.
        /// </summary>
        bool naming;
        double namingX, namingY;
        /// <summary>
        /// Zero means no notice is timed. Otherwise it holds the unscaled time at which Sync hides
        /// noticeBox.
        /// </summary>
        float noticeUntil;

        /// <summary>
        /// The last signature Sync rebuilt the side panel for. Together with sideDirty it decides
        /// whether RebuildSide, RebuildLegend and UpdateStrip run on a tick.
        /// </summary>
        string sideSignature = "";
        /// <summary>
        /// Set by store events and UI actions to force one rebuild on the next Sync. It starts true
        /// so the first tick fills the panel.
        /// </summary>
        bool sideDirty = true;
        /// <summary>
        /// Empty means nothing is selected. UpdateStrip clears it when the id no longer matches any
        /// marker in the store, for example after the marker was removed.
        /// </summary>
        string selectedId = "";
        /// <summary>
        /// Deadline for the armed trash button in the side list. Sync disarms once it has passed,
        /// and ArmDelete deletes only before it.
        /// </summary>
        float armedDeleteUntil;
        string armedDeleteId = "";

        /// <summary>
        /// Both PriceUi objects live on the page, not in the rebuilt panel, so a price choice and
        /// an armed buy survive the frequent side rebuilds.
        /// </summary>
        readonly PriceUi.Choices offerChoices = new PriceUi.Choices();
        readonly PriceUi.Arming offerArming = new PriceUi.Arming();

        // The quest spots on the map, refreshed with the side panel — the
        // delegate the map pulls every frame, and the legend's source.
        readonly List<MapQuestSpot> questSpots = new List<MapQuestSpot>();

        public override string Id => "map";
        public override string Icon => "map";
        public override string Hotkey => "M";

        public MapStore Store => store;

        /// <summary>
        /// Wires the store's events once, for the page's lifetime. The handlers mostly just set
        /// sideDirty so the next Sync rebuilds. The tick is scheduled on Root every 100 ms no
        /// matter which page is showing; Tick itself filters on visibility.
        /// </summary>
        public MapPage(GameSession session, SelbevanApp app, MapStore store) : base(session, app)
        {
            this.store = store;

            store.Changed += () => sideDirty = true;
            store.ActionResult += OnActionResult;
            // An offer answer disarms the buy button and marks the panel dirty. The notice is
            // skipped while map is null, because noticeBox exists only after Build.
            store.OfferResult += (text, isError) =>
            {
                offerArming.Clear();
                sideDirty = true;
                if (map != null)
                {
                    ShowNotice(isError ? NoticeTone.Danger : NoticeTone.Success, text);
                }
            };

            Root.schedule.Execute(Tick).Every(100);
        }

        /// <summary>
        /// True only while the deck is open with this page in front. Tick skips Sync otherwise, so
        /// a hidden map costs no work.
        /// </summary>
        bool Visible => App.Deck != null && App.Deck.IsOpen && App.Deck.CurrentId == Id;
        bool InGroup => Session.Group != null && Session.Group.InGroup;

        /// <summary>
        /// Opening the page drops any half-done place, naming or selection and asks the store for
        /// fresh standings and overview before the chrome is refreshed.
        /// </summary>
        public override void Show()
        {
            placeMode = false;
            naming = false;
            selectedId = "";
            sideDirty = true;
            store.RequestStandings();
            store.RefreshOverview(false);
            Refresh();
            // Refresh leaves map null when no Welcome has arrived. The resets below touch map and
            // chrome, so they wait until a later Show.
            if (map == null)
            {
                return;
            }

            // On phone the sheet starts closed and the view returns to its default. The armed
            // delete, the active place-button look and any notice are cleared with it.
            ShowSheet(false);
            map.ResetView();
            map.ClearMoveTarget();
            armedDeleteId = "";
            placeButton.EnableInClassList("k-btn--active", false);
            Ui.Show(noticeBox, false);
            noticeUntil = 0f;
            UpdateStrip();
        }

        /// <summary>
        /// Builds the chrome when it is missing or in another locale, redraws the header, then runs
        /// one Sync right away instead of waiting up to 100 ms for the tick.
        /// </summary>
        public override void Refresh()
        {
            if (Session.Welcome == null)
            {
                // Without a Welcome there is no sector to show. Clearing the root and nulling map
                // makes Tick, Show and the store handlers stand down until one arrives.
                Root.Clear();
                map = null;
                return;
            }
            if (map == null || builtLocale != I18n.Locale)
            {
                Build();
            }

            // The header is rebuilt on every Refresh, not only on Build, so its text follows the
            // current sector.
            head.Clear();
            VisualElement top = Header(I18n.T("ui.page.map"), head);
            if (Narrow)
            {
                // On phone the current sector's name is inserted into the header row just before
                // its second child, since the sheet that carries it is usually closed.
                Ui.In(Text(store.SectorName(Session.Welcome.SectorId),
                    "c-2", "t-14", "ml-12", "nowrap"), top).PlaceBehind(top[1]);
            }
            Sync();
        }

        /// <summary>
        /// Throws away the whole tree and builds the layout for the current width. Any open naming
        /// is dropped because its text field goes with the old strip.
        /// </summary>
        void Build()
        {
            Root.Clear();
            builtLocale = I18n.Locale;
            naming = false;

            head = Ui.In(K.Box("no-shrink"), Root);

            // Null marks the desktop layout. ShowSheet relies on this to do nothing there, and
            // BuildPhone sets it again.
            sheet = null;
            if (Narrow)
            {
                BuildPhone();
                return;
            }

            // Desktop: the card — map beside the panel.
            VisualElement row = Ui.In(K.Box("d-cols"), Root);

            VisualElement mapColumn = Ui.In(Col("d-col"), row);

            VisualElement tools = Ui.In(Row("no-shrink", "mb-12"), mapColumn);
            placeButton = Ui.In(Ui.Cls(K.Button(I18n.T("sectorMap.placeMarker"), () => SetPlaceMode(!placeMode),
                Tone.Secondary, Size.S, "plus"), "mr-8"), tools);
            placeButton.EnableInClassList("k-btn--active", placeMode);
            // The zoom and reset lambdas read this.map when clicked, so they act on the map
            // created further down in this method.
            Ui.In(IconButton("minus", () => this.map.ZoomBy(1f / SectorMapView.ZoomStep), I18n.T("sectorMap.zoomOut")), tools);
            Ui.In(IconButton("plus", () => this.map.ZoomBy(SectorMapView.ZoomStep), I18n.T("sectorMap.zoomIn")), tools);
            Ui.In(Ui.Cls(K.Button(I18n.T("sectorMap.resetView"), () => this.map.ResetView(),
                Tone.Ghost, Size.S), "ml-8"), tools);
            Ui.In(Spacer(), tools);
            cursorLabel = Ui.In(Text("", "c-muted", "t-12"), tools);

            noticeBox = Ui.In(K.Box("no-shrink"), mapColumn);
            Ui.Show(noticeBox, false);

            strip = Ui.In(Well("row", "no-shrink", "mb-12"), mapColumn);
            strip.style.flexWrap = Wrap.Wrap;
            Ui.Show(strip, false);

            // Overflow is hidden so the map is clipped to the field's rounded 28-pixel corners.
            VisualElement field = Ui.In(K.Box("grow"), mapColumn);
            field.style.overflow = Overflow.Hidden;

            // The map's own backdrop, rounded like every page's card.
            field.style.backgroundColor = new Color(1f, 1f, 1f, 0.03f);
            field.style.borderTopLeftRadius = field.style.borderTopRightRadius
                = field.style.borderBottomLeftRadius = field.style.borderBottomRightRadius = 28f;
            field.style.borderTopWidth = field.style.borderRightWidth
                = field.style.borderBottomWidth = field.style.borderLeftWidth = 1f;
            field.style.borderTopColor = field.style.borderRightColor
                = field.style.borderBottomColor = field.style.borderLeftColor = new Color(1f, 1f, 1f, 0.08f);

            this.map = NewMap(field);

            legend = Ui.In(K.Box("wrap-row", "no-shrink", "mt-12"), mapColumn);

            // side is the scroll view's content container, the element RebuildSide clears and
            // fills. The two labels are nulled because the ones they pointed at left with the old
            // tree.
            VisualElement sideCard = Ui.In(K.Box("d-side", "glass"), row);
            side = Ui.In(Scroll(), sideCard).contentContainer;
            positionLabel = weekLabel = null;
            sideDirty = true;
        }

        /// <summary>A map view on this page's wiring — either layout.</summary>
        SectorMapView NewMap(VisualElement host)
        {
            SectorMapView view = Ui.In(new SectorMapView(Session, store), host);
            view.PlaceMode = () => placeMode;
            view.MoveRequested += FlyTo;
            view.PlaceRequested += BeginNaming;
            view.QuestTargets = QuestTargets;
            view.MarkerClicked += (marker) => Select(marker.Id);
            return view;
        }

        /// <summary>
        /// The phone's shape: the map fills the page, a compact strip of its own
        /// stays on top, a sheet holds the details behind a button, and the zoom
        /// controls float beside the map.
        /// </summary>
        void BuildPhone()
        {
            VisualElement host = Ui.In(K.Box("grow", "m-host"), Root);
            map = NewMap(host);
            map.FillView = true;

            VisualElement top = Ui.In(K.Box("m-top"), host);
            // Ignore on the overlay box itself lets taps on its empty area reach the map below,
            // while the notice and strip inside still take their own clicks. The tools box does
            // the same.
            top.pickingMode = PickingMode.Ignore;
            noticeBox = Ui.In(K.Box("no-shrink"), top);
            Ui.Show(noticeBox, false);
            strip = Ui.In(K.Box("row", "no-shrink", "m-strip", "glass-solid"), top);
            strip.style.flexWrap = Wrap.Wrap;
            Ui.Show(strip, false);

            VisualElement tools = Ui.In(K.Box("m-tools"), host);
            tools.pickingMode = PickingMode.Ignore;
            Ui.In(Ui.Cls(IconButton("plus", () => map.ZoomBy(SectorMapView.ZoomStep)), "m-tool"), tools);
            Ui.In(Ui.Cls(IconButton("minus", () => map.ZoomBy(1f / SectorMapView.ZoomStep)), "m-tool"), tools);
            Ui.In(Ui.Cls(IconButton("rotate-cw", () => map.ResetView()), "m-tool"), tools);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.mobile.map.sheet"), () => ShowSheet(true),
                Tone.Secondary, Size.M, "chevron-up"), "m-sheetbtn"), host);

            sheet = Ui.In(K.Box("m-sheet", "glass-solid"), host);
            VisualElement sheetRow = Ui.In(K.Box("row", "no-shrink", "mb-8"), sheet);
            // A tab change stores the id and marks the panel dirty, so the next Sync fills the
            // sheet with that tab's part.
            sheetTabs = new KTabs(id => { sheetTab = id; sideDirty = true; }, true);
            sheetTabs
                .Add("here", I18n.T("ui.mobile.map.here"))
                .Add("markers", I18n.T("ui.mobile.map.markers"))
                .Add("legend", I18n.T("ui.mobile.map.legend"))
                .Add("sectors", I18n.T("ui.mobile.map.sectors"));
            sheetTabs.Select(sheetTab, false);
            Ui.In(Ui.Cls(sheetTabs, "grow"), sheetRow);
            Ui.In(Ui.Cls(IconButton("chevron-down", () => ShowSheet(false)), "ml-8"), sheetRow);
            side = Ui.In(Scroll("grow"), sheet).contentContainer;
            Ui.Show(sheet, false);

            // Parked off-tree: only the desktop card puts these in the page.
            placeButton = K.Button(I18n.T("sectorMap.placeMarker"), null, Tone.Secondary, Size.S);
            cursorLabel = Text("");
            legend = K.Box("wrap-row");
            positionLabel = weekLabel = null;
            sideDirty = true;
        }

        /// <summary>
        /// Has no effect on desktop, where sheet is null. Opening marks the panel dirty so the
        /// sheet shows current content, not what it held when last closed.
        /// </summary>
        void ShowSheet(bool on)
        {
            if (sheet == null)
            {
                return;
            }
            Ui.Show(sheet, on);
            if (on)
            {
                sideDirty = true;
            }
        }

        /// <summary>Phone only: which sheet part the tabs show. Always true on desktop.</summary>
        bool Part(string id) => !Narrow || sheetTab == id;

        /// <summary>
        /// Runs every 100 ms. It returns early before Build, while hidden, or without a Welcome,
        /// because Sync dereferences map and the chrome fields.
        /// </summary>
        void Tick()
        {
            if (map == null || !Visible || Session.Welcome == null)
            {
                return;
            }
            Sync();
        }

        /// <summary>
        /// The per-tick update: map first, then the two timers, the place button, a conditional
        /// side rebuild, and finally the live labels that change every tick without a rebuild.
        /// </summary>
        void Sync()
        {
            map.Refresh();

            if (noticeUntil > 0f && Time.unscaledTime > noticeUntil)
            {
                noticeUntil = 0f;
                Ui.Show(noticeBox, false);
            }
            // The armed trash button lasts about 3 seconds. Marking dirty rebuilds the row, so the
            // red tint and "really?" tooltip go away.
            if (armedDeleteId.Length > 0 && Time.unscaledTime > armedDeleteUntil)
            {
                armedDeleteId = "";
                sideDirty = true;
            }
            placeButton.SetEnabled(!store.InInstance);

            // The side panel is rebuilt only when something it shows changed:
            // locale, sector, group, landmarks, the shared marker, the busy flag
            // and the quest set.
            string signature = I18n.Locale + "|" + Session.Welcome.SectorId
                + "|" + InGroup + "|" + Session.Landmarks.Count
                + "|" + (store.Shared != null) + "|" + store.Busy
                + "|" + QuestSignature();
            if (sideDirty || signature != sideSignature)
            {
                sideSignature = signature;
                sideDirty = false;
                RebuildSide();
                RebuildLegend();
                // During naming the strip holds the text field. UpdateStrip would replace it and
                // lose what the player has typed, so a rebuild during naming leaves the strip
                // alone.
                if (!naming)
                {
                    UpdateStrip();
                }
            }

            if (positionLabel != null)
            {
                positionLabel.text = Session.HasSelf
                    ? Coords(Session.Self.X, Session.Self.Y) : "—";
            }
            // The hover readout is cleared when the pointer leaves the map. Both labels go through
            // Coords, so they read the same grid reference.
            cursorLabel.text = map.HasHover ? Coords(map.HoverX, map.HoverY) : "";
            // The countdown text is rewritten every tick from the end time the standings carry, so
            // it counts down without a panel rebuild.
            if (weekLabel != null && store.Standings != null)
            {
                weekLabel.text = WeekEnds(store.Standings.WeekEndsAtUnixMs);
            }
        }

        /// <summary>One-click travel: move server-side and mark the target on the map.</summary>
        void FlyTo(double x, double y)
        {
            Session.ReleaseAllFiring();
            Session.MoveTo(x, y);
            map.SetMoveTarget(x, y);
        }

        #region placing

        /// <summary>
        /// Entering place mode inside an instance is refused with a warning and treated as leaving
        /// it. Entering drops the selection so the strip shows the hint; leaving cancels any
        /// naming.
        /// </summary>
        void SetPlaceMode(bool on)
        {
            if (on && store.InInstance)
            {
                ShowNotice(NoticeTone.Warning, I18n.T("sectorMap.instanced"));
                on = false;
            }
            placeMode = on;
            placeButton.EnableInClassList("k-btn--active", on);
            if (on)
            {
                selectedId = "";
            }
            else
            {
                naming = false;
            }
            sideDirty = true;
            UpdateStrip();
        }

        /// <summary>
        /// Called by the map on a place click. Inside an instance it only warns. Otherwise it
        /// stores the spot and drops the selection so UpdateStrip shows the name field.
        /// </summary>
        void BeginNaming(double x, double y)
        {
            if (store.InInstance)
            {
                ShowNotice(NoticeTone.Warning, I18n.T("sectorMap.instanced"));
                return;
            }
            naming = true;
            namingX = x;
            namingY = y;
            selectedId = "";
            sideDirty = true;
            // The name field lives in the strip — the sheet would cover it.
            ShowSheet(false);
            UpdateStrip();
        }

        /// <summary>
        /// An empty or all-space name is refused without a notice: on touch the field is marked in
        /// error, on desktop it gets the focus back. A busy store also leaves naming on, so the
        /// player can retry with the same text.
        /// </summary>
        void ConfirmNaming()
        {
            string name = nameInput == null ? "" : nameInput.Value.Trim();
            if (name.Length == 0)
            {
                if (SelbevanApp.Touch)
                {
                    nameInput?.Field.AddToClassList("k-input--error");
                }
                else
                {
                    nameInput?.Field.Focus();
                }
                return;
            }
            if (!store.Place(name, namingX, namingY))
            {
                ShowNotice(NoticeTone.Warning, I18n.T("ui.map.busy"));
                return;
            }
            // Text focus is released before SetPlaceMode(false), which ends naming and redraws the
            // strip without the field.
            App.BlurText();
            naming = false;
            SetPlaceMode(false);
        }

        /// <summary>
        /// Toggles the selection: clicking the selected marker again clears it. For example, with
        /// "a" selected, Select("a") gives "" and Select("b") gives "b". Any naming is dropped.
        /// </summary>
        void Select(string id)
        {
            selectedId = selectedId == id ? "" : id;
            naming = false;
            sideDirty = true;
            if (selectedId.Length > 0)
            {
                // The strip shows the selection — the sheet must not cover the map.
                ShowSheet(false);
            }
            UpdateStrip();
        }

        /// <summary>
        /// A linear search of the store's markers. It returns null for an empty id or for an id no
        /// longer present, and UpdateStrip reads null as no selection.
        /// </summary>
        MapMarker Selected()
        {
            foreach (MapMarker marker in store.Markers)
            {
                if (marker.Id == selectedId)
                {
                    return marker;
                }
            }
            return null;
        }
        #endregion

        #region notices

        /// <summary>
        /// Errors from any marker action show as a danger notice. Of the successes, only a share
        /// gets a notice; the others show through the panel rebuild that store.Changed triggers.
        /// </summary>
        void OnActionResult(MapStore.MarkerAction action, string error)
        {
            if (map == null)
            {
                return;
            }
            if (error.Length > 0)
            {
                ShowNotice(NoticeTone.Danger, error);
            }
            else if (action == MapStore.MarkerAction.Share)
            {
                ShowNotice(NoticeTone.Success, I18n.T("ui.map.shared"));
            }
        }

        /// <summary>
        /// Keeps one notice at a time: a new one replaces the old and restarts the NoticeSeconds
        /// timer.
        /// </summary>
        void ShowNotice(NoticeTone tone, string text)
        {
            noticeBox.Clear();
            Ui.In(Ui.Cls(Notice(tone, text), "mb-12"), noticeBox);
            Ui.Show(noticeBox, true);
            noticeUntil = Time.unscaledTime + NoticeSeconds;
        }
        #endregion

        #region the map strip

        /// <summary>
        /// Shows the first state that applies: the name field while naming, then the selected
        /// marker's actions, then the place hint, else nothing. The selection and pending spot are
        /// pushed to the map first, so the map and strip agree.
        /// </summary>
        void UpdateStrip()
        {
            strip.Clear();
            nameInput = null;
            MapMarker marker = Selected();
            if (marker == null)
            {
                selectedId = "";
            }

            map.SelectedId = selectedId;
            map.HasPending = naming;
            map.PendingX = namingX;
            map.PendingY = namingY;

            if (naming)
            {
                // A NameMaxLength of zero or less is passed as -1 to the input.
                nameInput = K.Input("", false, store.NameMaxLength > 0 ? store.NameMaxLength : -1)
                    .Small().Placeholder(I18n.T("sectorMap.markerNamePlaceholder")).OnSubmit(ConfirmNaming);
                Ui.In(Ui.Cls(nameInput, "grow"), strip);
                nameInput.Field.style.marginBottom = 0;
                nameInput.style.minWidth = 160f;
                Ui.In(Text(Coords(namingX, namingY), "c-muted", "t-12", "ml-12"), strip);
                Ui.In(Ui.Cls(K.Button(I18n.T("sectorMap.markerConfirm"), ConfirmNaming,
                    Tone.Primary, Size.S), "ml-12"), strip);
                Ui.In(Ui.Cls(K.Button(I18n.T("shop.cancel"), () =>
                {
                    naming = false;
                    UpdateStrip();
                }, Tone.Ghost, Size.S), "ml-8"), strip);

                // Focus one frame later, on desktop only.
                TextField field = nameInput.Field;
                if (!SelbevanApp.Touch)
                {
                    field.schedule.Execute(() => field.Focus());
                }
            }
            else if (marker != null)
            {
                // Id and position are copied into locals so the button lambdas keep this marker's
                // values after the strip is rebuilt.
                string id = marker.Id;
                double x = marker.X, y = marker.Y;

                Ui.In(SocialActions.Plain(marker.Name, "t-14", "t-medium", "nowrap"), strip).style.flexShrink = 1f;
                Ui.In(Text(Coords(x, y), "c-muted", "t-12", "ml-12"), strip);
                Ui.In(Spacer(), strip);

                string markerName = marker.Name;
                // Read once when the strip is built; the button's label and tone come from this
                // value until the next UpdateStrip.
                bool waypoint = store.IsWaypoint(x, y);
                Ui.In(Ui.Cls(K.Button(I18n.T("ui.map.flyTo"), () => FlyTo(x, y),
                    Tone.Secondary, Size.S, "target"), "mr-8", "mb-4"), strip);
                Ui.In(Ui.Cls(K.Button(I18n.T(waypoint ? "ui.map.waypointClear" : "ui.map.waypointSet"),
                        () => store.SetWaypoint(x, y, markerName),
                        waypoint ? Tone.Secondary : Tone.Primary,
                        Size.S, "crosshair"), "mr-8", "mb-4"), strip);
                Ui.In(Ui.Cls(K.Button(I18n.T("sectorMap.share"), () => Share(id),
                    Tone.Secondary, Size.S, "users"), "mr-8", "mb-4"), strip)
                    .SetEnabled(InGroup && !store.Busy);
                // The strip's delete goes through App.Social.Confirm under a per-marker key,
                // whereas the side list uses this page's own ArmDelete timer.
                Ui.In(Ui.Cls(App.Social.Confirm("map.delete." + id,
                    I18n.T("sectorMap.delete"), () => Delete(id), Size.S), "mb-4"), strip)
                    .SetEnabled(!store.Busy);
                Ui.In(IconButton("x", () => Select(id)), strip);
            }
            else if (placeMode)
            {
                Ui.In(K.Icon("crosshair", 16f, Theme.TextSecondary), strip);
                Ui.In(Text(I18n.T("ui.map.placeHint"), "c-2", "ml-8"), strip);
            }
            else
            {
                Ui.Show(strip, false);
                return;
            }
            Ui.Show(strip, true);
        }

        /// <summary>
        /// The armed state is dropped first, so a refused delete does not leave the button red.
        /// When the store takes it, a selection on that marker is cleared and the strip redrawn.
        /// </summary>
        void Delete(string id)
        {
            armedDeleteId = "";
            if (!store.Remove(id))
            {
                ShowNotice(NoticeTone.Warning, I18n.T("ui.map.busy"));
                return;
            }
            if (selectedId == id)
            {
                selectedId = "";
            }
            sideDirty = true;
            UpdateStrip();
        }

        /// <summary>
        /// Only a store refusal is handled here. The success notice arrives later through
        /// OnActionResult with the Share action.
        /// </summary>
        void Share(string id)
        {
            if (!store.Share(id))
            {
                ShowNotice(NoticeTone.Warning, I18n.T("ui.map.busy"));
            }
        }

        /// <summary>
        /// The marker pack under the list — the paid flow: pay the price the
        /// server names, then see what it gave.
        /// </summary>
        void MarkerOfferRow(VisualElement side)
        {
            ServiceOffer pack = store.MarkerPack;
            PlayerState player = Session.Player;
            if (pack == null || player == null)
            {
                return;
            }

            VisualElement box = Ui.In(K.Box("pr-offer", "mt-12"), side);
            Ui.In(Text(I18n.T("premiumService.map_marker_pack"), "t-14", "t-medium", "wrap"), box);
            if (pack.Grants > 0)
            {
                Ui.In(Text(I18n.T("ui.prices.markers.offer", ("count", pack.Grants)),
                    "c-2", "t-12", "wrap", "mb-8"), box);
            }
            // The buy control is disabled while an offer is in flight. Its first callback only
            // asks for a rebuild; the second receives the chosen price and starts the purchase.
            Ui.In(PriceUi.ServiceBuy(pack, player, offerChoices, offerArming, "markers",
                I18n.T("ui.prices.markers.buy"), !store.OfferBusy, () => sideDirty = true, (price) =>
            {
                sideDirty = true;
                if (!store.BuyMarkerPack(price))
                {
                    ShowNotice(NoticeTone.Warning, I18n.T("ui.map.busy"));
                    return;
                }
                // A beat beyond the 6 s window: an unanswered purchase must not
                // leave the buy button sitting disabled.
                Root.schedule.Execute(store.ExpireOffer).StartingIn(6100);
            }, Size.S), box);
        }

        /// <summary>First press arms (the button turns red and reads "really?"), second removes.</summary>
        void ArmDelete(string id)
        {
            if (armedDeleteId == id && Time.unscaledTime <= armedDeleteUntil)
            {
                Delete(id);
                return;
            }
            armedDeleteId = id;
            armedDeleteUntil = Time.unscaledTime + 3f;
            sideDirty = true;
        }

        /// <summary>
        /// The map's quest pull — asked every frame, so it hands back the list
        /// the page keeps up to date instead of rebuilding one.
        /// </summary>
        IReadOnlyList<MapQuestSpot> QuestTargets() => questSpots;

        /// <summary>
        /// Everything that fills the quests block — per quest: its id and
        /// whether it is tracked; plus the sector count and the waypoint.
        /// </summary>
        string QuestSignature()
        {
            PlayerState player = Session.Player;
            if (player == null)
            {
                return "";
            }
            StringBuilder built = new StringBuilder();
            foreach (ActiveQuest quest in player.ActiveQuests)
            {
                built.Append(quest.QuestId).Append(quest.Tracked ? '*' : ',');
            }
            built.Append(store.Sectors.Count).Append(store.Waypoint != null
                ? store.Waypoint.Name + store.Waypoint.X : "");
            return built.ToString();
        }

        /// <summary>
        /// The quests block of the panel, and the marker set it hands the map.
        /// Hidden when the player runs no quest. Built empty first, so the
        /// delegate never reads spots a track change left behind.
        /// </summary>
        void RebuildQuests(VisualElement side)
        {
            // The list is emptied before the early returns, so a player with no quests, or none
            // yet loaded, leaves no old spots on the map.
            questSpots.Clear();
            PlayerState player = Session.Player;
            if (player == null || player.ActiveQuests.Count == 0)
            {
                return;
            }

            Ui.In(Section(I18n.T("ui.map.questsTitle"), false), side);
            foreach (ActiveQuest quest in player.ActiveQuests)
            {
                QuestInfo def = Session.Quest(quest.QuestId);
                string id = quest.QuestId;
                bool tracked = quest.Tracked;
                // Falls back to the raw quest id when Session has no definition for it.
                string name = def != null ? I18n.Def("quests", def.NameKey) : id;

                VisualElement row = Ui.In(K.Box("k-rowitem"), side);
                Ui.In(Dot(tracked ? Theme.Accent : Theme.TextMuted), row);
                VisualElement info = Ui.In(Col("grow"), row);
                Ui.In(Text(name, "t-14", "t-medium", "nowrap"), info);

                Landmark place;
                if (store.QuestTarget(def, out place))
                {
                    double x = place.X, y = place.Y;
                    string placeName = LandmarkName(place);
                    questSpots.Add(new MapQuestSpot
                    {
                        QuestId = id,
                        Name = name,
                        Place = placeName,
                        X = x,
                        Y = y,
                        Tracked = tracked,
                    });
                    Ui.In(Text(placeName, "c-muted", "t-12", "nowrap"), info);
                    Ui.In(IconButton("target", () => FlyTo(x, y), I18n.T("ui.map.flyTo")), row);
                }
                else
                {
                    // A spatial quest with no spot here is elsewhere; the rest
                    // run against no place at all.
                    Ui.In(Text(I18n.T(Spatial(def)
                        ? "ui.map.questElsewhere" : "ui.map.questNoPlace"),
                        "c-muted", "t-12", "nowrap"), info);
                }

                // The crosshair toggles tracking: on a tracked quest it sends an empty id to
                // untrack, otherwise it tracks this quest. Captured at build, the flag stays fixed
                // until the next rebuild.
                VisualElement track = Ui.In(IconButton("crosshair",
                    () => Session.TrackQuest(tracked ? "" : id),
                    I18n.T(tracked ? "quest.untrack" : "quest.track")), row);
                if (tracked)
                {
                    track.AddToClassList("k-btn--active");
                }
            }
        }

        /// <summary>Whether a quest's condition points at a place.</summary>
        static bool Spatial(QuestInfo info) => info != null && (
            info.ConditionKind == QuestConditionKind.DestroyNpcs
            || info.ConditionKind == QuestConditionKind.DeliverResource
            || info.ConditionKind == QuestConditionKind.ReachSector
            || info.ConditionKind == QuestConditionKind.DeliverToStation);

        /// <summary>A place's name for the quests block — its own, its portal's destination, its resource's.</summary>
        string LandmarkName(Landmark lm)
        {
            string built = string.IsNullOrEmpty(lm.NameKey) ? "" : I18n.Def("sectors", lm.NameKey);
            if (lm.Kind == LandmarkKind.Portal && !string.IsNullOrEmpty(lm.DestinationSectorId))
            {
                built = (built.Length > 0 ? built + " → " : "→ ") + store.SectorName(lm.DestinationSectorId);
            }
            if (built.Length == 0 && !string.IsNullOrEmpty(lm.ResourceId))
            {
                built = Session.NameOf(lm.ResourceId);
            }
            return built.Length > 0 ? built : Coords(lm.X, lm.Y);
        }
        #endregion

        #region the side panel

        /// <summary>
        /// Clears the panel and refills it part by part. Every part is filled on desktop; on phone
        /// only the current tab's part, through Part. Order: here, quests, markers, station demand,
        /// standings, sectors.
        /// </summary>
        void RebuildSide()
        {
            side.Clear();
            positionLabel = null;
            weekLabel = null;

            Welcome welcome = Session.Welcome;
            if (welcome == null)
            {
                return;
            }

            MapStore.SectorEntry entry = store.Sector(welcome.SectorId);
            // On phone the parked legend element is moved into the sheet only for the legend tab;
            // RebuildLegend fills it in the same Sync right after.
            if (Narrow)
            {
                sheetTabs.Select(sheetTab, false);
                if (sheetTab == "legend")
                {
                    Ui.In(legend, side);
                }
            }

            // Tab "here" — where the player stands, whole when no tab exists.
            if (Part("here"))
            {
                Ui.In(Caption(I18n.T("ui.map.currentSector")), side);
                Ui.In(Text(store.SectorName(welcome.SectorId),
                    "d-h2", "mt-4"), side);
                if (entry != null)
                {
                    VisualElement badges = Ui.In(K.Box("wrap-row", "mt-4", "mb-8"), side);
                    Badges(entry, badges, false);
                }
                VisualElement posRow = Ui.In(KeyValue(I18n.T("ui.map.position"), "—"), side);
                // The value label of the key-value row is kept so Sync can write the live position
                // into it each tick.
                positionLabel = posRow.Q<Label>(className: "k-kv__v");
                Ui.In(KeyValue(I18n.T("ui.map.size"), $"{welcome.SectorWidth:0} × {welcome.SectorHeight:0}"), side);

                MapStore.WaypointTarget waypoint = store.Waypoint;
                if (waypoint != null)
                {
                    double wx = waypoint.X, wy = waypoint.Y;
                    VisualElement waypointCard = Ui.In(Card("mt-12"), side);
                    VisualElement waypointRow = Ui.In(Row(), waypointCard);
                    Ui.In(Ui.Cls(K.Icon("crosshair", 18f, Theme.Accent), "mr-8"), waypointRow);
                    VisualElement waypointInfo = Ui.In(Col("grow"), waypointRow);
                    Ui.In(Caption(I18n.T("ui.map.waypoint")), waypointInfo);
                    Ui.In(SocialActions.Plain(waypoint.Name.Length > 0
                        ? waypoint.Name : Coords(wx, wy), "t-16", "t-medium", "nowrap"), waypointInfo);
                    Ui.In(IconButton("target", () => FlyTo(wx, wy), I18n.T("ui.map.flyTo")), waypointRow);
                    Ui.In(IconButton("x", store.ClearWaypoint, I18n.T("ui.map.waypointClear")), waypointRow);
                }
            }

            // Quests live in the map's own panel. Outside the "here" tab the rows
            // go to an off-tree element that nothing renders, which still
            // refreshes the spots the map reads.
            RebuildQuests(Part("here") ? side : new VisualElement());

            // Tab "markers".
            if (Part("markers"))
            {
                int capacity = store.MarkerMax;
                Ui.In(Section(I18n.T("sectorMap.markersTitle"), Narrow), side);

                MapMarker shared = store.Shared;
                // The marker shared by a group member is listed first, with a green dot and the
                // sender. It has fly-to and waypoint buttons but no share or delete.
                if (shared != null)
                {
                    double x = shared.X, y = shared.Y;
                    string sharedName = shared.Name;
                    VisualElement row = Ui.In(K.Box("k-rowitem"), side);
                    Ui.In(Dot(Theme.Success), row);
                    VisualElement info = Ui.In(Col("grow"), row);
                    Ui.In(SocialActions.Plain(shared.Name, "t-14", "t-medium", "nowrap"), info);
                    Ui.In(Text(I18n.T("ui.map.sharedBy", ("name", store.SharedSender)),
                        "c-success", "t-12", "nowrap"), info);
                    Ui.In(IconButton("target", () => FlyTo(x, y), I18n.T("ui.map.flyTo")), row);
                    Ui.In(IconButton("crosshair", () => store.SetWaypoint(x, y, sharedName),
                        I18n.T("ui.map.waypointSet")), row);
                }

                foreach (MapMarker marker in store.Markers)
                {
                    string id = marker.Id;
                    double x = marker.X, y = marker.Y;

                    VisualElement row = Ui.In(K.Box("k-rowitem", "k-rowitem--click"), side);
                    if (id == selectedId)
                    {
                        row.AddToClassList("k-rowitem--selected");
                    }
                    Ui.In(Dot(Theme.ValuePremium), row);
                    VisualElement info = Ui.In(Col("grow"), row);
                    Ui.In(SocialActions.Plain(marker.Name, "t-14", "t-medium", "nowrap"), info);
                    Ui.In(Text(Coords(x, y), "c-muted", "t-12", "nowrap"), info);

                    string markerName = marker.Name;
                    Ui.In(IconButton("target", () => FlyTo(x, y), I18n.T("ui.map.flyTo")), row);
                    var waypoint = Ui.In(IconButton("crosshair", () => store.SetWaypoint(x, y, markerName),
                        I18n.T(store.IsWaypoint(x, y) ? "ui.map.waypointClear" : "ui.map.waypointSet")), row);
                    if (store.IsWaypoint(x, y))
                    {
                        waypoint.AddToClassList("k-btn--active");
                    }
                    Ui.In(IconButton("users", () => Share(id), I18n.T("sectorMap.share")), row).SetEnabled(InGroup && !store.Busy);
                    bool armed = armedDeleteId == id;
                    // The trash button goes through ArmDelete: the first press arms it, the second
                    // within the window deletes. While armed, its tooltip and tint switch to the
                    // danger look.
                    var delete = Ui.In(IconButton("trash-2", () => ArmDelete(id),
                        I18n.T(armed ? "ui.social.really" : "sectorMap.delete")), row);
                    delete.SetEnabled(!store.Busy);
                    if (armed)
                    {
                        delete.style.backgroundColor = new Color(Theme.Danger.r, Theme.Danger.g, Theme.Danger.b, 0.28f);
                        SetIconTint(delete[0], Theme.Danger);
                    }

                    // The whole row selects the marker, but the walk from the click target up to
                    // the row returns early when it passes a Button. That way pressing fly-to,
                    // share or delete does not also toggle the selection.
                    row.RegisterCallback<ClickEvent>((ClickEvent evt) =>
                    {
                        for (VisualElement node = evt.target as VisualElement; node != null && node != row; node = node.parent)
                        {
                            if (node is Button)
                            {
                                return;
                            }
                        }
                        Select(id);
                    });
                }

                // Inside an instance only the instanced note is shown, with no empty hint, limit
                // or pack offer. The group hint below is shown either way.
                if (store.InInstance)
                {
                    Ui.In(Text(I18n.T("sectorMap.instanced"), "c-muted", "t-12", "wrap", "mt-8"), side);
                }
                else
                {
                    if (store.Markers.Count == 0 && shared == null)
                    {
                        Ui.In(Empty(I18n.T(Narrow ? "ui.mobile.map.noMarkers" : "ui.map.noMarkersHint")), side);
                    }
                    else
                    {
                        Ui.In(Text(I18n.T(SelbevanApp.Touch ? "ui.mobile.map.holdHint" : "ui.map.markerHint"),
                            "c-muted", "t-12", "wrap", "mt-8"), side);
                    }
                    if (capacity > 0)
                    {
                        Ui.In(Text(I18n.T("ui.map.markerLimit", ("here", store.Markers.Count), ("max", capacity)),
                            "c-muted", "t-12", "wrap", "mt-4"), side);
                    }
                    MarkerOfferRow(side);
                }
                if (store.Markers.Count > 0 && !InGroup)
                {
                    Ui.In(Text(I18n.T("ui.map.shareNeedsGroup"), "c-muted", "t-12", "wrap", "mt-4"), side);
                }
            }

            // Tab "here" (cont.) — what the stations here demand.
            bool hasDemand = false;
            // The station demand belongs to the "here" part. Stations are skipped on other phone
            // tabs, and resources Session cannot resolve are skipped too.
            foreach (Landmark station in Session.Landmarks)
            {
                if (station.Kind != LandmarkKind.Station || !Part("here"))
                {
                    continue;
                }
                foreach (string resourceId in station.DemandResourceIds)
                {
                    ResourceInfo resource = Session.Resource(resourceId);
                    if (resource == null)
                    {
                        continue;
                    }
                    // The section heading is added once, before the first resolved resource, so
                    // stations without known demand leave no empty section.
                    if (!hasDemand)
                    {
                        Ui.In(Section(I18n.T("sectorMap.demandTitle"), false), side);
                    }
                    hasDemand = true;
                    VisualElement row = Ui.In(Row("mb-8"), side);
                    Ui.In(Dot(Theme.Token(resource.ColorToken)), row);
                    Ui.In(Text(I18n.T("sectorMap.demandEntry",
                        ("station", I18n.Def("sectors", station.NameKey)), ("resource", I18n.Def("resources", resource.NameKey))),
                        "c-2", "nowrap"), row);
                }
            }

            FactionSectorStandings standing = store.Standings;

            // Tab "here" (cont.) — standings and the weekly turn.
            if (standing != null && Part("here"))
            {
                Ui.In(Section(I18n.T("sectorOverview.factionStandingsTitle"), false), side);
                VisualElement standingsBox = Ui.In(Card("mb-8"), side);
                List<(string Faction, long Points)> rows = new List<(string, long)>();
                foreach (FactionStanding fs in standing.Standings)
                {
                    rows.Add((fs.FactionId, fs.Points));
                }
                Standings(standingsBox, standing.ControllingFactionId, rows);
                // weekLabel is assigned here so Sync can update the countdown each tick; it stays
                // null when standings are missing or the part is hidden.
                weekLabel = Ui.In(Text(WeekEnds(standing.WeekEndsAtUnixMs), "c-muted", "t-12", "mt-8"), standingsBox);
            }

            // Tab "sectors" — the whole world.
            if (!Part("sectors"))
            {
                return;
            }
            VisualElement galaxy = Ui.In(Row(), side);
            Ui.In(Ui.Cls(Section(I18n.T("sectorOverview.title"), Narrow), "grow"), galaxy);
            Ui.In(IconButton("rotate-cw", () => store.RefreshOverview(true), I18n.T("ui.map.refresh")), galaxy);
            // A failed load shows an error above the list. With an empty list and no failure the
            // "loading" text is shown. Either way any sectors already held are still listed.
            if (store.Overview == MapStore.OverviewState.Failed)
            {
                Ui.In(Ui.Cls(Notice(NoticeTone.Danger, I18n.T("sectorOverview.loadError")), "mb-8"), side);
            }
            else if (store.Sectors.Count == 0)
            {
                Ui.In(Empty(I18n.T("sectorOverview.loading")), side);
            }
            foreach (MapStore.SectorEntry sector in store.Sectors)
            {
                // The current sector's card is told whether the live standings are shown above, so
                // it does not repeat them.
                Ui.In(SectorCard(sector, sector.id == welcome.SectorId, standing != null), side);
            }
        }

        /// <summary>
        /// One sector's card: its badges, demand, level floor and PvP state, the
        /// standings while it is contested, and its portals.
        /// </summary>
        VisualElement SectorCard(MapStore.SectorEntry sector, bool here, bool liveShown)
        {
            VisualElement card = Card("mb-8");
            if (here)
            {
                // The current sector gets a lighter border on three sides to tell it apart in the
                // list.
                card.style.borderLeftColor = card.style.borderRightColor = card.style.borderBottomColor
                    = new Color(1f, 1f, 1f, 0.4f);
            }

            VisualElement head = Ui.In(K.Box("wrap-row"), card);
            head.style.alignItems = Align.Center;
            Ui.In(Text(I18n.Def("sectors", sector.name_key), "t-16", "t-medium", "mr-8", "mb-4"), head);
            Badges(sector, head, here);

            if (sector.demand != null && sector.demand.Length > 0)
            {
                List<string> names = new List<string>();
                foreach (string id in sector.demand)
                {
                    names.Add(Session.NameOf(id));
                }
                Ui.In(Text(I18n.T("sectorOverview.demand", ("resourceNames", string.Join(", ", names))),
                    "c-2", "t-12", "wrap", "mt-4"), card);
            }
            Ui.In(Text(sector.min_level_to_enter <= 0
                    ? I18n.T("sectorOverview.noMinLevel")
                    : I18n.T("portal.minLevel", ("level", sector.min_level_to_enter)),
                "c-muted", "t-12", "mt-4"), card);

            // The sector we stand in shows the LIVE table up top instead — the
            // snapshot only changes on a points push, so a second copy would lag.
            if (sector.contested && !(here && liveShown))
            {
                VisualElement well = Ui.In(Well("mt-8"), card);
                List<(string Faction, long Points)> rows = new List<(string, long)>();
                // A null standings array counts as empty, which Standings shows as "no
                // contributions".
                foreach (MapStore.SectorStanding standing in sector.faction_standings ?? new MapStore.SectorStanding[0])
                {
                    rows.Add((standing.faction_id, standing.points));
                }
                Standings(well, sector.controlling_faction_id, rows);
            }

            VisualElement portals = Ui.In(Col("mt-8"), card);
            if (sector.portals == null || sector.portals.Length == 0)
            {
                Ui.In(Text(I18n.T("sectorOverview.noPortals"), "c-muted", "t-12"), portals);
            }
            else
            {
                foreach (MapStore.SectorPortal portal in sector.portals)
                {
                    VisualElement row = Ui.In(Row("mt-4"), portals);
                    Ui.In(Text(I18n.Def("sectors", portal.name_key), "c-2", "grow", "nowrap"), row);
                    Ui.In(Text(string.IsNullOrEmpty(portal.destination_sector_id)
                            ? I18n.T("sectorOverview.noDestination")
                            : store.SectorName(portal.destination_sector_id),
                        "t-medium", "ml-8"), row);
                }
            }
            return card;
        }

        /// <summary>The You-are-here / PvP / price badges of a sector.</summary>
        void Badges(MapStore.SectorEntry sector, VisualElement into, bool here)
        {
            if (here)
            {
                Ui.In(Ui.Cls(Badge(I18n.T("sectorOverview.here"), BadgeTone.Accent), "mr-8", "mb-4"), into);
            }
            Ui.In(Ui.Cls(Badge(I18n.T(sector.pvp_enabled ? "sectorOverview.pvpOn" : "sectorOverview.pvpOff"),
                sector.pvp_enabled ? BadgeTone.Danger : BadgeTone.Neutral), "mr-8", "mb-4"), into);
            if (sector.price_index > 0)
            {
                Ui.In(Ui.Cls(Badge(
                    I18n.T("sectorOverview.priceIndex", ("percent", Math.Round(sector.price_index))),
                    BadgeTone.Neutral), "mr-8", "mb-4"), into);
            }
        }

        /// <summary>One sector's faction standings, leading faction first.</summary>
        void Standings(VisualElement into, string controllingFactionId, List<(string Faction, long Points)> rows)
        {
            Ui.In(Text(string.IsNullOrEmpty(controllingFactionId)
                    ? I18n.T("sectorOverview.uncontrolled")
                    : I18n.T("sectorOverview.controlledBy", ("faction", store.FactionName(controllingFactionId))),
                "t-medium", "wrap"), into);
            if (rows.Count == 0)
            {
                Ui.In(Text(I18n.T("sectorOverview.noContributions"), "c-muted", "t-12", "wrap", "mt-4"), into);
                return;
            }
            rows.Sort((a, b) => b.Points.CompareTo(a.Points));
            foreach ((string faction, long points) in rows)
            {
                VisualElement row = Ui.In(Row("mt-8"), into);
                FactionInfo info = Session.Faction(faction);
                Ui.In(Dot(info != null ? Theme.Token(info.ColorToken) : Theme.TextMuted), row);
                Ui.In(Text(store.FactionName(faction), "c-2", "grow", "nowrap"), row);
                Ui.In(Text(I18n.Number(points), "c-credits", "t-medium"), row);
            }
        }

        /// <summary>
        /// The legend of the symbols on the map — built only of symbols that can
        /// appear here (no deposit, no portal → no swatch).
        /// </summary>
        void RebuildLegend()
        {
            legend.Clear();
            Welcome welcome = Session.Welcome;
            if (welcome == null)
            {
                return;
            }

            bool hasDeposit = false, hasDanger = false, hasProtection = false, hasPortal = false;
            foreach (Landmark landmark in Session.Landmarks)
            {
                hasDeposit |= landmark.Kind == LandmarkKind.Deposit;
                hasDanger |= landmark.Kind == LandmarkKind.DangerZone;
                hasPortal |= landmark.Kind == LandmarkKind.Portal;
                hasProtection |= landmark.ProtectionRadius > 0;
            }

            Legend(SectorMapView.Glyph.Self, "ui.map.legend.self");
            if (InGroup)
            {
                Legend(SectorMapView.Glyph.Group, "ui.map.legend.group");
            }
            Legend(SectorMapView.Glyph.Player, "ui.map.legend.player");
            Legend(SectorMapView.Glyph.Hostile, "ui.map.legend.hostile");
            Legend(SectorMapView.Glyph.Station, "ui.map.legend.station");
            if (hasProtection)
            {
                Legend(SectorMapView.Glyph.Protection, "ui.map.legend.protection");
            }
            if (hasPortal)
            {
                Legend(SectorMapView.Glyph.Portal, "ui.map.legend.portal");
            }
            if (hasDeposit)
            {
                Legend(SectorMapView.Glyph.Deposit, "ui.map.legend.deposit");
            }
            if (hasDanger)
            {
                Legend(SectorMapView.Glyph.NpcZone, "ui.map.legend.npcZone");
            }
            if (welcome.DangerZoneWidth > 0)
            {
                Legend(SectorMapView.Glyph.Hazard, "ui.map.legend.hazard");
            }
            Legend(SectorMapView.Glyph.Marker, "ui.map.legend.marker");
            if (InGroup)
            {
                Legend(SectorMapView.Glyph.Shared, "ui.map.legend.shared");
            }
            if (questSpots.Count > 0)
            {
                Legend(SectorMapView.Glyph.Quest, "ui.map.legend.quest");
            }
            if (store.Waypoint != null)
            {
                Legend(SectorMapView.Glyph.Waypoint, "ui.map.legend.waypoint");
            }
            if (store.Structures.Count > 0)
            {
                Legend(SectorMapView.Glyph.Structure, "ui.map.legend.structure");
            }
            if (welcome.Territories.Count > 0)
            {
                Legend(SectorMapView.Glyph.Territory, "ui.map.legend.territory");
            }
        }

        /// <summary>
        /// Adds one legend row of a glyph and its translated label to the legend element.
        /// </summary>
        void Legend(SectorMapView.Glyph glyph, string key)
        {
            VisualElement row = Ui.In(Row("mb-4"), legend);
            row.style.marginRight = 18f;
            Ui.In(new MapLegendGlyph(glyph), row);
            Ui.In(Text(I18n.T(key), "c-2", "t-12"), row).style.marginLeft = 6f;
        }

        /// <summary>
        /// A small colored dot used to mark rows in the quests, markers, demand and standings
        /// lists.
        /// </summary>
        static VisualElement Dot(Color color)
        {
            VisualElement dot = K.Box("k-dot");
            dot.style.backgroundColor = color;
            return dot;
        }
        #endregion

        #region formatting

        /// <summary>
        /// Turns a position into a grid reference and rounded coordinates. The column is floor(x /
        /// GridStep), clamped to 0–25 so it is always A–Z; the row is 1-based and never below 1.
        /// For example, x at 2.5 grid steps and y at 0.3 steps give "C1", then the rounded x / y.
        /// </summary>
        public static string Coords(double x, double y)
        {
            int column = Mathf.Clamp((int)(x / SectorMapView.GridStep), 0, 25);
            int row = Math.Max(0, (int)(y / SectorMapView.GridStep));
            return $"{(char)('A' + column)}{row + 1}  ·  {Math.Round(x):0} / {Math.Round(y):0}";
        }

        /// <summary>
        /// A missing end time (zero or less) gives an empty string. Otherwise the time left,
        /// floored at zero seconds, is shown as days and hours when it is at least a day. For
        /// example, 90000 s reads 1 day 1 hour; shorter spans use Ui.Time.
        /// </summary>
        static string WeekEnds(long unixMs)
        {
            if (unixMs <= 0)
            {
                return "";
            }
            long seconds = Math.Max(0, (unixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000);

            // At or past a day the countdown reads as days + hours.
            string left = seconds >= 24 * 3600
                ? I18n.T("ui.map.daysHours", ("days", seconds / 86400), ("hours", seconds % 86400 / 3600))
                : Ui.Time(seconds);
            return I18n.T("ui.map.weekEnds",
                ("time", left));
        }
        #endregion
    }
}
