/*
 * Builds the Station's refinery page into a UIElements tree from the session's player and
 * catalogue and the station store. The page has a heading row with badges and the open-job
 * allowance, one card per refine job, a queue-slot offer, and a grid of recipe cards. Each button
 * only sends a ShopAction through the store and changes nothing locally. Build records every job
 * card in a list, and Tick then updates those cards in place (countdown text and bar width) until
 * a job turns ready. At that point Tick returns true so the caller rebuilds, which means Build
 * must run before Tick does anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>
    /// The Station's Refinery page: the refine queue, the paid timer-cut, collection,
    /// queue-slot purchase, and the refining recipes.
    /// </summary>
    public class RefineryPanel
    {
        private readonly GameSession session;
        private readonly StationStore store;

        /// <summary>
        /// The job cards from the most recent Build, walked by Tick. They hold references to labels
        /// and bars of that build's tree only.
        /// </summary>
        private readonly List<LiveJob> live = new List<LiveJob>();
        /// <summary>
        /// Shared by every PriceUi.ServiceBuy call on this page and kept across rebuilds, not
        /// recreated in Build. The calls are told apart by the keys "finish:&lt;job id&gt;" and
        /// "slot".
        /// </summary>
        private readonly PriceUi.Choices choices = new PriceUi.Choices();
        private readonly PriceUi.Arming arming = new PriceUi.Arming();

        public RefineryPanel(GameSession session, StationStore store)
        {
            this.session = session;
            this.store = store;
        }

        public void Build(VisualElement into)
        {
            // Cleared before the early return below, so after a build with no player or catalogue
            // Tick has nothing to update and cannot touch labels from a discarded tree.
            live.Clear();

            var player = session.Player;
            var catalogue = session.Catalogue;
            // With no player or catalogue, nothing at all is added to the container.
            if (player == null || catalogue == null) return;

            // A notice is shown only when the store flags it for this page and its text is
            // non-empty.
            if (store.NoticeText.Length > 0 && store.NoticeForRefinery)
                into.Add(K.Notice(store.NoticeTone, store.NoticeText).Cls("mb-12"));

            var head = Ui.In(K.Box("row", "mb-8"), into);
            head.Add(K.Text(I18n.T("stationServices.refineJobsHeading"), "t-18", "t-medium"));

            int ready = store.ReadyJobCount();
            if (ready > 0)
                head.Add(K.Badge(I18n.T("stationServices.jobsReadyTabValue", ("count", ready)), K.BadgeTone.Success).Cls("ml-12"));

            if (store.QueueFull)
                head.Add(K.Badge(I18n.T("ui.station.queueFull"), K.BadgeTone.Warning).Cls("ml-8"));

            // The allowance. It only matters once it is spent, so it reads as a small
            // muted fact by the heading rather than a warning from the start. K.Spacer
            // pushes it to the row's far edge.
            int limit = store.JobLimit;
            // A limit of zero or below hides the open/limit text entirely.
            if (limit > 0)
            {
                head.Add(K.Spacer());
                head.Add(K.Text(I18n.T("ui.prices.refine.open",
                        ("open", player.RefineJobs.Count),
                        ("limit", limit)),
                    "c-muted", "t-12", "nowrap"));
            }

            // An empty queue shows a single message in place of the job list and its hint.
            if (player.RefineJobs.Count == 0)
            {
                into.Add(K.Text(I18n.T("ui.station.queueEmpty"), "c-2", "wrap", "mb-8"));
            }
            else
            {
                var list = Ui.In(K.Box("st-queue"), into);
                foreach (var job in player.RefineJobs)
                    list.Add(JobCard(job, player));

                into.Add(K.Text(I18n.T("ui.station.queueHint"), "c-muted", "t-12", "wrap", "mt-4"));
            }

            // Placed between the queue and the recipes. It adds nothing when PriceRules offers no
            // slot.
            SlotOffer(into, player);

            into.Add(K.Text(I18n.T("ui.station.recipes"), "t-18", "t-medium", "mt-24", "mb-12"));

            // Returns early, so no recipe grid is created when the catalogue has no recipes.
            if (catalogue.Recipes.Count == 0)
            {
                into.Add(K.Empty(I18n.T("ui.station.recipesEmpty")));
                return;
            }

            var grid = Ui.In(K.Box("st-recipes"), into);
            foreach (var recipe in catalogue.Recipes)
                grid.Add(RecipeCard(recipe, player));
        }

        /// <summary>One timed job's card: the input-to-output story, the countdown bar and
        /// the collect-or-expedite row.</summary>
        private VisualElement JobCard(RefineJobInfo job, PlayerState player)
        {
            // The recipe can be null for an unknown id. The card then shows a fallback output line
            // and uses a duration of 0.
            var recipe = store.Recipe(job.RecipeId);
            bool ready = store.IsReady(job);

            var card = K.Box("st-job", "glass");
            card.EnableInClassList("st-job--ready", ready);

            var row = Ui.In(K.Box("row"), card);

            var orb = Ui.In(K.Box("st-orb"), row);
            orb.Add(K.Icon(ready ? "check" : "flame", 18f, ready ? Theme.Success : Theme.TextPrimary));

            var body = Ui.In(K.Col("grow", "ml-12"), row);
            body.Add(K.Text(store.RecipeName(job.RecipeId), "t-16", "t-medium"));
            body.Add(K.Text(recipe != null ? Yield(recipe) : I18n.T("ui.station.outputUnknown"), "c-2", "t-13"));

            var time = Ui.In(K.Text(ready
                ? I18n.T("ui.station.ready")
                : Ui.Time(store.RemainingSeconds(job)), "st-job__time", "t-light"), row);
            time.EnableInClassList("c-success", ready);

            // The countdown bar is driven by Tick() rather than rebuilt, since that would
            // flicker every second.
            double duration = recipe != null ? recipe.DurationSeconds : 0;

            var track = Ui.In(K.Box("st-bar", "mt-12"), card);
            var fill = Ui.In(K.Box("st-bar__fill"), track);
            fill.EnableInClassList("st-bar__fill--ready", ready);
            // Fraction done is 1 minus remaining over duration. For example, a 600 s recipe with
            // 150 s left gives 1 - 0.25 = 0.75, a 75% bar. A ready job, or a duration of 0 or
            // less, gets a full bar, which also avoids dividing by zero.
            SetProgress(fill, ready || duration <= 0 ? 1 : 1 - store.RemainingSeconds(job) / duration);

            // An empty reason is what enables Collect. Checks run in order: still running, then
            // not at the station, then cargo room. Cargo room is checked only for resource output
            // with a positive capacity. For example, capacity 100 with 95 used leaves 5 free,
            // which is less than an output of 10, so there is no room.
            string reason = "";
            if (!ready)
                reason = I18n.T("ui.station.reason.running");
            else if (!player.AtStation)
                reason = I18n.T("ui.station.reason.notAtStation");
            else if (recipe != null && recipe.OutputKind == "resource"
                     && player.CargoCapacity > 0 && player.CargoCapacity - GameSession.CargoUnits(player) < recipe.OutputCount)
                reason = I18n.T("ui.station.reason.collectNoRoom");

            var actions = Ui.In(K.Box("row", "mt-12"), card);
            actions.Add(K.Text(reason, ready && reason.Length > 0 ? "c-warning" : "c-muted", "t-12", "wrap", "grow", "mr-8"));

            // The "working" label shows only on the job whose own collect request is in flight.
            // Any busy store still disables the button.
            bool pending = store.Busy && store.PendingKind == ShopActionKind.CollectRefine && store.PendingJobId == job.Id;
            // The button and buy closures capture this id rather than the job object.
            long jobId = job.Id;
            Ui.In(K.Button(I18n.T(pending ? "ui.station.working" : "stationServices.collect"), () =>
                {
                    store.Send(new ShopAction { Kind = ShopActionKind.CollectRefine, RefineJobId = jobId });
                }, ready ? K.Tone.Primary : K.Tone.Secondary, K.Size.M,
                "package"), actions).SetEnabled(reason.Length == 0 && !store.Busy);

            // A job still running gets the paid timer-cut, shown inline on the job.
            var finish = ready ? null : PriceRules.RefineryFinish(player, job.Id);
            // Ready jobs get no finish offer, and an offer that is not usable is hidden.
            if (finish != null && finish.Usable)
            {
                card.Add(K.Divider().Cls("mt-12"));
                card.Add(PriceUi.ServiceBuy(finish, player, choices, arming,
                        "finish:" + jobId, I18n.T("ui.prices.refine.finishNow"),
                        !store.Busy, store.Touch,
                        price =>
                        {
                            var action = new ShopAction { Kind = ShopActionKind.FinishRefine, RefineJobId = jobId };
                            // A free finish is sent with no price chosen on the action.
                            if (!finish.Free) PriceRules.Choose(action, price);
                            store.Send(action);
                        }, K.Size.S, "zap").Cls("mt-8"));
            }

            // Ready is a snapshot taken at build time. Tick skips jobs that were already ready and
            // leaves them for the next Build.
            live.Add(new LiveJob { Job = job, Duration = duration, Time = time, Fill = fill, Ready = ready });
            return card;
        }

        /// <summary>
        /// One step toward the queue cap, sold once the free allowance is spent. Its
        /// place among the queue -- after the jobs, before the recipes -- reads as "buy
        /// more room for this queue", which is exactly what the buy does.
        /// </summary>
        private void SlotOffer(VisualElement into, PlayerState player)
        {
            // Nothing is added when PriceRules returns no slot offer.
            var offer = PriceRules.RefinerySlot(player);
            if (offer == null) return;

            var card = Ui.In(K.Box("pr-offer", "pr-offer--wide", "mt-12"), into);
            card.Add(K.Text(I18n.T("premiumService.refine_slot"), "t-14", "t-medium", "wrap"));
            card.Add(K.Text(I18n.T("ui.prices.refine.slotHint"), "c-2", "t-12", "wrap", "mb-8"));
            card.Add(PriceUi.ServiceBuy(offer, player, choices, arming,
                "slot", I18n.T("ui.prices.markers.buy"), !store.Busy, store.Touch,
                price =>
                {
                    // As with the timer-cut, a free slot is sent without a chosen price.
                    var action = new ShopAction { Kind = ShopActionKind.BuyRefineSlot };
                    if (!offer.Free) PriceRules.Choose(action, price);
                    store.Send(action);
                }, K.Size.S, "plus"));
        }

        /// <summary>
        /// Advances every running job's countdown between refreshes. Returns true once
        /// one finishes, so the panel rebuilds to its collectable look.
        /// </summary>
        public bool Tick()
        {
            // This becomes true as soon as any running job is found ready. The loop still updates
            // the remaining jobs.
            bool changed = false;

            foreach (var job in live)
            {
                // Cards built as ready need no countdown.
                if (job.Ready) continue;

                // A job that just finished keeps its old text and bar. The rebuild triggered by
                // the true result replaces the whole card.
                if (store.IsReady(job.Job))
                {
                    changed = true;
                    continue;
                }

                double remaining = store.RemainingSeconds(job.Job);
                job.Time.text = Ui.Time(remaining);

                // With a duration of 0 the bar stays as Build left it, full.
                if (job.Duration > 0)
                    SetProgress(job.Fill, 1 - remaining / job.Duration);
            }

            return changed;
        }

        private static void SetProgress(VisualElement fill, double fraction)
        {
            // Fraction is clamped to 0..1, so negative remaining time or remaining time beyond the
            // duration gives 100% or 0% rather than an overflowing width.
            fill.style.width = Length.Percent(Mathf.Clamp01((float)fraction) * 100f);
        }

        private string Yield(RecipeInfo recipe)
        {
            // For example, an output count of 3 reads as "3 × " followed by the output name.
            return I18n.Number(recipe.OutputCount) + " × " + store.OutputName(recipe);
        }

        private static long Held(PlayerState player, string resourceId)
        {
            // Sums every cargo entry with this resource id, since it may appear in more than one
            // entry. The sum is 0 when none match.
            long held = 0;
            foreach (var h in player.Cargo)
                if (h.ResourceId == resourceId) held += h.Count;
            return held;
        }

        /// <summary>
        /// Returns the first blocking reason in a fixed order (station, level, queue, missing
        /// inputs, cargo room), or an empty string when the recipe can run. RecipeCard enables its
        /// button only on the empty string.
        /// </summary>
        private string Blocked(RecipeInfo recipe, PlayerState player, bool timed)
        {
            if (!player.AtStation)
                return I18n.T("ui.station.reason.notAtStation");

            if (recipe.MinLevel > 0 && player.Level < recipe.MinLevel)
                return I18n.T("stationServices.refineMinLevel", ("level", recipe.MinLevel));

            // A timed start claims a queue slot, so a full queue blocks it.
            if (timed && store.QueueFull)
                return I18n.T("shopResult.too_many_refine_jobs");

            string missing = "";
            long inputs = 0;
            foreach (var input in recipe.Inputs)
            {
                inputs += input.Count;

                // Needing 5 while holding 2 gives 3 short. Every short input is added to one
                // comma-separated list.
                long shortBy = input.Count - Held(player, input.ResourceId);
                if (shortBy <= 0) continue;

                if (missing.Length > 0) missing += ", ";
                missing += I18n.Number(shortBy) + " × " + session.NameOf(input.ResourceId);
            }

            if (missing.Length > 0)
                return I18n.T("ui.station.reason.missing", ("list", missing));

            // Applies to instant refines only, and counts the consumed inputs as freed cargo
            // before the output lands. For example, capacity 50 with 48 used and 4 input units
            // gives 50 - 48 + 4 = 6 free, which is enough for an output of 5.
            if (!timed && recipe.OutputKind == "resource"
                && player.CargoCapacity > 0 && player.CargoCapacity - GameSession.CargoUnits(player) + inputs < recipe.OutputCount)
                return I18n.T("shopResult.cargo_full");

            return "";
        }

        private VisualElement RecipeCard(RecipeInfo recipe, PlayerState player)
        {
            // A positive duration makes a timed StartRefine. Zero or less makes an instant Refine.
            bool timed = recipe.DurationSeconds > 0;
            string blocked = Blocked(recipe, player, timed);

            // Shown while it cannot be refined, so the player can see what to work toward.
            bool locked = recipe.MinLevel > 0 && player.Level < recipe.MinLevel;

            var card = K.Box("st-recipe");
            card.EnableInClassList("st-recipe--locked", locked);

            // Name, then the level that unlocks it.
            var head = Ui.In(K.Box("row", "mb-12"), card);
            head.Add(K.Text(I18n.Def("recipes", recipe.NameKey), "t-16", "t-medium", "grow", "wrap"));
            if (recipe.MinLevel > 0)
                head.Add(K.Badge(I18n.T("stationServices.refineMinLevel", ("level", recipe.MinLevel)),
                        locked ? K.BadgeTone.Warning : K.BadgeTone.Neutral)
                    .Cls("ml-8"));

            // The transformation itself: the inputs feeding into the output, with the
            // player's standing under each. This is what the recipe *does*.
            var flow = Ui.In(K.Box("st-flow"), card);

            var inputs = Ui.In(K.Box("st-flow__in"), flow);
            foreach (var input in recipe.Inputs)
            {
                long held = Held(player, input.ResourceId);

                var ing = Ui.In(K.Box("st-in"), inputs);
                ing.Add(K.Text(I18n.Number(input.Count), "t-20", "t-light", "st-in__count"));

                var ingBody = Ui.In(K.Col("grow"), ing);
                ingBody.Add(K.Text(session.NameOf(input.ResourceId), "t-13", "t-medium"));

                // The held count turns red when it is below the amount the recipe needs.
                ingBody.Add(K.Text(I18n.T("ui.station.held", ("count", I18n.Number(held))),
                    held >= input.Count ? "c-muted" : "c-danger", "t-12"));
            }

            var arrow = Ui.In(K.Box("st-flow__arrow"), flow);
            arrow.Add(K.Icon("chevron-right", 18f, Theme.TextMuted));

            var outBox = Ui.In(K.Box("st-flow__out"), flow);
            outBox.Add(K.Text(I18n.Number(recipe.OutputCount), "t-40", "t-light"));
            outBox.Add(K.Text(store.OutputName(recipe), "t-14", "t-medium", "wrap"));
            outBox.Add(K.Text(KindLabel(recipe.OutputKind), "c-muted", "t-12", "wrap"));

            var meta = Ui.In(K.Box("row", "mt-12"), card);

            // A rotating arrow for the timed recipes, a bolt for the instant ones.
            var metaGroup = Ui.In(K.Box("row", "grow", "mr-8"), meta);
            metaGroup.Add(K.Icon(timed ? "rotate-cw" : "zap", 14f, Theme.TextSecondary));
            metaGroup.Add(K.Text(timed ? Ui.Time(recipe.DurationSeconds) : I18n.T("ui.station.instant"), "c-2", "t-13", "ml-8"));

            // Any refinery action kind pending for this same recipe id shows the "working" label.
            bool pending = store.Busy && StationStore.IsRefinery(store.PendingKind) && store.PendingRecipeId == recipe.Id;
            string recipeId = recipe.Id;
            // The action kind is fixed when the card is built and captured by the button.
            var kind = timed ? ShopActionKind.StartRefine : ShopActionKind.Refine;

            Ui.In(K.Button(I18n.T(pending ? "ui.station.working" : timed ? "ui.station.startJob" : "stationServices.refine"), () =>
                {
                    store.Send(new ShopAction
                        { Kind = kind, RecipeId = recipeId });
                }, K.Tone.Primary, K.Size.M, null), meta).SetEnabled(blocked.Length == 0 && !store.Busy);

            // A level lock reads as muted rather than as a warning, since it is a goal and not a
            // fault.
            if (blocked.Length > 0)
                card.Add(K.Text(blocked, locked ? "c-muted" : "c-warning", "t-12", "wrap", "mt-8"));

            return card;
        }

        /// <summary>
        /// Any kind other than the three listed falls back to the unknown label.
        /// </summary>
        private static string KindLabel(string kind)
        {
            switch (kind)
            {
                case "resource": return I18n.T("ui.station.kind.resource");
                case "ammo":     return I18n.T("ui.station.kind.ammo");
                case "module":   return I18n.T("ui.station.kind.module");
                default:         return I18n.T("ui.station.kind.unknown");
            }
        }

        /// <summary>
        /// The mutable per-card record that Tick reads: the job, its recipe duration at build time,
        /// the countdown label, the bar fill and whether it was built as ready.
        /// </summary>
        private class LiveJob
        {
            public RefineJobInfo Job;
            public double Duration;
            public Label Time;
            public VisualElement Fill;
            public bool Ready;
        }
    }
}
