/*
 * Shows one leaderboard at a time. It requests the board by kind and period over the session,
 * keeps the latest reply that matches the current selection, and rebuilds the whole page from that
 * state on every Refresh. Show, the tabs and narrow swipes all go through Request, which drops a
 * result for another board and then sends. A once-a-second Tick runs only while the page is
 * visible: it flags a timeout six seconds after a send and resends once the 60-second interval has
 * passed. Refresh draws the tabs, then either the wide layout (podium cards, a capped list and an
 * own-placement side panel) or RefreshNarrow's single list with the own row on top.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The leaderboards page: the eight board kinds are prestige,
    /// experience, enemies destroyed, player kills, resources collected,
    /// clan total and the two season boards. It shows the server's top
    /// slice as a ranked list and a fixed own-placement side panel.
    /// Season boards ignore the period and drop the all-time / monthly tab.
    ///
    /// Replies can also arrive unsolicited, so every
    /// <c>LeaderboardResult</c> is dispatched by its kind/period alone.
    /// <see cref="Matches"/> gates what updates the page - a reply for
    /// another board would otherwise replace the one being read.
    /// </summary>
    public class LeaderboardPage : DeckPage
    {
        /// <summary>
        /// Seconds after the last Send before Tick flags the request as timed out. It is measured
        /// on unscaled time, so time scaling does not stretch it.
        /// </summary>
        const float AnswerTimeout = 6f;
        /// <summary>
        /// Number of non-podium rows shown at first, and the number each "show more" click adds.
        /// </summary>
        const int PageSize = 50;

        /// <summary>
        /// The order matters: narrow swipes step through this array by index, and the kind tabs are
        /// listed in this order.
        /// </summary>
        static readonly LeaderboardKind[] Kinds =
        {
            LeaderboardKind.Prestige,
            LeaderboardKind.Experience,
            LeaderboardKind.EnemiesDestroyed, LeaderboardKind.PlayerKills,
            LeaderboardKind.ResourcesCollected,
            LeaderboardKind.ClanTotal,
            LeaderboardKind.SeasonPlayer, LeaderboardKind.SeasonClan
        };

        /// <summary>
        /// One-shot preselection for the next <see cref="Show"/>.
        /// </summary>
        public static LeaderboardKind? Preselect;
        /// <summary>
        /// Compared against the deck's current page id in Visible.
        /// </summary>
        public override string Id => "leaderboard";
        public override string Icon => "arrow-up";
        public override string Hotkey => "L";

        LeaderboardKind kind = LeaderboardKind.Prestige;
        /// <summary>
        /// Changing the kind leaves this stored period untouched. After a season board, the
        /// previous all-time or monthly choice returns.
        /// </summary>
        LeaderboardPeriod period = LeaderboardPeriod.AllTime;
        /// <summary>
        /// Request resets this to PageSize when the board changes, and each "show more" click
        /// raises it by PageSize.
        /// </summary>
        int rowLimit = PageSize;

        LeaderboardResult result;    // latest reply for the current kind/period
        float requestedAt = -100f;   // out of cooldown at first show
        /// <summary>
        /// Starts at zero, so a visible Tick would send at once. Send pushes it 60 seconds past
        /// each request.
        /// </summary>
        float nextRequestAt;

        /// <summary>
        /// A request is in flight - the panel names this state instead of
        /// showing empty space.
        /// </summary>
        bool waiting;
        /// <summary>The reply deadline passed without an answer - "not
        /// available", not a hang. A late reply clears the flag and
        /// repaints, so the deadline never forecloses the answer.</summary>
        bool timedOut;

        /// <summary>
        /// Wires up swipes, the message handler, logout clearing and the one-second tick. Nothing
        /// is requested until Show or the first visible Tick.
        /// </summary>
        public LeaderboardPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            PageTouch.Mark(Root);
            if (Narrow)
            {
                // dir is added to the current index and clamped to the array ends. For example, at
                // SeasonClan (index 7) a dir of +1 clamps back to 7, next equals kind, and nothing
                // is sent.
                Swipe(Root, dir =>
                {
                    if (!Visible) return;
                    LeaderboardKind next = Kinds[Mathf.Clamp(
                        System.Array.IndexOf(Kinds, kind) + dir, 0, Kinds.Length - 1)];
                    if (next == kind) return;
                    kind = next;
                    Request();
                });
            }
            // Stays subscribed for the page's lifetime; OnMessage does all the filtering.
            session.MessageReceived += OnMessage;
            // Logging out drops the cached reply, so the next Show starts in the loading state
            // instead of showing the board received before logout.
            session.PhaseChanged += () => { if (session.Phase == SessionPhase.LoggedOut) result = null; };
            // One predicate decides - fresh when shown, and on the fixed
            // interval only while shown.
            Root.schedule.Execute(Tick).Every(1000);
        }

        /// <summary>
        /// True only when the deck exists, is open and is showing this page. It gates Tick, swipes
        /// and repaints after a reply.
        /// </summary>
        bool Visible => App.Deck != null && App.Deck.IsOpen && App.Deck.CurrentId == Id;

        /// <summary>Season boards ignore the stored period;
        /// matching ignores it too.</summary>
        static bool IsSeason(LeaderboardKind k) =>
            k == LeaderboardKind.SeasonPlayer || k == LeaderboardKind.SeasonClan;

        /// <summary>
        /// Clan boards get the "no clan" hint and clan-page button when the player is unranked and
        /// not in a clan.
        /// </summary>
        static bool IsClan(LeaderboardKind k) =>
            k == LeaderboardKind.ClanTotal || k == LeaderboardKind.SeasonClan;

        /// <summary>
        /// Season kinds use Unspecified in both the request and the match. A stored Monthly period
        /// therefore never makes a season reply look foreign.
        /// </summary>
        LeaderboardPeriod EffectivePeriod => IsSeason(kind) ? LeaderboardPeriod.Unspecified : period;

        /// <summary>
        /// False for null, so Request with no result also resets the row limit.
        /// </summary>
        bool Matches(LeaderboardResult r) =>
            r != null && r.Kind == kind && r.Period == EffectivePeriod;

        /// <summary>
        /// Unknown kinds get an empty label.
        /// </summary>
        static string KindLabel(LeaderboardKind k) => k switch
        {
            LeaderboardKind.Prestige => I18n.T("leaderboard.kind_prestige"),
            LeaderboardKind.Experience => I18n.T("leaderboard.kind_experience"),
            LeaderboardKind.EnemiesDestroyed => I18n.T("leaderboard.kind_enemies_destroyed"),
            LeaderboardKind.PlayerKills => I18n.T("leaderboard.kind_player_kills"),
            LeaderboardKind.ResourcesCollected => I18n.T("leaderboard.kind_resources_collected"),
            LeaderboardKind.ClanTotal => I18n.T("leaderboard.kind_clan_total"),
            LeaderboardKind.SeasonPlayer => I18n.T("leaderboard.kind_season_player"),
            LeaderboardKind.SeasonClan => I18n.T("leaderboard.kind_season_clan"),
            _ => "",
        };

        /// <summary>
        /// Each Show sends a fresh request, whatever the 60-second interval says. Preselect is
        /// consumed once and then cleared.
        /// </summary>
        public override void Show()
        {
            if (Preselect.HasValue)
            {
                kind = Preselect.Value;
                Preselect = null;
            }
            Request();
        }

        void Request()
        {
            // A result that still matches is kept, so reopening the same board paints the old data
            // while the new reply is pending. A different board clears it and starts again from
            // the first page.
            if (!Matches(result))
            {
                result = null;
                rowLimit = PageSize;
            }
            // Send runs first so timedOut is already cleared when Refresh draws. This gives the
            // loading state, not the unavailable one.
            Send();
            Refresh();
        }

        void Send()
        {
            requestedAt = Time.unscaledTime;
            // Periodic reload interval. Tick calls Send when it is reached, and only while
            // visible.
            nextRequestAt = requestedAt + 60f;
            waiting = true;
            timedOut = false;
            Session.Send(new ClientMessage
            {
                RequestLeaderboard = new RequestLeaderboard
                {
                    Kind = kind,
                    Period = EffectivePeriod
                }
            });
        }

        void OnMessage(ServerMessage msg)
        {
            // Every other server payload is ignored here.
            if (msg.PayloadCase != ServerMessage.PayloadOneofCase.LeaderboardResult) return;
            // Replies may arrive unsolicited, so every reply is dispatched
            // by kind and period alone. Another board's reply is declined,
            // since it would overwrite the shown one.
            if (!Matches(msg.LeaderboardResult)) return;
            // The flags are cleared before the equality check, so even an identical reply ends the
            // waiting state.
            waiting = timedOut = false;
            if (msg.LeaderboardResult.Equals(result)) return;   // unchanged: no repaint
            result = msg.LeaderboardResult;
            // A hidden page only stores the reply; it is painted by the Refresh that follows the
            // next Show.
            if (Visible) Refresh();
        }

        void Tick()
        {
            if (!Visible) return;   // hidden pages neither refresh nor request
            float now = Time.unscaledTime;
            // Example: a Send at t=10 sets waiting; the Tick at t=16 sees 6 >= 6 and sets timedOut
            // once. A reply at any later time clears both flags.
            if (waiting && !timedOut && now - requestedAt >= AnswerTimeout)
            {
                timedOut = true;                 // no answer yet: say so instead of a blank panel
                // Repaints only when there is nothing to show. Existing data stays on screen
                // instead of switching to "unavailable".
                if (result == null) Refresh();
            }
            if (now >= nextRequestAt) Send();
        }

        public override void Refresh()
        {
            // Everything is rebuilt from scratch each call. Any state that must survive a repaint
            // lives in fields, not in the elements.
            Root.Clear();
            Header(I18n.T("ui.page.leaderboard"), Root);
            
            var tabs = Ui.In(K.Box("row", Narrow ? "mb-8" : "mb-18"), Root);
            tabs.style.flexShrink = 0f;
            // Tab ids are the enum's integer value as a string, parsed back to the enum in the
            // callback.
            var kinds = new KTabs(id => { kind = (LeaderboardKind)int.Parse(id); Request(); });
            foreach (var k in Kinds) kinds.Add(((int)k).ToString(), KindLabel(k));
            kinds.Select(((int)kind).ToString(), false);
            TabStrip(kinds, tabs);
            Ui.In(K.Spacer(), tabs);   // flex:1 spacer pushes the period tabs right
            // Season boards get no period tabs.
            if (!IsSeason(kind))
            {
                var periods = Ui.In(Ui.Cls(new KTabs(id =>
                { period = (LeaderboardPeriod)int.Parse(id); Request(); }),
                    "ml-12", "no-shrink"), tabs);
                periods.Add(((int)LeaderboardPeriod.AllTime).ToString(), I18n.T("leaderboard.period_all_time"));
                periods.Add(((int)LeaderboardPeriod.Monthly).ToString(), I18n.T("leaderboard.period_monthly"));
                periods.Select(((int)period).ToString(), false);
            }

            // The narrow layout shares the header and tabs built above and draws its own body.
            if (Narrow) { RefreshNarrow(); return; }

            // Board (scrolls for the bounded top slice) + fixed own panel.
            var body = Ui.In(K.Box("d-cols"), Root);
            var list = Ui.In(K.Scroll("d-col"), body).contentContainer;
            var side = Ui.In(K.Box("d-side", "glass"), body);
            
            // With no result, the page shows loading until the deadline passes. After that it
            // shows "unavailable" and a retry button that calls Request.
            if (result == null)
            {
                Ui.In(K.Caption(I18n.T("leaderboard.ownPlacement")), side);
                if (!timedOut)
                {
                    Ui.In(K.Empty(I18n.T("sectorOverview.loading")), list);
                    Ui.In(K.Text(I18n.T("sectorOverview.loading"), "c-muted", "mt-8"), side);
                    return;
                }
                Ui.In(K.Empty(I18n.T("ui.board.unavailable")), list);
                Ui.In(K.Button(I18n.T("closeReason.retry"), Request, K.Tone.Secondary, K.Size.S, "rotate-cw"), list)
                  .style.alignSelf = Align.FlexStart;
                Ui.In(K.Text(I18n.T("leaderboard.notRanked"), "c-muted", "wrap", "mt-8"), side);
                return;
            }

            // own stays null unless the reply marks its own entry as present.
            var own = result.OwnEntryPresent ? result.OwnEntry : null;
            bool inTop = false;
            // Records whether the player's own entry appears anywhere in Top. The side panel uses
            // this to add the "outside" note.
            foreach (var e in result.Top) inTop |= IsOwn(e, own);
            
            VisualElement topRow = null;
            foreach (var entry in result.Top)
            {
                // Ranks 1 to 3 become podium cards in one row, created lazily so a board without
                // them gets no empty row.
                if (entry.RankPosition < 1 || entry.RankPosition > 3) continue;
                if (topRow == null) topRow = Ui.In(K.Box("row-top", "mb-12"), list);
                var tc = Ui.In(K.Card("d-col"), topRow);
                if (topRow.childCount > 1) tc.AddToClassList("ml-12");
                if (IsOwn(entry, own)) tc.AddToClassList("d-row--on");
                // Rank 1 is drawn larger than ranks 2 and 3.
                Ui.In(K.Text($"{entry.RankPosition}", entry.RankPosition == 1 ? "t-72" : "t-56", "t-light"), tc);
                Ui.In(K.Text(entry.Name, "t-18", "t-medium", "nowrap", "mt-4"), tc);
                Ui.In(K.Text(I18n.Number(entry.Value), "t-16", "c-2", "mt-4"), tc);
                string extra = Extra(entry);
                if (extra.Length > 0) Ui.In(K.Text(extra, "t-12", "c-muted", "wrap", "mt-4"), tc);
            }
            
            // The rest, capped at rowLimit: "show more" adds a page -
            // a button, not infinite scroll.
            int shown = 0, hidden = 0;
            foreach (var entry in result.Top)
            {
                // Podium ranks are skipped here and do not count against rowLimit. Example: ranks
                // 1 to 120 with rowLimit 50 show ranks 4 to 53, and the button reports 67 more.
                // One click sets the limit to 100, which leaves 17 hidden.
                if (entry.RankPosition >= 1 && entry.RankPosition <= 3) continue;
                if (shown >= rowLimit) { hidden++; continue; }
                shown++;
                var row = Ui.In(K.Box("d-row"), list);
                if (IsOwn(entry, own)) row.AddToClassList("d-row--on");
                Ui.In(K.Text($"{entry.RankPosition}", "t-20", "t-light", "c-2"),
                      row).style.width = 64f;
                Ui.In(K.Text(entry.Name, "t-14", "t-medium", "grow", "nowrap"), row);

                string extra = Extra(entry);
                if (extra.Length > 0) Ui.In(K.Text(extra, "t-12", "c-muted", "mr-8", "no-shrink"), row);
                Ui.In(K.Text(I18n.Number(entry.Value), "t-14", "t-medium"), row);
            }
            // "Show more" only raises the limit and repaints from the stored result; no request is
            // sent.
            if (hidden > 0)
                Ui.In(Ui.Cls<Button>(K.Button(
                    I18n.T("ui.board.more", ("count", hidden)),
                    () => { rowLimit += PageSize; Refresh(); }, K.Tone.Secondary, K.Size.S, "chevron-down"),
                    "mt-4"), list).style.alignSelf = Align.Center;
            // An empty Top gets an empty-board message, with a season-specific wording.
            if (result.Top.Count == 0)
                Ui.In(K.Empty(I18n.T(IsSeason(kind) ? "ui.board.emptySeason" : "ui.board.empty")), list);

            // --- Own panel: the truth about the local player, never inferred from a list ---
            Ui.In(K.Caption(I18n.T("leaderboard.ownPlacement")), side);
            // The unranked hint checks in order: the no-clan case on clan boards, then season
            // boards, then the general hint.
            if (own == null)
            {
                Ui.In(K.Text(I18n.T("leaderboard.notRanked"), "t-24", "t-light", "wrap", "mt-8"), side);
                // A missing Clan object counts as not being in a clan.
                bool noClan = IsClan(kind) && (Session.Clan == null || !Session.Clan.InClan);
                Ui.In(K.Text(I18n.T(noClan ? "ui.board.noClan"
                    : IsSeason(kind) ? "ui.board.notRankedSeason" : "ui.board.notRankedHint"),
                    "c-muted", "wrap", "mt-12"), side);
                if (noClan)
                    Ui.In(Ui.Cls<Button>(K.Button(I18n.T("ui.page.clan"),
                        () => App.OpenPage("clan"), K.Tone.Secondary, K.Size.S, "users"),
                        "mt-12"), side).style.alignSelf = Align.FlexStart;
                return;
            }
            Ui.In(K.Text($"{own.RankPosition}", "t-72", "t-light"), side);
            Ui.In(K.Text(own.Name, "t-18", "t-medium", "wrap", "mb-12"), side);
            Ui.In(K.KeyValue(KindLabel(kind), I18n.Number(own.Value)), side);
            // The period row appears only for boards that use a period.
            if (!IsSeason(kind))
                Ui.In(K.KeyValue(I18n.T("ui.board.period"), I18n.T(
                    period == LeaderboardPeriod.Monthly ? "leaderboard.period_monthly" : "leaderboard.period_all_time")), side);
            if (kind == LeaderboardKind.SeasonPlayer)
            {
                Ui.In(K.KeyValue(I18n.T("season.ownAnomalies"), I18n.Number(own.AnomalyCompletions)), side);
                // Territory points are shown only when positive, both here and in Extra.
                if (own.TerritoryPoints > 0)
                    Ui.In(K.KeyValue(I18n.T("ui.season.territoryPoints"),
                        I18n.Number(own.TerritoryPoints)), side);
            }
            if (kind == LeaderboardKind.SeasonClan && own.TerritoriesHeld > 0)
                Ui.In(K.KeyValue(I18n.T("ui.season.territoriesHeld"),
                    I18n.Number(own.TerritoriesHeld)), side);
            // Shown when the player's own rank lies outside the returned Top slice.
            if (!inTop)
                Ui.In(K.Text(I18n.T("ui.board.outside"), "c-muted", "wrap", "mt-12"), side);
        }

        /// <summary>Narrow layout: no side panel; the own
        /// rank rides an accent info row above the board.</summary>
        void RefreshNarrow()
        {
            // Narrow mode puts everything in one scroll list, with no side panel.
            var list = Ui.In(K.Scroll("grow"), Root).contentContainer;
            if (result == null)
            {
                if (!timedOut)
                {
                    Ui.In(K.Empty(I18n.T("sectorOverview.loading")), list);
                    return;
                }
                Ui.In(K.Empty(I18n.T("ui.board.unavailable")), list);
                Ui.In(K.Button(I18n.T("closeReason.retry"), Request, K.Tone.Secondary, K.Size.M, "rotate-cw"), list)
                  .style.alignSelf = Align.FlexStart;
                return;
            }
            var own = result.OwnEntryPresent ? result.OwnEntry : null;
            bool inTop = false;
            foreach (var e in result.Top) inTop |= IsOwn(e, own);

            // The own row always comes first and always carries the highlight class, whether
            // ranked or not.
            var ownRow = Ui.In(K.Box("d-row", "d-row--on", "mb-12"), list);
            if (own == null)
            {
                var sum = Ui.In(K.Col("grow"), ownRow);
                Ui.In(K.Text(I18n.T("leaderboard.ownPlacement") + "  ·  "
                    + I18n.T("leaderboard.notRanked"), "t-14", "t-medium", "wrap"), sum);
                bool noClan = IsClan(kind)
                    && (Session.Clan == null || !Session.Clan.InClan);
                Ui.In(K.Text(I18n.T(noClan ? "ui.board.noClan"
                    : IsSeason(kind) ? "ui.board.notRankedSeason" : "ui.board.notRankedHint"),
                    "t-12", "c-muted", "wrap", "mt-4"), sum);
                if (noClan)
                    Ui.In(Ui.Cls<Button>(K.Button(I18n.T("ui.page.clan"),
                        () => App.OpenPage("clan"), K.Tone.Secondary, K.Size.M, "users"),
                        "ml-8", "no-shrink"), ownRow);
            }
            else
            {
                Ui.In(K.Text($"{own.RankPosition}", "t-30", "t-light"),
                    ownRow).style.minWidth = 72f;
                var sum = Ui.In(K.Col("grow"), ownRow);
                Ui.In(K.Text(I18n.T("leaderboard.ownPlacement") + "  ·  " + own.Name,
                    "t-14", "t-medium", "nowrap"), sum);
                // The secondary stats are joined with middle dots into one muted line, added only
                // when at least one stat exists.
                var stats = new List<string>();
                if (kind == LeaderboardKind.SeasonPlayer)
                {
                    stats.Add(I18n.T("season.ownAnomalies") + " "
                        + I18n.Number(own.AnomalyCompletions));
                    if (own.TerritoryPoints > 0)
                        stats.Add(I18n.T("ui.season.territoryPoints") + " "
                            + I18n.Number(own.TerritoryPoints));
                }
                if (kind == LeaderboardKind.SeasonClan && own.TerritoriesHeld > 0)
                    stats.Add(I18n.T("ui.season.territoriesHeld") + " "
                        + I18n.Number(own.TerritoriesHeld));
                if (!inTop) stats.Add(I18n.T("ui.board.outside"));
                if (stats.Count > 0)
                    Ui.In(K.Text(string.Join("  ·  ", stats), "t-12", "c-muted", "wrap", "mt-4"), sum);
                Ui.In(K.Text(I18n.Number(own.Value), "t-16", "t-medium", "ml-8", "no-shrink"), ownRow);
            }
            int shown = 0, hidden = 0;
            foreach (var entry in result.Top)
            {
                // Narrow mode draws podium ranks inline in the same list with larger text. Like
                // the wide layout, they do not count against rowLimit.
                bool isTop = entry.RankPosition >= 1 && entry.RankPosition <= 3;
                if (!isTop && shown >= rowLimit) { hidden++; continue; }
                if (!isTop) shown++;
                var row = Ui.In(K.Box("d-row"), list);
                if (IsOwn(entry, own)) row.AddToClassList("d-row--on");
                Ui.In(K.Text($"{entry.RankPosition}", isTop ? "t-30" : "t-20", "t-light", isTop ? "c-text" : "c-2"),
                    row).style.width = 72f;
                var sum = Ui.In(K.Col("grow"), row);
                Ui.In(K.Text(entry.Name, isTop ? "t-16" : "t-14",
                    "t-medium", "nowrap"), sum);
                string extra = Extra(entry);
                if (extra.Length > 0) Ui.In(K.Text(extra, "t-12", "c-muted", "nowrap"), sum);
                Ui.In(K.Text(I18n.Number(entry.Value), "t-14", "t-medium", "ml-8", "no-shrink"), row);
            }
            if (hidden > 0)
                Ui.In(Ui.Cls<Button>(K.Button(
                    I18n.T("ui.board.more", ("count", hidden)),
                    () => { rowLimit += PageSize; Refresh(); }, K.Tone.Secondary, K.Size.M, "chevron-down"),
                    "mt-4"), list).style.alignSelf = Align.Center;
            if (result.Top.Count == 0)
                Ui.In(K.Empty(I18n.T(IsSeason(kind) ? "ui.board.emptySeason" : "ui.board.empty")),
                    list);
        }

        /// <summary>
        /// Matches on rank and name together, so two rows with the same name but different ranks
        /// are not both highlighted. A null own entry never matches.
        /// </summary>
        static bool IsOwn(LeaderboardEntry entry, LeaderboardEntry own) =>
            own != null && entry.RankPosition == own.RankPosition && entry.Name == own.Name;

        /// <summary>Per-kind row extra: season player rows carry anomaly
        /// completions and territory points, season clan rows the
        /// territories held.</summary>
        string Extra(LeaderboardEntry entry)
        {
            // The extra text depends on the board being shown, not on the entry. Season player
            // rows get anomaly completions plus any positive territory points.
            if (kind == LeaderboardKind.SeasonPlayer)
            {
                string extra = I18n.T("leaderboard.anomalyCompletions",
                    ("count", entry.AnomalyCompletions));
                if (entry.TerritoryPoints > 0)
                    extra += "  ·  " + I18n.T("ui.board.territoryPoints",
                        ("points", I18n.Number(entry.TerritoryPoints)));
                return extra;
            }
            // Other kinds get an empty string, and callers skip the element when it is empty.
            if (kind == LeaderboardKind.SeasonClan && entry.TerritoriesHeld > 0)
                return I18n.T("ui.board.territoriesHeld",
                    ("count", entry.TerritoriesHeld));
            return "";
        }
    }
}
