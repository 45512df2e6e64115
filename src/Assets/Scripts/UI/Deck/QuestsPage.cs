/*
 * Renders the quests deck page from Session state, rebuilding the whole element tree on every
 * Refresh. The page shows the player's active quests, today's daily rotation and goal progress,
 * and the quests on offer. Accept, track, untrack and abandon requests go through Ask, which sets
 * one shared pending marker that disables every action button until a result message reaches
 * OnMessage or a timeout expires. Narrow layouts show the three sections as tabs switched by a tab
 * strip or a swipe, while wide layouts use two scrolling columns. Quest target locations come from
 * the MapPage's store, which Map() finds by scanning the deck pages and then caches.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public class QuestsPage : DeckPage
    {
        public override string Id => "quests";
        public override string Icon => "check";
        public override string Hotkey => "J";
        /// <summary>
        /// How long a request counts as pending without a reply; the scheduled timeout callback in
        /// Ask is derived from it as well.
        /// </summary>
        private const float PendingSeconds = 4f;
        /// <summary>
        /// Deadline measured in Time.unscaledTime, so a changed time scale neither stretches nor
        /// shortens the pending window.
        /// </summary>
        private float pendingUntil;
        /// <summary>
        /// An empty string means nothing is pending; Ask stores "-" for untrack requests, which
        /// carry an empty quest id.
        /// </summary>
        private string pendingId = "";
        /// <summary>
        /// Current tab on narrow layouts, one of TabIds; wide layouts ignore it.
        /// </summary>
        private string tab = "active";
        /// <summary>
        /// Lazily filled by Map(); stays null while no MapPage is found, so later calls scan again.
        /// </summary>
        private MapStore mapStore;

        public QuestsPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            session.MessageReceived += OnMessage;
            // When stepping in the swipe direction yields the current tab, nothing is rebuilt.
            if (Narrow) Swipe(Root, dir =>
            {
                string next = StepId(TabIds, tab, dir);
                if (next == tab) return;
                tab = next;
                Refresh();
            });
        }

        private static readonly string[] TabIds = { "active", "today", "available" };
        /// <summary>
        /// Replies that arrive while another deck page is shown clear the marker without
        /// rebuilding; Show rebuilds when the page is next opened.
        /// </summary>
        private bool Visible => App.Deck != null && App.Deck.IsOpen && App.Deck.CurrentId == Id;
        /// <summary>
        /// Both conditions are needed: after PendingSeconds the buttons count as free even if no
        /// reply ever arrived.
        /// </summary>
        private bool Pending => pendingId.Length > 0 && Time.unscaledTime < pendingUntil;

        /// <summary>
        /// Any of the three result kinds clears the marker, whichever quest it concerns. If nothing
        /// is pending, for example because the timeout already cleared it, the message changes
        /// nothing.
        /// </summary>
        private void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.AcceptQuestResult:
                case ServerMessage.PayloadOneofCase.AbandonQuestResult:
                case ServerMessage.PayloadOneofCase.TrackQuestResult:
                    if (pendingId.Length == 0) return;
                    pendingId = "";
                    if (Visible) Refresh();
                    break;
            }
        }

        /// <summary>
        /// Only one request is in flight at a time: a second call while Pending is dropped, not
        /// queued. The marker is set before send() and Refresh() so the rebuilt page already shows
        /// disabled buttons and the pending label.
        /// </summary>
        private void Ask(string questId, System.Action send)
        {
            if (Pending) return;
            pendingId = questId.Length > 0 ? questId : "-";
            pendingUntil = Time.unscaledTime + PendingSeconds;
            send();
            Refresh();
            // Fires at (4 + 0.1) * 1000 = 4100 ms, just after pendingUntil, so the time check
            // passes and the page re-enables itself without user input. If a reply already cleared
            // the marker, or a newer request moved pendingUntil forward, the callback returns
            // without touching anything.
            Root.schedule.Execute(() =>
            {
                if (pendingId.Length == 0 || Time.unscaledTime < pendingUntil) return;
                pendingId = "";
                if (Visible) Refresh();
            }).StartingIn((long)((PendingSeconds + 0.1f) * 1000));
        }

        /// <summary>
        /// Drops any leftover marker so opening the page never starts with disabled buttons.
        /// </summary>
        public override void Show()
        {
            pendingId = "";
            Refresh();
        }

        /// <summary>
        /// If several pages are MapPage, the last one in deck order wins. Returns null when the
        /// deck is missing or holds no MapPage.
        /// </summary>
        private MapStore Map()
        {
            if (mapStore != null || App.Deck == null) return mapStore;
            foreach (IDeckPage page in App.Deck.Pages)
                if (page is MapPage map) mapStore = map.Store;
            return mapStore;
        }

        /// <summary>
        /// With no player or catalogue the root is left empty. busy is read once so every button in
        /// this rebuild shares the same enabled state, and activeIds lets offers skip taken quests
        /// and lets rotation rows mark active ones.
        /// </summary>
        public override void Refresh()
        {
            Root.Clear();
            PlayerState player = Session.Player;
            Catalogue catalogue = Session.Catalogue;
            if (player == null || catalogue == null) return;

            Header(I18n.T("ui.page.quests"), Root);
            DailyStatus daily = Session.Daily;
            bool busy = Pending;
            var activeIds = new HashSet<string>();
            foreach (ActiveQuest active in player.ActiveQuests) activeIds.Add(active.QuestId);

            // Tab badges show the active count, or goals such as "2 / 5"; a null badge is passed
            // when the count is zero or there are no goals.
            if (Narrow)
            {
                var tabs = new KTabs(id =>
                {
                    tab = id;
                    Refresh();
                }, pill: true);
                tabs.Add("active", I18n.T("ui.mobile.quests.active"), player.ActiveQuests.Count > 0 ? player.ActiveQuests.Count.ToString() : null);
                tabs.Add("today", I18n.T("ui.quest.today"), daily != null && daily.GoalsTotalToday > 0 ? daily.GoalsCompletedToday + " / " + daily.GoalsTotalToday : null);
                tabs.Add("available", I18n.T("ui.quest.available"));
                tabs.Select(tab, false);
                Root.Add(tabs.Cls("no-shrink", "mb-8"));
                var scroll = K.Scroll("grow"); Root.Add(scroll); VisualElement into = scroll.contentContainer;
                if (tab == "today")
                {
                    if (daily == null) into.Add(K.Empty(I18n.T("ui.mobile.quests.noDaily")));
                    else Today(daily, catalogue, activeIds, into);
                }
                else if (tab == "available") Offers(into, player, catalogue, daily, activeIds, busy);
                else Yours(into, player, busy);
                // Returns early so the two-column wide layout below is not also built.
                return;
            }

            // Wide layout: the left column holds your quests and today's status, the right column
            // the offers.
            var cols = K.Box("d-cols"); Root.Add(cols);
            var left = K.Scroll("d-col"); cols.Add(left);
            var right = K.Scroll("d-col", "ml-12"); cols.Add(right);

            left.contentContainer.Add(K.Section(I18n.T("ui.quest.yours", ("count", player.ActiveQuests.Count)), true));
            Yours(left.contentContainer, player, busy);
            Today(daily, catalogue, activeIds, left.contentContainer);

            right.contentContainer.Add(K.Section(I18n.T("ui.quest.available"), true));
            Offers(right.contentContainer, player, catalogue, daily, activeIds, busy);
        }

        /// <summary>
        /// The first active quest with Tracked set becomes the hero card and any further tracked
        /// ones render as normal cards. With no active quests an empty-state card is shown, and on
        /// narrow layouts it gets a button that jumps to the available tab.
        /// </summary>
        private void Yours(VisualElement into, PlayerState player, bool busy)
        {
            ActiveQuest tracked = null;
            foreach (ActiveQuest active in player.ActiveQuests)
            {
                if (!active.Tracked) continue;
                tracked = active;
                break;
            }

            if (player.ActiveQuests.Count == 0)
            {
                VisualElement card = K.Card("mb-8", "s-hero"); into.Add(card);
                card.Add(K.Text(I18n.T("quest.empty"), "t-24", "t-light", "wrap"));
                card.Add(K.Text(I18n.T("ui.quest.emptyHint"), "c-2", "wrap", "mt-8"));
                if (Narrow)
                {
                    var offers = K.Button(I18n.T("ui.quest.available"), () =>
                    {
                        tab = "available";
                        Refresh();
                    }, K.Tone.Secondary, K.Size.M); card.Add(offers.Cls("mt-12"));
                    offers.style.alignSelf = Align.FlexStart;
                }
            }

            if (tracked != null) Tracked(tracked, into, busy);
            else if (player.ActiveQuests.Count > 0)
                into.Add(K.Notice(K.NoticeTone.Info, I18n.T("ui.quest.noneTracked"), I18n.T("ui.quest.noneTrackedHint")).Cls("mb-8"));

            // Reference comparison skips only the quest already shown as the hero card.
            foreach (ActiveQuest active in player.ActiveQuests)
                if (active != tracked) Active(active, into, busy);
        }

        /// <summary>
        /// Pass 0 lists daily-pool quests and pass 1 the rest, so rotating offers come first. For
        /// example, a DailyPool quest in pass 1 fails info.DailyPool != (pass == 0) because true !=
        /// false, and is skipped. Daily quests also need to be in today's rotation and not yet
        /// completed.
        /// </summary>
        private void Offers(VisualElement into, PlayerState player, Catalogue catalogue, DailyStatus daily, HashSet<string> activeIds, bool busy)
        {
            int shown = 0;
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (QuestInfo info in catalogue.Quests)
                {
                    if (activeIds.Contains(info.Id) || info.DailyPool != (pass == 0)) continue;
                    if (info.DailyPool && (daily == null || !daily.DailyQuestIds.Contains(info.Id))) continue;
                    if (info.DailyPool && daily != null && daily.CompletedDailyQuestIds.Contains(info.Id)) continue;
                    shown++;
                    Offer(info, into, player, busy);
                }
            }

            // The empty text depends on whether the player has active quests, that is, whether
            // everything is taken or nothing is available.
            if (shown == 0)
            {
                into.Add(K.Empty(I18n.T(player.ActiveQuests.Count > 0 ? "ui.quest.allTaken" : "quest.browseEmpty")));
                return;
            }
            into.Add(K.Text(I18n.T("ui.quest.offerNote"), "c-muted", "t-12", "wrap", "mt-4"));
        }

        /// <summary>
        /// Hero card for the tracked quest. An unknown quest id still renders, using the raw id as
        /// its title, with no progress, location or rewards.
        /// </summary>
        private void Tracked(ActiveQuest active, VisualElement into, bool busy)
        {
            QuestInfo info = Session.Quest(active.QuestId);
            string id = active.QuestId;
            VisualElement card = K.Card("mb-8", "s-hero", "d-row--on"); into.Add(card);
            VisualElement head = K.Row(); card.Add(head);
            head.Add(K.Icon("crosshair", 14f, Theme.Accent).Cls("mr-8"));
            head.Add(K.Text(I18n.T("quest.tracked"), "t-12", "c-accent", "grow"));
            if (info != null && info.DailyPool) head.Add(K.Badge(I18n.T("daily.rotatingQuest"), K.BadgeTone.Info));
            card.Add(K.Text(info != null ? I18n.Def("quests", info.NameKey) : id, "t-24", "t-light", "wrap", "mt-4"));
            Description(info, card);
            if (info != null)
            {
                // Progress is clamped to the goal: progress 12 with goal 10 shows "10 / 10" and a
                // full bar.
                long goal = info.ConditionCount, value = System.Math.Min(active.Progress, goal);
                VisualElement prog = K.Box("row-end", "mt-12"); card.Add(prog);
                prog.Add(K.Text(I18n.Number(value), "t-40", "t-light"));
                prog.Add(K.Text("/ " + I18n.Number(goal), "t-18", "c-muted", "ml-8", "s-baseline"));
                var bar = new KBar("", KBar.Tone.Accent, false, 's'); card.Add(bar.Cls("mt-4")); bar.Set(value, goal);
                Where(info, card);
                Rewards(info, card);
            }
            VisualElement actions = K.Box("row", "wrap-row", "mt-12"); card.Add(actions);
            // Untrack sends an empty id, and Ask turns it into the "-" marker.
            var untrack = K.Button(I18n.T("quest.untrack"), () => Ask("", () => Session.TrackQuest("")), K.Tone.Secondary, K.Size.S);
            actions.Add(untrack.Cls("mr-8"));
            untrack.SetEnabled(!busy);
            // The map button appears only when the store can resolve a landmark for this quest.
            if (info != null && Map() != null && Map().QuestTarget(info, out Landmark _))
                actions.Add(K.Button(I18n.T("ui.quest.showOnMap"), () => App.OpenPage("map"), K.Tone.Secondary, K.Size.S, "map").Cls("mr-8"));
            actions.Add(K.Spacer());
            Abandon(id, actions, busy);
        }

        /// <summary>
        /// Compact card for an active quest that is not the tracked one; its track button sends
        /// this quest's id.
        /// </summary>
        private void Active(ActiveQuest active, VisualElement into, bool busy)
        {
            QuestInfo info = Session.Quest(active.QuestId);
            string id = active.QuestId;
            VisualElement card = K.Card("mb-8"); into.Add(card);
            VisualElement head = K.Box("row"); card.Add(head);
            head.Add(K.Text(info != null ? I18n.Def("quests", info.NameKey) : id, "t-16", "t-medium", "grow", "wrap"));
            if (info != null && info.DailyPool) head.Add(K.Badge(I18n.T("daily.rotatingQuest"), K.BadgeTone.Info));
            Description(info, card);
            if (info != null)
            {
                var bar = new KBar("", KBar.Tone.Accent, true, 's'); card.Add(bar.Cls("mt-8")); bar.Set(System.Math.Min(active.Progress, info.ConditionCount), info.ConditionCount);
                Rewards(info, card);
            }
            VisualElement actions = K.Box("row", "mt-12"); card.Add(actions);
            var track = K.Button(I18n.T("quest.track"), () => Ask(id, () => Session.TrackQuest(id)), K.Tone.Secondary, K.Size.S, "crosshair");
            actions.Add(track);
            track.SetEnabled(!busy);
            actions.Add(K.Spacer());
            Abandon(id, actions, busy);
        }

        /// <summary>
        /// The confirm control is keyed by the quest id, and the abandon request runs only through
        /// its confirm callback.
        /// </summary>
        private void Abandon(string id, VisualElement into, bool busy)
        {
            var confirm = App.Social.Confirm("quest.abandon." + id, I18n.T("quest.abandon"), () => Ask(id, () => Session.AbandonQuest(id)), K.Size.S);
            into.Add(confirm);
            confirm.SetEnabled(!busy);
        }

        /// <summary>
        /// Place label order: landmark name, then for portals " → destination sector" (or "→
        /// destination" when unnamed), and coordinates when both are empty. Without a resolved
        /// landmark, condition kinds tied to a place get whereUnknown and all other kinds get
        /// whereNone.
        /// </summary>
        private void Where(QuestInfo info, VisualElement into)
        {
            MapStore map = Map();
            string text;
            if (map != null && map.QuestTarget(info, out Landmark landmark))
            {
                string where = string.IsNullOrEmpty(landmark.NameKey) ? "" : I18n.Def("sectors", landmark.NameKey);
                if (landmark.Kind == LandmarkKind.Portal && !string.IsNullOrEmpty(landmark.DestinationSectorId))
                    where = (where.Length > 0 ? where + " → " : "→ ") + map.SectorName(landmark.DestinationSectorId);
                if (where.Length == 0) where = MapPage.Coords(landmark.X, landmark.Y);
                text = I18n.T("ui.quest.whereAt", ("place", where));
            }
            else text = I18n.T(info.ConditionKind == QuestConditionKind.DestroyNpcs ||
                info.ConditionKind == QuestConditionKind.DeliverResource ||
                info.ConditionKind == QuestConditionKind.ReachSector ||
                info.ConditionKind == QuestConditionKind.DeliverToStation ? "ui.quest.whereUnknown" : "ui.quest.whereNone");

            VisualElement row = K.Row("mt-8"); into.Add(row);
            row.Add(K.Icon("map", 14f, Theme.TextMuted).Cls("mr-8"));
            row.Add(K.Text(text, "c-2", "t-12", "wrap", "grow"));
        }

        /// <summary>
        /// Nothing is drawn without daily status. On narrow layouts the tab itself serves as the
        /// heading, so the section title is only added on wide layouts.
        /// </summary>
        private void Today(DailyStatus daily, Catalogue catalogue, HashSet<string> activeIds, VisualElement into)
        {
            if (daily == null) return;
            if (!Narrow) into.Add(K.Section(I18n.T("ui.quest.today")));

            VisualElement card = K.Card("mb-8"); into.Add(card);
            // The streak block appears only when a streak applies, showing either the rewards paid
            // today or the already-paid text.
            if (daily.StreakApplicable)
            {
                VisualElement streak = K.Box("row-end"); card.Add(streak);
                streak.Add(K.Text(I18n.Number(daily.Streak), "t-40", "t-light"));
                streak.Add(K.Text(I18n.T("ui.quest.streakDays", ("count", daily.Streak)), "c-2", "ml-8", "s-baseline", "grow"));
                if (daily.RewardedToday)
                {
                    VisualElement reward = K.Box("row", "wrap-row", "mt-8"); card.Add(reward);
                    reward.Add(K.Text(I18n.T("ui.quest.streakPaid"), "c-muted", "t-12", "mr-8"));
                    if (daily.RewardMoney > 0) reward.Add(K.Price(daily.RewardMoney).Cls("mr-8"));
                    if (daily.RewardPremium > 0) reward.Add(K.Price(daily.RewardPremium, Currency.Premium).Cls("mr-8"));
                    if (daily.RewardXp > 0) reward.Add(K.Text(I18n.T("quest.rewardXp", ("amount", I18n.Number(daily.RewardXp))), "c-2", "t-medium"));
                }
                else card.Add(K.Text(I18n.T("ui.quest.streakAlreadyPaid"), "c-muted", "t-12", "wrap", "mt-8"));
                card.Add(K.Divider());
            }

            VisualElement progress = K.Box("row-end"); card.Add(progress);
            progress.Add(K.Text(daily.GoalsCompletedToday + " / " + daily.GoalsTotalToday, "t-30", "t-light"));
            progress.Add(K.Text(I18n.T("ui.goals.today"), "c-2", "ml-8", "grow"));
            if (daily.GoalStreak > 0) progress.Add(K.Badge(I18n.T("ui.goals.streak", ("count", daily.GoalStreak)), K.BadgeTone.Accent));
            if (daily.GoalsTotalToday > 0)
            {
                var bar = new KBar("", KBar.Tone.Accent, false, 's'); card.Add(bar.Cls("mt-8")); bar.Set(daily.GoalsCompletedToday, daily.GoalsTotalToday);
            }

            // A bonus paid today is shown directly. Otherwise the hint previews tomorrow: bonus XP
            // times min(streak + 1, max(1, maxDays)). For example, 50 XP with streak 2 and max 5
            // gives 3 * 50 = 150, streak 7 is capped at 5 for 250, and max 0 counts as 1 for 50.
            if (daily.GoalBonusXpToday > 0) card.Add(K.Text(I18n.T("ui.goals.bonusPaid", ("amount", I18n.Number(daily.GoalBonusXpToday))), "c-success", "t-12", "mt-8"));
            else if (catalogue.DailyGoalStreakBonusXp > 0)
            {
                int next = daily.GoalStreak + 1;
                long bonus = catalogue.DailyGoalStreakBonusXp * System.Math.Min(next, System.Math.Max(1, catalogue.DailyGoalStreakBonusMaxDays));
                card.Add(K.Text(I18n.T("ui.goals.bonusHint", ("amount", I18n.Number(bonus))), "c-muted", "t-12", "wrap", "mt-8"));
            }

            int rendered = 0;
            // Linear lookup in which the last catalogue match wins. Ids missing from the catalogue
            // still get a row showing the raw id, so rendered is zero only when the rotation list
            // is empty.
            foreach (string id in daily.DailyQuestIds)
            {
                QuestInfo info = null;
                foreach (QuestInfo candidate in catalogue.Quests)
                    if (candidate.Id == id) info = candidate;
                rendered++;
                bool done = daily.CompletedDailyQuestIds.Contains(id);
                VisualElement row = K.Row("mt-8"); card.Add(row);
                row.Add(K.Icon(done ? "check" : "target", 14f, done ? Theme.Success : Theme.TextMuted));
                row.Add(K.Text(info != null ? I18n.Def("quests", info.NameKey) : id, done ? "c-muted" : "c-2", "grow", "nowrap", "ml-8"));
                // The optional badge and season points are shown only while the goal is still
                // open.
                if (info != null && info.DailyEventBound && !done) row.Add(K.Badge(I18n.T("ui.goals.optional"), K.BadgeTone.Info).Cls("mr-8"));
                if (info != null && info.RewardSeasonPoints > 0 && !done)
                    row.Add(K.Text(I18n.T("ui.goals.seasonPoints", ("amount", I18n.Number(info.RewardSeasonPoints))), "c-muted", "t-12", "mr-8"));
                if (done) row.Add(K.Text(I18n.T("ui.goals.done"), "c-success", "t-12"));
                else if (activeIds.Contains(id)) row.Add(K.Badge(I18n.T("quest.active"), K.BadgeTone.Accent));
                else row.Add(K.Text(I18n.T("ui.quest.rotationOpen"), "c-muted", "t-12"));
            }

            if (rendered == 0)
                card.Add(K.Text(I18n.T("ui.quest.rotationEmpty"), "c-muted", "t-12", "wrap", "mt-4"));
            else
                card.Add(K.Text(I18n.T("ui.goals.note"), "c-muted", "t-12", "wrap", "mt-8"));
        }

        /// <summary>
        /// Offer card. Repeat and prerequisite notes are joined on one muted line.
        /// </summary>
        private void Offer(QuestInfo info, VisualElement into, PlayerState player, bool busy)
        {
            VisualElement card = K.Card("mb-8"); into.Add(card);
            VisualElement head = K.Box("row"); card.Add(head);
            head.Add(K.Text(I18n.Def("quests", info.NameKey), "t-16", "t-medium", "grow", "wrap"));
            if (info.DailyPool) head.Add(K.Badge(I18n.T("daily.rotatingQuest"), K.BadgeTone.Info));
            Description(info, card);
            var notes = new List<string>();
            if (info.RepeatIntervalHours > 0) notes.Add(I18n.T("quest.repeatable", ("hours", info.RepeatIntervalHours)));
            if (!string.IsNullOrEmpty(info.RequiresQuestId)) notes.Add(I18n.T("ui.quest.requires", ("name", Session.NameOf(info.RequiresQuestId))));
            if (notes.Count > 0) card.Add(K.Text(string.Join("  ·  ", notes), "c-muted", "t-12", "wrap", "mt-4"));

            Rewards(info, card);

            VisualElement actions = K.Box("row", "mt-12"); card.Add(actions);
            string id = info.Id;
            actions.Add(K.Spacer());
            // Below the quest's minimum level, a disabled lock button replaces accept and the
            // method returns.
            if (player.Level < info.MinLevel)
            {
                var locked = K.Button(I18n.T("shop.needsLevel", ("level", info.MinLevel)), null, K.Tone.Secondary, K.Size.S, "lock");
                actions.Add(locked); locked.SetEnabled(false);
                return;
            }
            // The pending label appears only on the quest whose request is in flight; every other
            // accept button is just disabled.
            var accept = K.Button(I18n.T(pendingId == id && busy ? "shop.actionPending" : "quest.accept"), () => Ask(id, () => Session.AcceptQuest(id)), K.Tone.Primary, K.Size.S);
            actions.Add(accept);
            accept.SetEnabled(!busy);
        }

        /// <summary>
        /// The lookup result is compared with the key, and the text is added only when they differ,
        /// so a missing description adds nothing. "{count}" is replaced with the condition count.
        /// </summary>
        private void Description(QuestInfo info, VisualElement into)
        {
            if (info == null) { into.Add(K.Text(I18n.T("ui.quest.unknown"), "c-muted", "wrap", "mt-4")); return; }
            string text = I18n.Def("questDescriptions", info.DescriptionKey);
            if (text != info.DescriptionKey)
                into.Add(K.Text(text.Replace("{count}", info.ConditionCount.ToString()), "c-2", "wrap", "mt-4"));
        }

        /// <summary>
        /// Skips the whole row when no reward amount is positive. Ammo appears only when both a
        /// count and an ammo id are set.
        /// </summary>
        private void Rewards(QuestInfo info, VisualElement into)
        {
            if (info.RewardMoney <= 0 && info.RewardPremium <= 0 && info.RewardXp <= 0 && info.RewardAmmoCount <= 0) return;
            VisualElement line = K.Box("row", "wrap-row", "mt-8"); into.Add(line);
            line.Add(K.Text(I18n.T("quest.reward"), "c-muted", "t-12", "mr-8"));
            if (info.RewardMoney > 0) line.Add(K.Price(info.RewardMoney).Cls("mr-8"));
            if (info.RewardPremium > 0) line.Add(K.Price(info.RewardPremium, Currency.Premium).Cls("mr-8"));
            if (info.RewardXp > 0) line.Add(K.Text(I18n.T("quest.rewardXp", ("amount", I18n.Number(info.RewardXp))), "c-2", "t-medium").Cls("mr-8"));
            if (info.RewardAmmoCount > 0 && !string.IsNullOrEmpty(info.RewardAmmoId))
                line.Add(K.Text(I18n.T("quest.rewardAmmo", ("amount", I18n.Number(info.RewardAmmoCount)), ("name", Session.NameOf(info.RewardAmmoId))), "c-2"));
        }

        /// <summary>
        /// Builds plain reward strings with no page instance, in the order money, XP, premium,
        /// ammo; a null quest gives an empty list.
        /// </summary>
        public static List<string> RewardLines(GameSession session, QuestInfo info)
        {
            var lines = new List<string>();
            if (info == null) return lines;
            if (info.RewardMoney > 0) lines.Add(I18n.T("quest.rewardMoney", ("amount", I18n.Number(info.RewardMoney))));
            if (info.RewardXp > 0) lines.Add(I18n.T("quest.rewardXp", ("amount", I18n.Number(info.RewardXp))));
            if (info.RewardPremium > 0) lines.Add(I18n.T("quest.rewardPremium", ("amount", I18n.Number(info.RewardPremium))));
            if (info.RewardAmmoCount > 0 && !string.IsNullOrEmpty(info.RewardAmmoId))
                lines.Add(I18n.T("quest.rewardAmmo", ("amount", I18n.Number(info.RewardAmmoCount)), ("name", session.NameOf(info.RewardAmmoId))));
            return lines;
        }

        /// <summary>
        /// Returns null for an unknown quest id. Otherwise it uses the reward-list text with lines
        /// joined by " · ", or the no-reward variant when the list is empty.
        /// </summary>
        public static string CompletedNotice(GameSession session, string questId)
        {
            QuestInfo info = session.Quest(questId);
            if (info == null) return null;
            string name = I18n.Def("quests", info.NameKey);
            List<string> lines = RewardLines(session, info);
            return lines.Count > 0
                ? I18n.T("quest.completedNotice", ("name", name), ("rewards", string.Join(" · ", lines)))
                : I18n.T("quest.completedNoticeNoReward", ("name", name));
        }
    }
}
