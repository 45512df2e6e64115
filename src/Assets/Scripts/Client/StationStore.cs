/*
 * Keeps the station page's state for one session: a single in-flight shop action, a timed result
 * notice, the latest market snapshot grouped by station, and queries on the player's refinery
 * jobs. The constructor subscribes to the session's shop results, player state pushes and station
 * market messages, and every change ends in Touch, which raises Changed so the page rebuilds. Send
 * sets Busy until OnResult or Tick clears it, so Tick has to be called regularly for notices to
 * fade and unanswered actions to lapse.
 */
using System;
using System.Collections.Generic;
using Priviria.V1;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>The station's model for the base page: one shop action at a time with its result notice,
    /// the sector's market and the refinery jobs.</summary>
    public class StationStore
    {
        const float PendingTimeout = 6f;
        const float NoticeSeconds = 5f;

        readonly GameSession session;
        /// <summary>
        /// Keyed by station id; rebuilt from scratch on each StationMarketState message.
        /// </summary>
        readonly Dictionary<string, List<StationMarketEntry>> market = new Dictionary<string, List<StationMarketEntry>>();
        float sentAt;
        float noticeUntil;
        (int, int, int, int) shownShip;

        public event Action Changed;

        public bool Busy { get; private set; }
        public ShopActionKind PendingKind { get; private set; }
        public long PendingJobId { get; private set; }
        public string PendingRecipeId { get; private set; } = "";
        public string NoticeText { get; private set; } = "";
        public K.NoticeTone NoticeTone { get; private set; }
        public bool NoticeForRefinery { get; private set; }
        public bool HasMarket { get; private set; }
        public IEnumerable<string> MarketStations => market.Keys;
        public int JobLimit => session.Player != null ? session.Player.RefineJobLimit : 0;
        /// <summary>
        /// A JobLimit of 0 (no player or no limit) means the queue never counts as full; with a
        /// limit of 3 and 3 jobs it is full.
        /// </summary>
        public bool QueueFull => JobLimit > 0 && session.Player != null && session.Player.RefineJobs.Count >= JobLimit;

        public StationStore(GameSession session)
        {
            this.session = session;
            session.ShopResultReceived += OnResult;
            session.PlayerStateChanged += Touch;
            session.MessageReceived += message =>
            {
                if (message.PayloadCase != ServerMessage.PayloadOneofCase.StationMarketState) return;
                // Cleared first because each message is a whole snapshot: stations missing from it
                // must disappear.
                market.Clear();
                foreach (StationMarketEntry entry in message.StationMarketState.Entries)
                {
                    if (!market.TryGetValue(entry.StationId, out List<StationMarketEntry> list))
                        market[entry.StationId] = list = new List<StationMarketEntry>();
                    list.Add(entry);
                }
                // Lets the page tell "no snapshot yet" apart from an empty market.
                HasMarket = true;
                Touch();
            };
        }

        public static bool IsRefinery(ShopActionKind kind) =>
            kind == ShopActionKind.Refine || kind == ShopActionKind.StartRefine || kind == ShopActionKind.CollectRefine
            || kind == ShopActionKind.FinishRefine || kind == ShopActionKind.BuyRefineSlot;

        /// <summary>Something shown changed: the page rebuilds.</summary>
        public void Touch()
        {
            Changed?.Invoke();
        }

        public void Send(ShopAction action)
        {
            // A second action while one is pending is dropped silently; callers get no return
            // value to check.
            if (Busy) return;
            Busy = true;
            PendingKind = action.Kind;
            // The job and recipe ids stay readable so callers can tell which job or recipe the
            // pending action concerns.
            PendingJobId = action.RefineJobId;
            PendingRecipeId = action.RecipeId;
            sentAt = Time.unscaledTime;
            session.Shop(action);
            Touch();
        }

        void OnResult(ShopResult result)
        {
            // A result that arrives after Tick lapsed the action, or with nothing sent, changes
            // nothing.
            if (!Busy) return;
            Busy = false;
            bool ok = ShopDesk.IsOk(result);
            // The result's own currency picks the premium wording for insufficient funds.
            NoticeText = ok ? I18n.T("ui.station.done") : PriceRules.ReasonText(result.Reason, result.Currency);
            NoticeTone = ok ? K.NoticeTone.Success : K.NoticeTone.Danger;
            // PendingKind is never reset, so here it still holds the kind of the action just
            // answered.
            NoticeForRefinery = IsRefinery(PendingKind);
            noticeUntil = Time.unscaledTime + NoticeSeconds;
            Touch();
        }

        /// <summary>Housekeeping, a few times a second: the ship's hull and shield follow its snapshot, the notice
        /// fades, an unanswered action lapses.</summary>
        public void Tick()
        {
            EntityState self = session.Self;
            // Tuple equality means a rebuild happens only when one of the four values differs from
            // the last shown.
            var ship = (self.Hull, self.MaxHull, self.Shield, self.MaxShield);
            if (ship != shownShip) { shownShip = ship; Touch(); }
            if (NoticeText.Length > 0 && Time.unscaledTime >= noticeUntil) { NoticeText = ""; Touch(); }
            // An action sent at 10.0 s is cleared at the first Tick after 16.0 s, without a
            // notice.
            if (Busy && Time.unscaledTime - sentAt > PendingTimeout) { Busy = false; Touch(); }
        }

        public void RequestMarket()
        {
            session.Send(new ClientMessage { RequestStationMarket = new RequestStationMarket() });
        }

        /// <summary>A fresh list of the station's market entries (the caller may sort it).</summary>
        public List<StationMarketEntry> EntriesOf(string stationId) =>
            stationId != null && market.TryGetValue(stationId, out List<StationMarketEntry> list)
                ? new List<StationMarketEntry>(list) : new List<StationMarketEntry>();

        /// <summary>
        /// Searches a copy of the list; null when the station or the resource is unknown.
        /// </summary>
        public StationMarketEntry Entry(string stationId, string resourceId)
        {
            foreach (StationMarketEntry entry in EntriesOf(stationId))
                if (entry.ResourceId == resourceId) return entry;
            return null;
        }

        static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Compared against the device's UTC clock in milliseconds.
        /// </summary>
        public bool IsReady(RefineJobInfo job) => job.ReadyAtUnixMs <= NowMs;

        /// <summary>
        /// Clamped at zero; a job ready 2500 ms from now gives 2.5.
        /// </summary>
        public double RemainingSeconds(RefineJobInfo job) => Math.Max(0.0, (job.ReadyAtUnixMs - NowMs) / 1000.0);

        public int ReadyJobCount()
        {
            int count = 0;
            if (session.Player != null)
                foreach (RefineJobInfo job in session.Player.RefineJobs)
                    if (IsReady(job)) count++;
            return count;
        }

        public RecipeInfo Recipe(string recipeId) =>
            session.Catalogue == null ? null : GameSession.Find(session.Catalogue.Recipes, r => r.Id == recipeId);

        public string RecipeName(string recipeId)
        {
            RecipeInfo recipe = Recipe(recipeId);
            // Falls back to the raw id when the catalogue lacks the recipe, and to "" for a null
            // id.
            return recipe != null ? I18n.Def("recipes", recipe.NameKey) : recipeId ?? "";
        }

        /// <summary>The name of what a recipe makes (a resource, ammunition or a module).</summary>
        public string OutputName(RecipeInfo recipe) => recipe == null ? "" : session.NameOf(recipe.OutputId);
    }
}
