/*
 * Renders the season screen from a SeasonStatus it requests from the session, along with the daily
 * login streak, its reward ladder and the daily quests. Show sends a request and builds the page
 * at once. OnMessage caches each SeasonStatus answer and rebuilds only while the page is on
 * screen. A one-second Tick, which does nothing while hidden, updates the countdown, switches a
 * pending load to the unavailable state after six seconds, and polls again sixty seconds after the
 * last request. Refresh clears and rebuilds the whole tree each time, choosing a single scrolling
 * column on narrow screens and content plus side panel otherwise.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;
using static Selbevan.Client.K;
using static Selbevan.Client.Ui;

namespace Selbevan.Client
{
    /// <summary>
    /// The season page. During a season: a live countdown, your standing, the configured placement rewards,
    /// a way to the season leaderboards, and the ways to earn points. After it ends: a "season over" state,
    /// plus the recap of this pilot's final rank/points and what they won when a recap exists.
    /// Also shows the daily login reward.
    /// </summary>
    public class SeasonPage : DeckPage
    {
        /// <summary>
        /// Seconds of unscaled time after a request before a still-empty page swaps its loading
        /// text for the unavailable message and retry button.
        /// </summary>
        const float AnswerTimeout = 6f;

        /// <summary>
        /// Last season status received; null until the first answer arrives and again after logout,
        /// which makes Refresh show the loading or unavailable state.
        /// </summary>
        SeasonStatus status;
        /// <summary>
        /// Set only by Active and reset to null on every Refresh, so UpdateCountdown writes nothing
        /// while the page shows the recap or loading state.
        /// </summary>
        Label countdown;
        long endsAtUnixMs;
        /// <summary>
        /// nextRequestAt starts at 0, so a visible page that has never sent a request polls on its
        /// first Tick.
        /// </summary>
        float requestedAt = -100f, nextRequestAt;
        /// <summary>
        /// waiting runs from a Request until a SeasonStatus answer; timedOut is raised at most once
        /// per request and cleared by the next Request or answer.
        /// </summary>
        bool waiting, timedOut;

        public SeasonPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            session.MessageReceived += OnMessage;
            // Dropping the status on logout means the next Refresh starts from the loading state
            // rather than showing the previous session's standing.
            session.PhaseChanged += () => { if (session.Phase == SessionPhase.LoggedOut) status = null; };
            // Runs for the page's whole lifetime; Tick itself returns early while the page is not
            // showing.
            Root.schedule.Execute(Tick).Every(1000);
            PageTouch.Mark(Root);
        }

        public override string Id => "season";
        public override string Icon => "flame";
        public override string Hotkey => "K";
        /// <summary>
        /// Visible only when the deck exists, is open and has this page selected; it gates
        /// rebuilds, ticks and re-requests.
        /// </summary>
        bool Visible => App.Deck != null && App.Deck.IsOpen && App.Deck.CurrentId == Id;

        public override void Show()
        {
            // Requesting first sets waiting, then Refresh shows the cached status if there is one,
            // otherwise the loading text.
            Request();
            Refresh();
        }

        void Request()
        {
            requestedAt = Time.unscaledTime;
            // Each request pushes the next automatic poll sixty seconds out, so a retry or
            // SeasonEnded request also restarts the poll timer.
            nextRequestAt = requestedAt + 60f;
            waiting = true;
            timedOut = false;
            Session.Send(new ClientMessage { RequestSeasonStatus = new RequestSeasonStatus() });
        }

        void OnMessage(ServerMessage msg)
        {
            switch (msg.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.SeasonStatus:
                    status = msg.SeasonStatus;
                    waiting = timedOut = false;
                    // While hidden the status is only stored; the next Show rebuilds from it.
                    if (Visible) Refresh();
                    break;
                case ServerMessage.PayloadOneofCase.SystemMessage:
                    // The season ended while we're looking — the old status is stale, ask again.
                    if (msg.SystemMessage.Code == SystemMessageCode.SeasonEnded && Visible) Request();
                    break;
            }
        }

        /// <summary>Drives the countdown, the load timeout, and the periodic status poll.</summary>
        void Tick()
        {
            // While hidden nothing runs, including the poll and the timeout check, so polling
            // stops until the page is shown again.
            if (!Visible) return;
            UpdateCountdown();
            var now = Time.unscaledTime;
            // Example: request at t=10, ticks at 11, 12, … 16; at 16 the gap reaches 6, timedOut
            // is set and later ticks skip this block.
            if (waiting && !timedOut && now - requestedAt >= AnswerTimeout)
            {
                timedOut = true;
                // With a cached status the page already shows data, so only an empty page needs
                // rebuilding to show the retry.
                if (status == null) Refresh();
            }
            if (now >= nextRequestAt) Request();
        }

        public override void Refresh()
        {
            // Clearing countdown stops ticks from writing into a label that is no longer in the
            // tree.
            Root.Clear();
            countdown = null;
            Header(I18n.T("ui.page.season"), Root);

            VisualElement content, side;
            if (Narrow)
            {
                // On narrow screens today's streak leads the page, and the ladder and quests
                // follow the season content at the bottom.
                content = In(Scroll("grow"), Root).contentContainer;
                DailyToday(In(Card("mb-12"), content));
                side = null;
            }
            else
            {
                var cols = In(Box("d-cols"), Root);
                content = In(Scroll("d-col"), cols).contentContainer;
                side = In(Box("d-side", "glass"), cols);
            }

            if (status == null)
            {
                // Before the timeout the page shows loading; afterwards it shows unavailable and a
                // retry that sends a fresh request and rebuilds.
                if (!timedOut) In(Empty(I18n.T("sectorOverview.loading")), content);
                else
                {
                    In(Empty(I18n.T("ui.season.unavailable")), content);
                    In(Button(I18n.T("closeReason.retry"), () => { Request(); Refresh(); }, Tone.Secondary, Size.S, icon: "rotate-cw"), content).style.alignSelf = Align.FlexStart;
                }
            }
            else if (status.Active) Active(content);
            else Recap(content);

            // The wide layout puts today's streak and the rest of the daily section in the side
            // panel; the narrow layout has already placed today's streak, so only the rest is
            // appended here.
            if (side != null) Daily(In(Scroll("grow"), side).contentContainer);
            else DailyRest(content);
        }

        void Active(VisualElement into)
        {
            // Kept in a field so each Tick can recompute the countdown without a new status.
            endsAtUnixMs = status.EndsAtUnixMs;
            In(Text(I18n.Def("seasons", status.NameKey), "d-h2"), into);
            countdown = In(Text("", "c-2", "mb-18"), into);
            UpdateCountdown();

            // Your standing.
            var own = In(Card("row-top", "mb-8"), into);
            // A rank of 0 is treated as unranked: it shows a dash here and adds the hint below.
            In(Stat(I18n.T("season.ownRank"), status.OwnRank != 0 ? status.OwnRank.ToString() : "–", "c-text"), own);
            In(Stat(I18n.T("season.ownPoints"), I18n.Number(status.OwnPoints), "c-text"), own);
            In(Stat(I18n.T("season.ownAnomalies"), I18n.Number(status.OwnAnomalyCompletions), "c-text"), own);
            // Territory lines appear only when either territory figure is nonzero.
            if (status.OwnTerritoryPoints > 0 || status.OwnTerritoriesHeld > 0)
            {
                In(KeyValue(I18n.T("ui.season.territoryPoints"), I18n.Number(status.OwnTerritoryPoints)), into);
                In(KeyValue(I18n.T("ui.season.territoriesHeld"), I18n.Number(status.OwnTerritoriesHeld)), into);
            }
            if (status.OwnRank == 0)
                In(Text(I18n.T("ui.season.notRankedHint"), "c-muted", "wrap", "mt-8"), into);

            var links = In(Box("row", "mt-12"), into);
            if (PageTouch.Touch) links.AddToClassList("wrap-row");
            In(Button(I18n.T("leaderboard.kind_season_player"), () => OpenBoard(LeaderboardKind.SeasonPlayer), Tone.Secondary, Size.S, icon: "arrow-up").Cls("mr-8"), links);
            In(Button(I18n.T("leaderboard.kind_season_clan"), () => OpenBoard(LeaderboardKind.SeasonClan), Tone.Secondary, Size.S, icon: "users"), links);

            // Placement rewards.
            In(Section(I18n.T("season.rewardsTitle")), into);
            foreach (var t in status.PlacementRewards)
            {
                var row = In(Box("d-row"), into);
                // A tier whose bounds match reads as one place, otherwise as a range, e.g. 4–10.
                In(Text(t.MinRank == t.MaxRank ? I18n.T("season.rewardTierSingle", ("min", t.MinRank)) : I18n.T("season.rewardTierRange", ("min", t.MinRank), ("max", t.MaxRank)), "t-20", "t-light"), row);
                // Highlights every tier whose inclusive bounds contain a nonzero own rank; rank 5
                // marks the 4–10 tier, and rank 0 marks none.
                if (status.OwnRank > 0 && status.OwnRank >= t.MinRank && status.OwnRank <= t.MaxRank)
                {
                    row.AddToClassList("d-row--on");
                    In(Badge(I18n.T("ui.season.currentTier"), BadgeTone.Neutral).Cls("ml-12"), row);
                }
                In(Spacer(), row);
                In(Rewards(t.Money, t.Premium, t.DesignId, t.TitleId), row);
            }
            // With no tiers the section shows an empty note instead of the payout note.
            if (status.PlacementRewards.Count == 0) In(Empty(I18n.T("ui.season.noTiers")), into);
            else In(Text(I18n.T("ui.season.payoutNote"), "t-12", "c-muted", "wrap", "mt-4"), into);

            // How to earn points.
            In(Section(I18n.T("ui.season.sources")), into);
            // A fixed list of localized lines describing the point sources, shown in this order.
            foreach (var key in new[] { "ui.season.sourceKill", "ui.season.sourceElite", "ui.season.sourceBoss", "ui.season.sourceSell", "ui.season.sourceAnomaly", "ui.season.sourceTerritory" })
                In(Text(I18n.T(key), "c-2", "wrap", "mb-4"), into);
            In(Text(I18n.T("ui.season.sourcesNote"), "t-12", "c-muted", "wrap", "mt-8"), into);
        }

        void OpenBoard(LeaderboardKind kind)
        {
            // The static Preselect is set before the page opens, so the leaderboard can start on
            // the chosen season board.
            LeaderboardPage.Preselect = kind;
            App.OpenPage("leaderboard");
        }

        /// <summary>Rewrites the countdown from the season's own end timestamp.</summary>
        void UpdateCountdown()
        {
            if (countdown == null || status == null || !status.Active) return;
            // Uses the wall clock in UTC, not game time, so the figure stays right across pauses;
            // once the end passes, ms is negative and reads "less than a minute".
            var ms = endsAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            countdown.text = I18n.T("season.endsIn", ("time", Remaining(ms)));
        }

        /// <summary>"2 days 3 hours" / "5 hours 20 minutes" / "12 minutes" / "less than a minute".</summary>
        internal static string Remaining(long ms)
        {
            if (ms <= 0) return I18n.T("season.lessThanAMinute");
            // Integer division truncates: 59,999 ms gives 0 minutes. Example 183,900,000 ms gives
            // 3065 minutes, 2 days, 185 % 1440 / 60 = 3 hours, 5 minutes, shown as "2 days 3
            // hours" because minutes are dropped once days are shown.
            var minutes = ms / 60_000;
            var days = minutes / 1440;
            var hours = minutes % 1440 / 60;
            var mins = minutes % 60;
            if (days > 0) return I18n.T("season.days", ("count", days)) + (hours > 0 ? " " + I18n.T("season.hours", ("count", hours)) : "");
            if (hours > 0) return I18n.T("season.hours", ("count", hours)) + (mins > 0 ? " " + I18n.T("season.minutes", ("count", mins)) : "");
            if (mins > 0) return I18n.T("season.minutes", ("count", mins));
            return I18n.T("season.lessThanAMinute");
        }

        /// <summary>
        /// Shown when the season is inactive; it stops early with a hint when there is no recap,
        /// and with a not-ranked note when the recap rank is 0.
        /// </summary>
        void Recap(VisualElement into)
        {
            In(Text(I18n.T("season.inactiveTitle"), "d-h2"), into);
            In(Text(I18n.T("season.inactiveNote"), "c-2", "mb-18"), into);
            if (!status.RecapPresent)
            {
                In(Empty(I18n.T("ui.season.inactiveHint")), into);
                return;
            }
            In(Section(I18n.T("season.recapTitle") + " · " + I18n.Def("seasons", status.RecapNameKey)), into);
            if (status.RecapOwnRank == 0)
            {
                In(Empty(I18n.T("season.recapNotRanked")), into);
                return;
            }
            var own = In(Card("row-top", "mb-8"), into);
            In(Stat(I18n.T("season.recapRank"), status.RecapOwnRank.ToString(), "c-text"), own);
            In(Stat(I18n.T("season.recapPoints"), I18n.Number(status.RecapOwnPoints), "c-text"), own);
            // The won row appears only if at least one recap reward is positive or non-empty.
            if (status.RecapMoney > 0 || status.RecapPremium > 0 || status.RecapDesignId.Length > 0 || status.RecapTitleId.Length > 0)
            {
                var wonRow = In(Box("d-row"), into);
                In(Text(I18n.T("ui.season.recapTier"), "t-14", "c-2", "grow"), wonRow);
                In(Rewards(status.RecapMoney, status.RecapPremium, status.RecapDesignId, status.RecapTitleId), wonRow);
            }
            In(Text(I18n.T("ui.season.recapNote"), "t-12", "c-muted", "wrap", "mt-8"), into);
            In(Text(I18n.T("ui.season.inactiveHint"), "c-2", "wrap", "mt-18"), into);
        }

        /// <summary>
        /// Builds a non-shrinking row holding money, premium, design badge and title badge in that
        /// order, each only when positive or non-empty, so an empty reward gives an empty row.
        /// </summary>
        VisualElement Rewards(long money, long premium, string designId, string titleId)
        {
            var row = Row("no-shrink");
            if (money > 0) In(Price(money, Currency.Money, true).Cls("ml-12"), row);
            if (premium > 0) In(Price(premium, Currency.Premium, true).Cls("ml-12"), row);
            if (!string.IsNullOrEmpty(designId)) In(Badge(DesignName(designId), BadgeTone.Premium).Cls("ml-12"), row);
            if (!string.IsNullOrEmpty(titleId)) In(Badge(TitleName(titleId), BadgeTone.Accent).Cls("ml-12"), row);
            return row;
        }

        string DesignName(string id)
        {
            // Linear scan of the catalogue's designs; a missing catalogue or unknown id falls back
            // to a generic design label.
            if (Session.Catalogue != null) foreach (var d in Session.Catalogue.Designs) if (d.Id == id) return I18n.Def("designs", d.NameKey);
            return I18n.T("season.rewardDesign");
        }

        static string TitleName(string id)
            => I18n.Has("titles." + id) ? "«" + I18n.Def("titles", id) + "»" : I18n.T("season.rewardTitle");

        // ---------- Daily reward : side panel on a wide screen ; leads the page on a narrow one ----------

        void Daily(VisualElement into)
        {
            DailyToday(into);
            DailyRest(into);
        }

        void DailyToday(VisualElement into)
        {
            // Null daily data and a non-applicable streak both give the "not counted" note.
            var daily = Session.Daily;
            In(Caption(I18n.T("ui.daily.title")), into);
            if (!(daily != null && daily.StreakApplicable))
            {
                In(Text(I18n.T("ui.daily.notCounted"), "c-2", "wrap", "mt-8"), into);
                return;
            }
            // The narrow layout packs the streak, day label and today's reward into one row; the
            // wide layout stacks a large number, the label and a section.
            if (Narrow)
            {
                var run = In(Row("mt-4"), into);
                In(Text(daily.Streak.ToString(), "t-40", "t-light", "mr-8"), run);
                var dayCol = In(Col("grow"), run);
                In(Text(I18n.T("ui.daily.days", ("count", daily.Streak)), "c-2", "wrap"), dayCol);
                // RewardedToday shows today's payout; otherwise the already-paid note appears
                // instead.
                if (daily.RewardedToday)
                {
                    In(Text(I18n.T("ui.daily.today"), "t-12", "c-muted", "mr-8", "no-shrink"), run);
                    DailyRewards(In(Row("no-shrink"), run), daily.RewardMoney, daily.RewardXp, daily.RewardPremium);
                }
                else In(Text(I18n.T("ui.daily.alreadyPaid"), "t-12", "c-muted", "wrap", "mt-4"), dayCol);
                return;
            }
            In(Text(daily.Streak.ToString(), "t-72", "t-light"), into);
            In(Text(I18n.T("ui.daily.days", ("count", daily.Streak)), "c-2"), into);
            if (daily.RewardedToday)
            {
                In(Section(I18n.T("ui.daily.today")), into);
                DailyRewards(In(Box("row", "wrap-row"), into), daily.RewardMoney, daily.RewardXp, daily.RewardPremium);
            }
            else
            {
                In(Text(I18n.T("ui.daily.alreadyPaid"), "c-muted", "wrap", "mt-12"), into);
            }
        }

        void DailyRest(VisualElement into)
        {
            var daily = Session.Daily;
            var counted = daily != null && daily.StreakApplicable;
            var cat = Session.Catalogue;
            if (cat != null && cat.DailyLogin.Count > 0)
            {
                In(Section(I18n.T("ui.daily.ladder")), into);
                // at marks the last ladder entry, in list order, whose Day is at most the streak;
                // with Days 1, 3, 7 and streak 5 it is index 1. It stays −1 when the streak is not
                // counted.
                var at = -1;
                if (counted)
                    for (var i = 0; i < cat.DailyLogin.Count; i++)
                        if (cat.DailyLogin[i].Day <= daily.Streak) at = i;
                for (var i = 0; i < cat.DailyLogin.Count; i++)
                {
                    var stage = cat.DailyLogin[i];
                    var pair = In(Box("k-kv"), into);
                    var tag = In(Text(I18n.T("ui.daily.fromDay", ("day", stage.Day)), "k-kv__k"), pair);
                    if (i == at) tag.Cls("c-text", "t-medium");
                    DailyRewards(In(Row("no-shrink"), pair), stage.RewardMoney, stage.RewardXp, stage.RewardPremium);
                }
                In(Text(I18n.T("ui.daily.ladderNote"), "t-12", "c-muted", "wrap", "mt-8"), into);
            }
            // The quest section is skipped when there is no daily data or no daily quests.
            if (daily == null || daily.DailyQuestIds.Count == 0) return;
            In(Section(I18n.T("daily.rotatingQuest")), into);
            var player = Session.Player;
            foreach (var qid in daily.DailyQuestIds)
            {
                var q = Session.Quest(qid);
                // Quest ids the session cannot resolve are skipped silently.
                if (q == null) continue;
                var progress = I18n.T("ui.daily.questOpen");
                // Progress is capped at the condition count, so 7 of 5 reads "5 / 5"; a quest not
                // among the active quests keeps the "open" text.
                if (player != null) foreach (var a in player.ActiveQuests) if (a.QuestId == qid) progress = Math.Min(a.Progress, q.ConditionCount) + " / " + q.ConditionCount;
                In(KeyValue(I18n.Def("quests", q.NameKey), progress), into);
            }
            In(Text(I18n.T("ui.daily.questNote"), "t-12", "c-muted", "wrap", "mt-8"), into);
            In(Button(I18n.T("ui.page.quests"), () => App.OpenPage("quests"), Tone.Secondary, Size.S, icon: "chevron-right").Cls("mt-12"), into).style.alignSelf = Align.FlexStart;
        }

        /// <summary>One reward line: money / premium / a quest-XP note.</summary>
        static void DailyRewards(VisualElement row, long money, long xp, long premium)
        {
            if (money > 0) In(Price(money, Currency.Money, true).Cls("mr-8"), row);
            if (premium > 0) In(Price(premium, Currency.Premium, true).Cls("mr-8"), row);
            if (xp > 0) In(Text(I18n.T("quest.rewardXp", ("amount", I18n.Number(xp))), "c-2", "t-medium"), row);
        }
    }
}
