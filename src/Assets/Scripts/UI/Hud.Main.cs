/*
 * Holds the HUD's shared state and runs its frame loop; each part (identity, tracker, top pills,
 * radar, context, touch controls, waypoints, building, cockpit, chat) keeps its own fields here.
 * The constructor subscribes once to the session's welcome, phase, message, combat and log events,
 * then calls Rebuild, which empties the tree and every cache that points into it before building
 * each part again. Update runs every frame: chat is polled in every phase, while the other updates
 * run only while playing or reconnecting, using unscaled time so pausing the game clock does not
 * freeze the HUD. Message and combat handlers only record data or show cues; the parts' updates
 * read that data on the next frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The in-flight HUD: identity and wallet, quest tracker, state pills and notices, target card, radar,
    /// context prompts, menu band, touch controls, waypoints, building, cockpit and chat. This part holds the
    /// state, the per-frame driver and the pieces the other Hud parts call; each part builds and updates its own.
    /// </summary>
    public partial class Hud
    {
        /// <summary>Minimum seconds between two drone orders.</summary>
        const float DroneOrderInterval = 0.5f;
        /// <summary>Seconds between two requests for the sector overview a route needs.</summary>
        const float WaypointOverviewRetry = 5f;
        /// <summary>World units from the map waypoint at which it counts as reached.</summary>
        const float WaypointArrivedUnits = 60f;
        /// <summary>Pixels from the ship's marker within which a waypoint's label steps aside.</summary>
        const float WaypointOverShipPx = 24f;
        /// <summary>Seconds a finger must stay down for a touch target's hold.</summary>
        const float TouchHoldSeconds = 0.5f;
        /// <summary>The finger of a touch target nobody presses.</summary>
        public const int NoFinger = -1;
        /// <summary>Hull share under which the hull gauge shows its low state.</summary>
        const float HullLowAt = 0.25f;
        /// <summary>
        /// Indexed by AmmoTier(ammo) in RenderAmmoChips, so tier 0 shows "I"; with eight entries
        /// the tier has to fall in 0..7.
        /// </summary>
        static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII" };
        /// <summary>
        /// The order of the chat tabs built in BuildChat; Unspecified is the tab ChannelName labels
        /// with the "system" key.
        /// </summary>
        static readonly ChatChannel[] Channels =
            { ChatChannel.Sector, ChatChannel.Faction, ChatChannel.Clan, ChatChannel.Group, ChatChannel.Direct, ChatChannel.Unspecified };

        public readonly VisualElement Root;
        readonly GameSession session;
        readonly SelbevanApp app;
        /// <summary>
        /// Read once, at construction: it sizes the level ring and the touch cluster and decides
        /// where the drone state is attached.
        /// </summary>
        readonly bool phoneHud;

        // Identity, wallet, hold, character pane.
        Label nameLabel, levelNum, rankLabel, moneyLabel, premiumLabel, holdLabel, idXpHint, idRank;
        CrestSwatch factionMark;
        LevelRing levelRing;
        /// <summary>
        /// Both are reset by BuildIdentity (to 0 and -1) each time the identity part is built.
        /// </summary>
        int knownLevel;
        float shownXp = -1f;
        /// <summary>
        /// Reset together with walletKnown in BuildIdentity, so a rebuilt HUD starts its wallet
        /// figures afresh.
        /// </summary>
        readonly HudCounter moneyCount = new HudCounter(), premiumCount = new HudCounter();
        bool walletKnown;
        /// <summary>
        /// holdHeld starts at -1 and Rebuild sets it back to -1, a value no real cargo amount has.
        /// </summary>
        long knownMoney, knownPremium, holdHeld = -1, holdRoom;
        bool holdWasFull;
        VisualElement holdIcon, holdFill, idCard, idLadder, idCargoList;
        KBar idXpBar, idCargoBar;
        string idCardSignature = "";

        // Quest tracker, group roster.
        VisualElement tracker, questMomentBox;
        /// <summary>
        /// Each entry is a finished quest's id, its row in questMomentBox and the unscaled time it
        /// expires (three seconds after NoteQuestMoments adds it); TickQuestMoments removes expired
        /// ones and QuestMomentFor looks one up by id.
        /// </summary>
        readonly List<(string Id, VisualElement Row, float Until)> questMoments = new List<(string, VisualElement, float)>();
        bool trackerDirty;
        int trackerHash;
        readonly List<(GroupMemberInfo, VisualElement, VisualElement, Label)> mateRows = new List<(GroupMemberInfo, VisualElement, VisualElement, Label)>();
        /// <summary>
        /// Quest id to the count last recorded for it; NoteQuestMoments compares that count with
        /// the quest's condition count when the quest leaves the active list.
        /// </summary>
        readonly Dictionary<string, long> questShown = new Dictionary<string, long>();

        // Top pills, notices, target card, radar.
        VisualElement topBox, toastBox, eventPill, instancePill, dangerPill, safePill, sectorPill;
        Label eventText, eventTime, instanceText, sectorPillText, territoryText, killText;
        /// <summary>
        /// Keyed by pill element; cleared in Rebuild because its keys belong to the old tree.
        /// </summary>
        readonly Dictionary<VisualElement, (Label text, Label time, Color dot)> pillParts = new Dictionary<VisualElement, (Label, Label, Color)>();
        string sectorPillFor = "";
        bool sectorPillSafe;
        float sectorPillUntil;
        VisualElement targetCard, targetShieldBar, targetShieldFill, targetHullFill, targetActions, killCue;
        Label targetName, targetDistance, targetRange;
        bool rangeOutFiring, rangeFireWas;
        ulong lastTargetId, targetSeen;
        string lastTargetName = "";
        float lastTargetAt, targetHitUntil, killCueUntil;
        long targetSeenVitals;
        int targetDistanceShown = -1;
        Vector2 lastTargetCardAt;
        Radar radar;
        Label sectorLabel;
        long sectorLabelKey;
        string portalId = "";

        // Context prompts, menu band.
        VisualElement contextBox, stationBar, questDot;
        Button structPill, portalButton, sellButton, repairButton;
        ulong structId;
        Label stationName;

        // Touch controls.
        VisualElement touchRoot, fireGlyph, rocketGlyph, droneState, touchFlyout;
        Label droneCount;
        bool hardwareInput, touchShown;
        VirtualStick stick;
        /// <summary>
        /// droneOrderAt starts at -100 so the first order passes the interval check: unscaledTime +
        /// 100 is already above 0.5 s.
        /// </summary>
        float droneFlyoutUntil, droneOrderAt = -100f;
        TouchTarget touchFire, touchDrones, touchRockets, orderFollow, orderAttack, orderReturn;
        OrbView touchOrb;
        bool appliedEMode;
        /// <summary>
        /// Maps each touch element to its target; cleared in Rebuild together with the tree.
        /// </summary>
        readonly Dictionary<VisualElement, TouchTarget> touchTargets = new Dictionary<VisualElement, TouchTarget>();
        int droneFittedNow;
        DroneMode droneModeNow;
        bool droneWaitingNow;

        // Waypoints.
        WaypointLayer waypointLayer;
        readonly WaypointLayer.Pointer questPointer = new WaypointLayer.Pointer(), pickedPointer = new WaypointLayer.Pointer();
        MapStore waypointSectors;
        string pickedSector = "";
        bool pickedClearOnArrival, waypointDrawn;
        /// <summary>
        /// Starts at -100 so the first overview request is not held back by WaypointOverviewRetry.
        /// </summary>
        float waypointOverviewAskedAt = -100f;
        string routeKey = "", routeHop = "";

        // Building and the structure card.
        StructureStore structures;
        bool structuresHooked, buildOpen, buildPinned, buildHover, buildAwaiting;
        string buildSignature = "", structSignature = "", buildProblem = "", buildTypeId = "", buildDefaultName = "";
        /// <summary>
        /// structRemoveArmed is the structure whose remove button awaits its second press, 0 for
        /// none; structRemoveArmedUntil is when that arming lapses.
        /// </summary>
        ulong structSelected, structRemoveArmed, structDismissed;
        VisualElement territoryPill, bonusPill, buildPanel, buildTypes, buildDetail, structCard, structBody;
        Button buildButton, buildConfirm;
        KInput buildName;
        Label buildVerdict, structDistance;
        Vector2 buildPos;
        float buildAwaitingUntil, structRemoveArmedUntil;
        KBar structHull;
        /// <summary>
        /// Territory id to clan tag; replaced as a whole by every TerritoryControlState message.
        /// </summary>
        readonly Dictionary<string, string> territoryClans = new Dictionary<string, string>();

        // Chat.
        string chatSector = "";
        ChatChannel chatChannel = ChatChannel.Sector, lastUnreadChannel;
        /// <summary>
        /// chatSent holds the bodies of own lines sent and not yet seen back; PollChat drops one
        /// for each own line that arrives. whisperEchoes holds the recipient of each direct line
        /// sent.
        /// </summary>
        readonly Queue<string> chatSent = new Queue<string>();
        readonly Queue<string> whisperEchoes = new Queue<string>();
        readonly Dictionary<ChatChannel, int> chatUnread = new Dictionary<ChatChannel, int>();
        readonly Dictionary<long, string> whisperPartner = new Dictionary<long, string>();
        /// <summary>
        /// Message id to its sent time in Unix milliseconds, filled from single chat messages and
        /// from histories.
        /// </summary>
        readonly Dictionary<long, long> chatTimes = new Dictionary<long, long>();
        readonly HashSet<long> chatReported = new HashSet<long>();
        /// <summary>
        /// chatLastSeen is the newest chat line PollChat has handled, compared by reference, not by
        /// content.
        /// </summary>
        GameSession.ChatLine chatSelected, chatLastSeen;
        bool chatMuted;
        string lastWhisperFrom = "", chatMuteReason = "";
        /// <summary>
        /// The mute's end as the server sent it, in Unix milliseconds.
        /// </summary>
        long chatMuteUntilMs;
        Label chatCount, bubble, chatNote;
        readonly Dictionary<ChatChannel, Label> chatTabCounts = new Dictionary<ChatChannel, Label>();
        readonly Dictionary<ChatChannel, Button> chatTabs = new Dictionary<ChatChannel, Button>();
        float bubbleUntil;
        ScrollView chatScroll;
        VisualElement chatPanel, chatActions, chatInputRow, chatRecipient, chatMute;
        KInput chatInput, chatRecipientInput;

        // Cockpit, ammo slots, picker.
        VisualElement cockpit, tray, energyLine, energyFill, abilitySep, picker, flash;
        VisualElement group1Icon, group1Glyph, group1Slots, group2Icon, group2Glyph, group2Slots;
        Label energyCap, hullNum, hullCap, shieldNum, abilityTime;
        ArcGauge hullGauge, shieldGauge;
        Button abilityOrb;
        RingMeter abilityRing;
        int lastHull, lastShield;
        readonly HudCounter hullCount = new HudCounter(), shieldCount = new HudCounter();
        bool shieldDown, slotsDirty, pickerGroup2;
        float hullHitUntil, shieldHitUntil, shieldBreakUntil, shieldBackUntil, hitFlash;
        int slotLayout;
        long slotState;
        readonly List<SlotView> slotViews1 = new List<SlotView>(), slotViews2 = new List<SlotView>();
        /// <summary>
        /// Ticked each frame by UpdateTray, which then reads its fraction, current, max and
        /// low/paused states.
        /// </summary>
        readonly EnergyModel energyModel = new EnergyModel();

        /// <summary>Whether the chat panel is open.</summary>
        public bool ChatOpen { get; private set; }

        /// <summary>
        /// False until the building part has created the card.
        /// </summary>
        bool StructCardOpen => structCard != null && HudMotion.Shown(structCard);

        public Hud(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            // Phone layout is fixed at construction; a device class that changes later is not
            // picked up here.
            phoneHud = SelbevanApp.Device == DeviceClass.Phone;
            Root = Ui.Layer("layer", "hud");
            // The HUD layer itself is not picked, so pointer input over its empty area goes on to
            // what lies behind it; its children still pick as usual.
            Root.pickingMode = PickingMode.Ignore;
            // Subscribed here, not in Rebuild, so rebuilding the HUD after a locale change never
            // adds a second handler.
            session.WelcomeReceived += OnChatWelcome;
            session.PhaseChanged += OnChatPhase;
            session.MessageReceived += OnMessage;
            session.CombatEvents += OnCombat;
            session.LogReceived += entry =>
            {
                // Only quest completions from the log become notices, and never as warnings.
                if (entry.Code == "quest_completed") ShowNotice(QuestsPage.CompletedNotice(session, entry.ItemId), false);
            };
            // Built last, after every subscription is in place.
            Rebuild();
        }

        /// <summary>Builds every part of the HUD afresh (start, locale change).</summary>
        public void Rebuild()
        {
            // Clears the tree first, then every cache holding elements of the old tree, so no
            // update writes into detached elements.
            Root.Clear();
            touchTargets.Clear();
            pillParts.Clear();
            chatTabCounts.Clear();
            chatTabs.Clear();
            mateRows.Clear();
            slotViews1.Clear();
            slotViews2.Clear();
            // Parts that are built only sometimes are nulled, so Update and OnCombat see them as
            // absent until a build sets them again.
            touchRoot = null;
            stick = null;
            killCue = null;
            ChatOpen = false;
            // Dirty flags are set and change markers go back to their start values, so the first
            // updates after a rebuild fill every part again.
            trackerDirty = slotsDirty = true;
            idCardSignature = "";
            sectorLabelKey = 0;
            targetDistanceShown = -1;
            holdHeld = -1;

            // Order matters: in UI Toolkit later children of Root draw above earlier ones, so chat
            // lies over the cockpit and the flash layer, added last, lies over everything.
            BuildIdentity();
            BuildTracker();
            BuildTop();
            BuildRadar();
            BuildContext();
            BuildMenu();
            BuildDroneState();
            // Without touch input touchRoot stays null and Update skips UpdateTouchControls.
            if (SelbevanApp.Touch) BuildTouchControls();
            BuildWaypoint();
            BuildBuild();
            // The bonus pill's text never changes, so it is set once here; the territory pill's
            // text is written by UpdateTerritoryPills.
            territoryPill = Pill(out territoryText, out _, Theme.Accent);
            bonusPill = Pill(out var bonusText, out _, Theme.ValueCredits);
            bonusText.text = I18n.T("territory.sellBonus");
            BuildCockpit();
            BuildChat();
            flash = Ui.In(Ui.Layer("layer", "h-flash"), Root);
            // The flash starts invisible; Update drives its opacity from hitFlash.
            flash.style.opacity = 0f;
        }

        /// <summary>Per frame: every part's update.</summary>
        public void Update()
        {
            // Runs in every phase, so lines arriving before play still move chatLastSeen forward.
            PollChat();
            // Reconnecting is included, so the HUD keeps showing the last known state while the
            // link is being restored.
            if (session.Phase != SessionPhase.Playing && session.Phase != SessionPhase.Reconnecting) return;
            var player = session.Player;
            // Unscaled, so a changed time scale does not slow the HUD's easing and timers.
            float dt = Time.unscaledDeltaTime;
            NoteQuestMoments(player);
            UpdateIdentity(player);
            UpdateTracker(player);
            UpdateTop();
            UpdateRadar();
            UpdateContext(player);
            UpdateDrones(player);
            if (touchRoot != null) UpdateTouchControls(player);
            UpdateWaypoint(player, dt);
            UpdateBuild(player);
            UpdateChat();
            UpdateCockpit(player, dt);
            UpdateTray(player);
            // killCueUntil 0 means no cue is pending; once its time has passed the cue is hidden
            // and the timer cleared so this runs once.
            if (killCue != null && killCueUntil > 0 && Time.unscaledTime > killCueUntil)
            {
                killCueUntil = 0;
                HudMotion.Present(killCue, false);
            }
            // hitFlash fades by 1.5 per second: from 1 it reaches 0 after about 0.67 s, losing
            // 0.025 per frame at 60 fps.
            hitFlash = Mathf.Max(0f, hitFlash - dt * 1.5f);
            flash.style.opacity = hitFlash;
        }

        // ---- Identity ------------------------------------------------------

        void BuildIdentity()
        {
            var id = Ui.In(K.Box("h-id", "glass"), Root);
            // Clicking the identity block toggles the character card below it.
            id.RegisterCallback<ClickEvent>(_ => HudMotion.Present(idCard, !HudMotion.Shown(idCard)));
            var ringBox = Ui.In(K.Box("h-id__level"), id);
            // Ring diameter 34 on phones, 44 elsewhere.
            levelRing = Ui.In(new LevelRing(phoneHud ? 34f : 44f) { Color = Theme.Accent, Thickness = 2.5f }, ringBox);
            levelNum = Ui.In(K.Text("", "h-id__num"), ringBox);
            knownLevel = 0;
            shownXp = -1f;
            var who = Ui.In(K.Col("h-id__who"), id);
            var nameRow = Ui.In(K.Box("row"), who);
            factionMark = Ui.In(new CrestSwatch("", "", 12f), nameRow);
            nameLabel = Ui.In(K.Text("", "t-14", "t-medium", "nowrap", "ml-4"), nameRow);
            rankLabel = Ui.In(K.Text("", "t-12", "c-2", "nowrap"), who);
            var wallet = Ui.In(K.Box("row"), who);
            Ui.In(K.Icon("wallet", 12, Theme.ValueCredits), wallet);
            moneyLabel = Ui.In(K.Text("", "t-12", "c-credits", "ml-4", "mr-8"), wallet);
            Ui.In(K.Icon("gem", 12, Theme.ValuePremium), wallet);
            premiumLabel = Ui.In(K.Text("", "t-12", "c-premium", "ml-4"), wallet);
            walletKnown = false;
            moneyCount.Reset();
            premiumCount.Reset();
            var hold = Ui.In(K.Box("row", "h-hold"), who);
            holdIcon = Ui.In(K.Icon("package", 12, Theme.TextSecondary), hold);
            holdLabel = Ui.In(K.Text("", "t-12", "ml-4", "mr-8"), hold);
            holdFill = Ui.In(K.Box("h-hold__fill"), Ui.In(K.Box("h-hold__bar", "grow"), hold));

            // The card sits directly in Root, not inside the identity block, and is shown and
            // hidden through HudMotion.
            idCard = HudMotion.Reveals(Ui.In(K.Box("h-idcard", "glass"), Root), "m-rev--fade");
            idXpBar = Ui.In(new KBar(I18n.T("account.level"), KBar.Tone.Accent), idCard);
            idXpHint = Ui.In(K.Text("", "t-12", "c-muted", "mb-8"), idCard);
            idRank = Ui.In(K.Text("", "t-13", "c-2"), idCard);
            idLadder = Ui.In(K.Box("h-ladder", "row", "mb-8"), idCard);
            idCargoBar = Ui.In(new KBar(I18n.T("hud.cargo"), KBar.Tone.Cargo), idCard);
            idCargoList = Ui.In(K.Box("wrap-row", "mt-8"), idCard);
        }

        // ---- Quest moments -------------------------------------------------

        /// <summary>A tracked quest that left the list at its full count was completed: it gets a moment.</summary>
        void NoteQuestMoments(PlayerState player)
        {
            // Nothing to compare without a player or without recorded quests.
            if (player == null || questShown.Count == 0) return;
            // Ids are collected first and removed afterwards, since removing from questShown while
            // enumerating it throws.
            List<string> gone = null;
            foreach (var shown in questShown)
            {
                bool active = false;
                foreach (var q in player.ActiveQuests)
                    if (q.QuestId == shown.Key) active = true;
                if (!active) (gone ??= new List<string>()).Add(shown.Key);
            }
            if (gone == null) return;
            foreach (var id in gone)
            {
                var quest = session.Quest(id);
                // Only a quest that left at its full count gets a moment: recorded 5 of 5 shows a
                // check row for three seconds, recorded 3 of 5 (abandoned, say) is dropped
                // silently. Either way the entry leaves questShown.
                if (quest != null && questShown[id] >= quest.ConditionCount && questMomentBox != null)
                {
                    var row = Ui.In(K.Box("h-quest", "h-quest--done"), questMomentBox);
                    Ui.In(K.Icon("check", 14, Theme.Success), row);
                    Ui.In(K.Text(I18n.Def("quests", quest.NameKey), "h-quest__name", "shadow", "nowrap", "ml-4"), row);
                    questMoments.Add((id, row, Time.unscaledTime + 3f));
                    trackerDirty = true;
                }
                questShown.Remove(id);
            }
        }

        void TickQuestMoments()
        {
            // Walks backwards so RemoveAt does not shift entries still to be checked.
            for (int i = questMoments.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime < questMoments[i].Until) continue;
                questMoments[i].Row.RemoveFromHierarchy();
                questMoments.RemoveAt(i);
                trackerDirty = true;
            }
        }

        bool QuestMomentFor(string questId) => questMoments.Exists(m => m.Id == questId);

        // ---- Top, notices, target ------------------------------------------

        /// <summary>The phone's top cluster: the pills and notices, and the target card or the kill cue.</summary>
        VisualElement BuildPhoneTop()
        {
            var top = Ui.In(Ui.Layer("h-phonetop"), Root);
            // topBox has to exist already, so this runs after BuildTop has created it.
            Ui.In(topBox, top);
            // The phone's kill cue lives in the top cluster; killCue stays null where no phone top
            // is built, and OnCombat then ignores kills.
            killCue = HudMotion.Reveals(Ui.In(K.Box("h-target", "h-kill", "glass"), top), "m-rev--fade");
            killText = Ui.In(K.Text("", "t-13", "c-success"), killCue);
            return top;
        }

        /// <summary>Shows a short notice under the state pills.</summary>
        public void ShowNotice(string text, bool warning)
        {
            if (toastBox == null || string.IsNullOrEmpty(text)) return;
            while (toastBox.childCount >= 3) toastBox.RemoveAt(0);
            var notice = Ui.In(K.Text(text, "h-notice", "glass", "t-13"), toastBox);
            if (warning) notice.AddToClassList("c-warning");
            notice.schedule.Execute(() => notice.RemoveFromHierarchy()).StartingIn(warning ? 5000 : 3500);
        }

        /// <summary>The localized name of the sector, or of the instance the ship is in.</summary>
        string SectorName(Welcome w)
        {
            if (w == null) return "";
            // An instance name is used only when the instance has a closing time and a name key;
            // otherwise the sector id is the key.
            if (w.InstanceClosesAtUnixMs > 0 && !string.IsNullOrEmpty(w.InstanceNameKey)) return I18n.Def("sectors", w.InstanceNameKey);
            return I18n.Def("sectors", w.SectorId);
        }

        /// <summary>"Out of range" on the target card while firing at a target beyond the active weapon's reach.</summary>
        void UpdateRange(EntityState target, double range)
        {
            var player = session.Player;
            // Either weapon group firing counts. The reach is group 2's only when group 2 fires
            // alone; with both firing, group 1's ammo decides.
            bool firing = session.Firing || session.Firing2;
            double reach = 0;
            if (player != null && session.Catalogue != null)
            {
                bool second = session.Firing2 && !session.Firing;
                int slot = second ? player.ActiveAmmoSlot2 : player.ActiveAmmoSlot;
                var slots = second ? player.AmmoSlots2 : player.AmmoSlots1;
                // A slot index outside the list, or an unknown ammo, leaves reach at 0, and a
                // reach of 0 never counts as out of range.
                var ammo = slot >= 0 && slot < slots.Count ? session.Ammo(slots[slot]) : null;
                foreach (var w in session.Catalogue.Weapons)
                    if (ammo != null && w.Id == ammo.Weapon) reach = w.Range;
            }
            bool outOfRange = firing && reach > 0 && range > reach;
            // Pulses only on the frame the state turns on, not every frame it holds.
            if (outOfRange && !rangeOutFiring) HudMotion.Pulse(targetRange, "n-pop", 110);
            rangeOutFiring = outOfRange;
            Ui.Show(targetRange, outOfRange);
        }

        /// <summary>
        /// World position to panel coordinates, then into the HUD root's own space.
        /// </summary>
        Vector2 WorldToHud(Vector2 world) => Root.WorldToLocal(app.World.WorldToPanel(world));

        void OnCombat(IList<CombatEvent> events)
        {
            if (killCue == null) return;
            foreach (var ev in events)
            {
                // Only Destroyed events whose source entity id is the last target's id count; an
                // id of 0 never matches.
                if (ev.Kind != CombatEventKind.Destroyed || ev.SourceEntityId == 0 || ev.SourceEntityId != lastTargetId) continue;
                // The last target must have been seen within the past two seconds, so a stale
                // target gets no cue.
                if (Time.unscaledTime - lastTargetAt > 2f) continue;
                killText.text = I18n.T("hud.destroyed", ("name", lastTargetName.Length > 0 ? lastTargetName : I18n.T("hudModule.target")));
                HudMotion.Present(killCue, true);
                // Update hides the cue once this 2.5 s time has passed.
                killCueUntil = Time.unscaledTime + 2.5f;
            }
        }

        // ---- Messages ------------------------------------------------------

        void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.ChatMessage:
                    // Only the send time is kept per message id; the lines themselves come through
                    // session.Chat.
                    chatTimes[msg.ChatMessage.MessageId] = msg.ChatMessage.SentAtUnixMs;
                    break;
                case ServerMessage.PayloadOneofCase.ChatHistory:
                    foreach (var m in msg.ChatHistory.Messages) chatTimes[m.MessageId] = m.SentAtUnixMs;
                    break;
                case ServerMessage.PayloadOneofCase.SendChatMessageResult:
                    var result = msg.SendChatMessageResult;
                    // Only the "chat_muted" reason is acted on; other results leave the chat state
                    // unchanged here.
                    if (result.Reason == "chat_muted")
                    {
                        chatMuted = true;
                        chatMuteUntilMs = result.MuteExpiresUnixMs;
                        chatMuteReason = result.MuteReason ?? "";
                        // Redrawn at once when the panel is open; a closed panel picks up the mute
                        // when it next renders.
                        if (ChatOpen) RenderChat();
                    }
                    break;
                case ServerMessage.PayloadOneofCase.TerritoryControlState:
                    // Cleared first, so a territory absent from the new message loses its tag.
                    territoryClans.Clear();
                    foreach (var c in msg.TerritoryControlState.Controls) territoryClans[c.TerritoryId] = c.ClanTag;
                    break;
            }
        }

        // ---- Touch helpers -------------------------------------------------

        /// <summary>Places a round touch button: the fire disc at the cluster's anchor, or a bead on the ring
        /// around it at <paramref name="angleDeg"/> (0 = left of the disc, counter-clockwise).</summary>
        VisualElement BeadAt(VisualElement el, float size, float angleDeg, bool centre)
        {
            // Example on a phone: fire disc 76, ring 100, anchor x = y = 16 + 38 = 54 px from the
            // right and bottom edges; angle 0 adds 100 to the right offset, giving right = 154 -
            // size/2, and angle 90 adds it to the bottom offset instead.
            float fire = phoneHud ? 76f : 88f, ring = phoneHud ? 100f : 112f;
            float x = (phoneHud ? 16f : 24f) + fire / 2, y = (phoneHud ? 16f : 24f) + fire / 2;
            if (!centre)
            {
                x += ring * Mathf.Cos(Mathf.Deg2Rad * angleDeg);
                y += ring * Mathf.Sin(Mathf.Deg2Rad * angleDeg);
            }
            el.style.position = Position.Absolute;
            el.style.width = el.style.height = size;
            // Offsets are measured from the right and bottom edges and shifted by half the size,
            // so (x, y) is the element's centre.
            el.style.right = x - size / 2;
            el.style.bottom = y - size / 2;
            return el;
        }

        void ToggleWeapon(bool group2)
        {
            // Each call flips the group's firing state; the session keeps the flag.
            if (group2) session.Firing2 = !session.Firing2;
            else session.Firing = !session.Firing;
        }

        /// <summary>The energy orb's mode: boost on while the ship is not boosting.</summary>
        bool DesiredEMode() => session.Player == null || !session.Player.BoostActive;

        /// <summary>A held or changed orb press lets the boost go again.</summary>
        void DeferDrift() => session.SetBoost(false);

        void DroneFollow() => DroneOrder(DroneMode.Follow, 0);
        void DroneAttack() => DroneOrder(DroneMode.Attack, session.TargetId);
        void DroneReturn() => DroneOrder(DroneMode.Return, 0);

        void DroneOrder(DroneMode mode, ulong target)
        {
            // An attack with no target is dropped. Any order within 0.5 s of the last sent one is
            // dropped too, not queued.
            if (mode == DroneMode.Attack && target == 0) return;
            if (Time.unscaledTime - droneOrderAt < DroneOrderInterval) return;
            droneOrderAt = Time.unscaledTime;
            session.Send(new ClientMessage { DroneCommand = new DroneCommand { Mode = mode, TargetEntityId = target } });
        }

        void BuildDroneState()
        {
            droneState = K.Box("h-drones");
            Ui.In(K.Icon("rocket", 16, Theme.TextPrimary), droneState);
            droneCount = Ui.In(K.Text("", "t-12", "ml-4"), droneState);
            // On touch phones the drone state is not attached to Root here; elsewhere it is.
            if (!phoneHud || !SelbevanApp.Touch) Ui.In(droneState, Root);
        }

        void UpdateDrones(PlayerState player)
        {
            // Sums the counts of fitted drones that belong to the active ship only.
            droneFittedNow = 0;
            if (player != null)
                foreach (var d in player.FittedDrones)
                    if (d.ShipTypeId == player.ActiveShipId) droneFittedNow += d.Count;
            droneModeNow = player?.DroneMode ?? DroneMode.Unspecified;
            // True for 0.5 s after an order, the same window DroneOrder refuses new orders in.
            droneWaitingNow = Time.unscaledTime - droneOrderAt < DroneOrderInterval;
            droneCount.text = droneFittedNow.ToString();
            // Hidden whenever the active ship carries no drones.
            Ui.Show(droneState, droneFittedNow > 0);
        }

        // ---- Waypoints -----------------------------------------------------

        /// <summary>Puts a waypoint's marker on screen: on the spot when it is in view, else on the edge towards
        /// it, fading in and out; the label carries its caption and distance.</summary>
        void PlaceWaypoint(WaypointLayer.Pointer p, bool have, Vector2 self, float dt)
        {
            bool show = have && p.Active;
            // The marker's alpha eases towards 1 while shown and towards 0 otherwise, at rate 8
            // per second through HudMotion.Approach.
            p.Alpha = HudMotion.Approach(p.Alpha, show ? 1f : 0f, 8f, dt);
            float w = Root.resolvedStyle.width, h = Root.resolvedStyle.height;
            // Before layout the resolved width is NaN; nothing is placed until the root has a real
            // size.
            if (!show || float.IsNaN(w) || w <= 0 || h <= 0)
            {
                // Once nearly faded (below 0.02) the alpha is snapped to 0 and the marker counts
                // as not placed, so its label stays hidden.
                if (p.Alpha < 0.02f) { p.Alpha = 0f; p.Placed = false; }
                p.SpotVisible = false;
                p.Label.style.opacity = p.Placed ? p.Alpha : 0f;
                return;
            }
            Vector2 at = WorldToHud(p.World), me = WorldToHud(self);
            const float margin = 32f;
            // Inside a 32 px margin the marker sits on the spot; outside it the marker is pulled
            // to the edge.
            bool inView = at.x >= margin && at.x <= w - margin && at.y >= margin && at.y <= h - margin;
            if (!inView)
            {
                var centre = new Vector2(w / 2, h / 2);
                var dir = at - centre;
                // Scales the direction from the centre so the larger axis just meets the margin.
                // Example: 800x600 root, waypoint at (1400, 300): dir (1000, 0), scale =
                // min(368/1000, 268/0.001) = 0.368, so the marker lands at (768, 300), 32 px from
                // the right edge.
                float scale = Mathf.Min((w / 2 - margin) / Mathf.Max(1e-3f, Mathf.Abs(dir.x)), (h / 2 - margin) / Mathf.Max(1e-3f, Mathf.Abs(dir.y)));
                // Min(1, scale) only ever shrinks the vector, so an off-screen point is never
                // pushed outward.
                at = centre + dir * Mathf.Min(1f, scale);
            }
            p.Screen = at;
            p.Edge = !inView;
            p.SpotVisible = inView && p.Point;
            p.Placed = true;
            int units = Mathf.RoundToInt((p.World - self).magnitude);
            // The label text is rebuilt only when the rounded distance changes, not every frame.
            if (units != p.LabelUnits)
            {
                p.LabelUnits = units;
                p.Label.text = (string.IsNullOrEmpty(p.Caption) ? "" : p.Caption + "  ·  ") + units + " m";
            }
            // Over the ship itself the label would cover it: it fades out there.
            bool overShip = (at - me).magnitude < WaypointOverShipPx;
            p.Label.style.opacity = overShip ? 0f : p.Alpha;
            // The label sits 14 px right of and 9 px above the marker, rounded to whole pixels.
            p.Label.style.translate = new StyleTranslate(new Translate(Mathf.Round(at.x + 14f), Mathf.Round(at.y - 9f)));
        }

        // ---- Building ------------------------------------------------------

        /// <summary>The pills of the territory the ship is in and of an active sell bonus.</summary>
        void UpdateTerritoryPills(PlayerState p)
        {
            if (territoryPill == null) return;
            string text = "";
            var welcome = session.Welcome;
            // The first territory whose circle contains the ship wins; squared distances avoid a
            // square root.
            if (welcome != null && session.HasSelf)
                foreach (var t in welcome.Territories)
                {
                    double dx = session.Self.X - t.X, dy = session.Self.Y - t.Y;
                    if (dx * dx + dy * dy > t.Radius * t.Radius) continue;
                    text = I18n.Def("territories", t.NameKey);
                    // The controlling clan's tag is appended only when one is known and not empty.
                    if (territoryClans.TryGetValue(t.Id, out var tag) && !string.IsNullOrEmpty(tag)) text += "  ·  [" + tag + "]";
                    break;
                }
            territoryText.text = text;
            HudMotion.Present(territoryPill, text.Length > 0);
            // The sell-bonus pill depends only on the player's flag, not on the territory.
            HudMotion.Present(bonusPill, p != null && p.SellBonusActive);
        }

        /// <summary>Fills the structure card: name, owner, hull, distance, the actions the owner has, and the facts.</summary>
        void RebuildStructureCard(ulong id, StructureLabel label, StructureStore.Relation relation, PlayerState player,
                                  bool found, EntityState entity, bool near, bool destroyed)
        {
            structBody.Clear();
            // Cleared before rebuilding, so a card without a hull bar leaves no stale reference
            // behind.
            structHull = null;
            var head = Ui.In(K.Box("row", "mb-8"), structBody);
            Ui.In(K.Text(structures.DisplayName(id) ?? I18n.T("ui.struct.generic"), "t-16", "t-medium", "grow", "nowrap"), head);
            // Closing records the structure in structDismissed and clears the selection and the
            // card's signature.
            Ui.In(K.IconButton("x", () =>
            {
                structDismissed = id;
                structSelected = 0;
                structSignature = "";
            }), head);
            if (label != null && !string.IsNullOrEmpty(label.OwnerName))
                Ui.In(K.Text(label.OwnerName, "t-12", "c-2", "mb-4"), structBody);
            if (found && entity.MaxHull > 0)
            {
                structHull = Ui.In(new KBar(I18n.T("hud.hull"), KBar.Tone.Hull), structBody);
                structHull.Set(entity.Hull, entity.MaxHull);
            }
            structDistance = Ui.In(K.Text("", "t-12", "c-muted", "mb-8"), structBody);
            // A destroyed structure, or one without a label, shows only its header, hull and
            // distance.
            if (destroyed || label == null) return;

            var actions = Ui.In(K.Box("wrap-row"), structBody);
            // Upkeep, collecting and loading are offered to any relation except Foreign; removal
            // only to Own.
            if (relation != StructureStore.Relation.Foreign)
            {
                if (label.UpkeepDueMoney > 0)
                    Ui.In(K.Button(I18n.T("ui.struct.payUpkeep", ("price", I18n.Number(label.UpkeepDueMoney))),
                        () => session.Shop(new ShopAction { Kind = ShopActionKind.PayStructureUpkeep, StructureEntityId = id }),
                        K.Tone.Primary, K.Size.S).Cls("mr-8", "mb-4"), actions).SetEnabled(player != null && player.Money >= label.UpkeepDueMoney);
                if (near && label.StoreUnits > 0)
                    Ui.In(K.Button(I18n.T("stationServices.collect") + "  ·  " + I18n.Number(label.StoreUnits),
                        () => session.Shop(new ShopAction { Kind = ShopActionKind.CollectStructureStore, StructureEntityId = id }),
                        K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-4"), actions);
                // Offered only near the structure, with room in its magazine and matching ammo in
                // the player's stock.
                if (near && label.AmmoCapacity > label.AmmoCount && session.AmmoCount(label.AmmoId) > 0)
                    Ui.In(K.Button(I18n.T("ui.struct.loadAmmo"),
                        () => session.Send(new ClientMessage { LoadStructureAmmo = new LoadStructureAmmo
                        {
                            EntityId = id,
                            Count = (int)Math.Min(label.AmmoCapacity - label.AmmoCount, session.AmmoCount(label.AmmoId)),
                        } }),
                        K.Tone.Secondary, K.Size.S).Cls("mr-8", "mb-4"), actions);
            }
            if (relation == StructureStore.Relation.Own)
            {
                // Removal takes two presses: the first arms it for three seconds, a second press
                // on the same structure sends RemoveStructure.
                bool armed = structRemoveArmed == id;
                Ui.In(K.Button(I18n.T(armed ? "ui.struct.removeSure" : "ui.struct.remove"), () =>
                {
                    if (structRemoveArmed == id)
                    {
                        structRemoveArmed = 0;
                        session.Send(new ClientMessage { RemoveStructure = new RemoveStructure { EntityId = id } });
                    }
                    else
                    {
                        structRemoveArmed = id;
                        structRemoveArmedUntil = Time.unscaledTime + 3f;
                    }
                    // Both branches clear the card's signature, so the button's changed label is
                    // drawn again.
                    structSignature = "";
                }, armed ? K.Tone.Danger : K.Tone.Ghost, K.Size.S).Cls("mb-4"), actions);
            }
            var info = structures.Info(label.StructureId);
            if (info != null) StructureFacts(structBody, info, structures);
        }

        // ---- Cockpit -------------------------------------------------------

        /// <summary>The tray's energy line, the ability orb, the quest dot and the touch orb.</summary>
        void UpdateTray(PlayerState player)
        {
            if (player == null) return;
            // Unscaled delta, like the rest of the HUD.
            energyModel.Tick(session, Time.unscaledDeltaTime);
            float energy = energyModel.Fraction;
            // The energy line is hidden unless the model is live and has a positive maximum.
            Ui.Show(energyLine, energyModel.Live && energyModel.Max > 0);
            energyFill.style.width = Length.Percent(energy * 100f);
            energyLine.EnableInClassList("h-energy--low", energyModel.Low);
            energyLine.EnableInClassList("h-energy--paused", energyModel.RegenPaused);
            // Current and maximum are shown truncated to whole numbers.
            energyCap.text = energyModel.Max > 0 ? (int)energyModel.Current + " / " + (int)energyModel.Max : "";
            if (touchOrb != null) touchOrb.Ring.Set(energy);

            AbilityInfo ability = null;
            // If several catalogue abilities share the id, the last one found wins.
            if (session.Catalogue != null && !string.IsNullOrEmpty(player.EquippedAbilityId))
                foreach (var a in session.Catalogue.Abilities)
                    if (a.Id == player.EquippedAbilityId) ability = a;
            Ui.Show(abilityOrb, ability != null);
            Ui.Show(abilitySep, ability != null);
            if (ability != null)
            {
                double left = player.AbilityCooldownRemaining;
                // The ring fills as the cooldown runs out: a 10 s cooldown with 4 s left gives
                // 0.6; an ability without a cooldown shows full.
                abilityRing.Set(ability.CooldownSeconds > 0 ? 1f - Mathf.Clamp01((float)(left / ability.CooldownSeconds)) : 1f);
                // Seconds are rounded up, so 3.2 s left reads "4" and the text clears only at 0.
                abilityTime.text = left > 0 ? Mathf.CeilToInt((float)left).ToString() : "";
                abilityOrb.tooltip = I18n.Def("abilities", ability.NameKey);
            }

            bool claimable = false;
            // Claimable when any active quest with a positive condition count has reached it.
            foreach (var q in player.ActiveQuests)
            {
                var info = session.Quest(q.QuestId);
                if (info != null && info.ConditionCount > 0 && q.Progress >= info.ConditionCount) claimable = true;
            }
            if (questDot != null) Ui.Show(questDot, claimable);
        }

        /// <summary>Uses the equipped ability (the ability orb, and R); a held one (the afterburner) is switched
        /// on or off, as the touch orb switches it.</summary>
        public void AbilityClicked()
        {
            // A hold ability (HoldAbility not null) is switched through the energy mode; any other
            // ability is sent as one activation intent.
            if (session.HoldAbility != null) session.SetEMode(DesiredEMode());
            else session.Send(new ClientMessage { ActivateAbilityIntent = new ActivateAbilityIntent() });
        }

        /// <summary>Puts an ammo type into a slot ("" empties it) and sends the new slot layout.</summary>
        void AssignSlot(int index, string ammoId, bool group2)
        {
            var player = session.Player;
            if (player == null || index < 0) return;
            // The whole layout and both active slots are copied from the player, so the action
            // sends the full layout with only one slot changed.
            var action = new ShopAction
            {
                Kind = ShopActionKind.SetAmmoSlots,
                ActiveAmmoSlot = player.ActiveAmmoSlot,
                ActiveAmmoSlot2 = player.ActiveAmmoSlot2,
            };
            action.AmmoSlots1.AddRange(player.AmmoSlots1);
            action.AmmoSlots2.AddRange(player.AmmoSlots2);
            var slots = group2 ? action.AmmoSlots2 : action.AmmoSlots1;
            // An index past the group's slot count changes nothing and sends nothing.
            if (index >= slots.Count) return;
            slots[index] = ammoId ?? "";
            session.Shop(action);
            slotsDirty = true;
        }

        /// <summary>The ammo types of the picker's group that are held, each filling the first empty slot.</summary>
        void RenderPicker()
        {
            picker.Clear();
            var player = session.Player;
            if (player == null || session.Catalogue == null) return;
            var slots = pickerGroup2 ? player.AmmoSlots2 : player.AmmoSlots1;
            // The first empty slot, or -1 when all are filled; in that case every button is
            // disabled.
            int free = slots.IndexOf("");
            foreach (var ammo in session.Catalogue.Ammo)
            {
                // Skips ammo of the other group, ammo already in a slot, and finite ammo the
                // player holds none of.
                if (IsGroup2(ammo) != pickerGroup2 || slots.Contains(ammo.Id)) continue;
                if (!ammo.Infinite && session.AmmoCount(ammo.Id) <= 0) continue;
                string id = ammo.Id;
                // Copied into locals so each button's closure keeps this group even if
                // pickerGroup2 changes before the click.
                bool group2 = pickerGroup2;
                var b = Ui.In(K.Button(I18n.Def("ammo", ammo.NameKey), () => { AssignSlot(free, id, group2); ClosePicker(); },
                    K.Tone.Secondary, K.Size.S), picker);
                b.SetEnabled(free >= 0);
            }
            if (picker.childCount == 0) Ui.In(K.Text(I18n.T("cargoModule.empty"), "c-muted", "t-12"), picker);
        }

        /// <summary>Phones: the filled slots as chips, the active one lit, and a chip that opens the picker.</summary>
        void RenderAmmoChips(PlayerState player)
        {
            group1Slots.Clear();
            group2Slots.Clear();
            for (int g = 0; g < 2; g++)
            {
                bool group2 = g == 1;
                var slots = group2 ? player.AmmoSlots2 : player.AmmoSlots1;
                int active = group2 ? player.ActiveAmmoSlot2 : player.ActiveAmmoSlot;
                var row = group2 ? group2Slots : group1Slots;
                for (int i = 0; i < slots.Count; i++)
                {
                    var ammo = session.Ammo(slots[i]);
                    // Slots with an unknown or empty id make no chip; the tier picks the numeral
                    // from Roman.
                    if (ammo == null) continue;
                    int index = i;
                    var chip = Ui.In(Ui.Cls(K.Button(Roman[AmmoTier(ammo)] + " " + (ammo.Infinite ? "∞" : I18n.Number(session.AmmoCount(ammo.Id))),
                        () => session.SelectAmmoSlot(index, group2), K.Tone.Ghost, K.Size.S), "h-slot"), row);
                    chip.EnableInClassList("h-slot--on", i == active);
                }
                // The add chip appears only while the group has an empty slot.
                if (slots.IndexOf("") >= 0)
                    Ui.In(Ui.Cls(K.IconButton("plus", () => TogglePicker(group2)), "h-slot", "h-slot--add"), row);
            }
        }

        /// <summary>Phones show the picker as a sheet; it closes with the picker.</summary>
        void CloseAmmoSheet()
        {
            if (phoneHud && picker != null) HudMotion.Present(picker, false);
        }

        // ---- Chat ----------------------------------------------------------

        void BuildChat()
        {
            var open = new Button(() => { if (ChatOpen) CloseChat(); else OpenChat(); });
            // Removes the default button style class, leaving only the HUD's own classes.
            open.RemoveFromClassList(Button.ussClassName);
            Ui.In(Ui.Cls(open, "h-chatbtn", "glass"), Root);
            Ui.In(K.Icon("message-square", 20, Theme.TextPrimary), open);
            chatCount = Ui.In(K.Text("", "h-chatbtn__count"), open);
            bubble = HudMotion.Reveals(Ui.In(K.Text("", "h-chat__bubble", "glass", "t-13", "nowrap"), Root), "m-rev--fade");
            // Rich text is off, so chat text in the bubble is shown as written, never read as
            // markup.
            bubble.enableRichText = false;

            chatPanel = HudMotion.Reveals(Ui.In(K.Box("h-chat", "glass"), Root), "m-rev--fade");
            var tabs = Ui.In(K.Box("row", "h-chat__tabs"), chatPanel);
            foreach (var channel in Channels)
            {
                // Copied per iteration for the tab's click closure.
                var c = channel;
                var tab = Ui.In(K.Button(ChannelName(c), () => SelectChannel(c), K.Tone.Ghost, K.Size.S), tabs);
                chatTabs[c] = tab;
                chatTabCounts[c] = Ui.In(K.Text("", "h-chat__count"), tab);
            }
            Ui.In(K.Spacer(), tabs);
            Ui.In(K.IconButton("x", CloseChat), tabs);
            chatScroll = Ui.In(K.Scroll("grow", "h-chat__log"), chatPanel);
            chatActions = Ui.In(K.Box("h-chat__actions"), chatPanel);
            chatNote = Ui.In(K.Text("", "t-12", "c-muted", "wrap"), chatPanel);
            chatMute = Ui.In(K.Box("h-chat__mute"), chatPanel);
            chatInputRow = Ui.In(K.Box("row", "mt-8"), chatPanel);
            chatRecipientInput = Ui.In(K.Input().Small().Placeholder(I18n.T("ui.chat.recipient")), chatInputRow);
            // The same element as chatRecipientInput, kept as a VisualElement for layout.
            chatRecipient = chatRecipientInput;
            chatRecipient.AddToClassList("mr-8");
            chatInput = Ui.In(K.Input().Small().Placeholder(I18n.T("ui.chat.placeholder")).OnSubmit(SendChat), chatInputRow);
            chatInput.AddToClassList("grow");
            UpdateUnread();
        }

        /// <summary>Opens the chat panel on its current tab.</summary>
        public void OpenChat()
        {
            if (chatPanel == null) return;
            ChatOpen = true;
            ClosePicker();
            HudMotion.Present(chatPanel, true);
            HudMotion.Present(bubble, false);
            SelectChannel(chatChannel);
            // Only without touch input is the field focused, after 30 ms.
            if (!SelbevanApp.Touch) chatInput.Field.schedule.Execute(() => chatInput.Field.Focus()).StartingIn(30);
        }

        public void CloseChat()
        {
            if (!ChatOpen) return;
            ChatOpen = false;
            // The selected line is dropped, and a focused text field loses focus.
            chatSelected = null;
            HudMotion.Present(chatPanel, false);
            if (app.TextFocused) app.BlurText();
            UpdateUnread();
        }

        void SelectChannel(ChatChannel channel)
        {
            chatChannel = channel;
            chatSelected = null;
            // Opening a tab counts its lines as read.
            chatUnread[channel] = 0;
            foreach (var tab in chatTabs) tab.Value.EnableInClassList("k-btn--active", tab.Key == channel);
            UpdateUnread();
            RenderChat();
        }

        string ChannelName(ChatChannel c) => I18n.T("chat.channel." + (c == ChatChannel.Unspecified ? "system" : c.ToString().ToLowerInvariant()));

        /// <summary>Sends the typed line to the current tab; "/r text" answers the last whisper.</summary>
        void SendChat()
        {
            string body = (chatInput.Value ?? "").Trim();
            // An empty line, or any line while muted, is not sent and the input keeps its text.
            if (body.Length == 0 || chatMuted) return;
            var channel = chatChannel;
            string to = channel == ChatChannel.Direct ? (chatRecipientInput.Value ?? "").Trim() : "";
            // "/r hi" after a whisper from someone becomes a direct line "hi" to them; with nobody
            // to answer it is sent as typed.
            if (body.StartsWith("/r ") && lastWhisperFrom.Length > 0)
            {
                channel = ChatChannel.Direct;
                to = lastWhisperFrom;
                body = body.Substring(3).Trim();
            }
            // A body left empty after stripping "/r ", or a direct line without recipient, is
            // dropped and the input is kept.
            if (body.Length == 0 || (channel == ChatChannel.Direct && to.Length == 0)) return;
            // Recorded before sending, so the echo can be matched when the line comes back.
            if (channel == ChatChannel.Direct) whisperEchoes.Enqueue(to);
            chatSent.Enqueue(body);
            session.SendChat(channel, body, to);
            chatInput.Value = "";
        }

        /// <summary>Lines the session added since the last frame go through <see cref="OnChatLine"/>; a batch
        /// (a history) only repaints.</summary>
        void PollChat()
        {
            var chat = session.Chat;
            // Nothing new when the list's last line is still the one handled before.
            if (chat == null || chat.Count == 0 || ReferenceEquals(chat[chat.Count - 1], chatLastSeen)) return;
            int from = chat.Count - 1;
            while (from > 0 && !ReferenceEquals(chat[from - 1], chatLastSeen)) from--;
            // The first poll, or more than 20 new lines (a history, say), only repaints: 25 new
            // lines give one OnChatLine(null) call.
            bool batch = chatLastSeen == null || chat.Count - from > 20;
            chatLastSeen = chat[chat.Count - 1];
            if (batch) { OnChatLine(null); return; }
            for (int i = from; i < chat.Count; i++)
            {
                // Each own line removes one pending sent body from the front of the queue.
                if (chat[i].Own && chatSent.Count > 0) chatSent.Dequeue();
                OnChatLine(chat[i]);
            }
        }

        void ChatWhisper(string name)
        {
            if (!ChatOpen) OpenChat();
            chatRecipientInput.Value = name;
            SelectChannel(ChatChannel.Direct);
        }

        void TradePropose(string name)
        {
            // Requests trade with the first identity whose name matches exactly; with no match
            // nothing happens.
            foreach (var identity in session.Identities)
                if (identity.Value.Name == name) { app.Trade.Request(identity.Key); return; }
        }

        void GroupInvite(string name) => app.Social.InviteToGroup(name);

        void FriendAdd(string name) => session.Send(new ClientMessage
            { FriendAction = new FriendAction { Kind = FriendActionKind.SendRequest, TargetName = name } });

        void ChatBlock(string name) => session.Send(new ClientMessage
            { FriendAction = new FriendAction { Kind = FriendActionKind.Block, TargetName = name } });
    }
}
