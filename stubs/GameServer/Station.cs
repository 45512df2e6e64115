// Stand-in for the game's server: the station beyond the shop counter — the market board, the refinery and
// its jobs, the quotes for paid services (a ship's name, an extra module slot, a map marker pack, a refinery slot,
// finishing a job) and the premium exchange.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        const int RefineJobsFree = 2, RefineJobsMax = 4;
        const long RenamePrice = 200, RefineSlotPrice = 1000, RefineSlotGems = 10, FinishPerSecond = 5, MarkerPackPrice = 500;
        const int NameMaxLength = 20, MarkerPackSize = 5;
        readonly Dictionary<(string station, string resource), long> stock = new Dictionary<(string, string), long>();
        long nextJobId = 1;

        /// <summary>The market board of the pilot's sector: each station's stock and price per resource.</summary>
        StationMarketState Market(Pilot pilot)
        {
            var market = new StationMarketState { SectorId = pilot.Sector.Id };
            foreach (Landmark station in pilot.Sector.Landmarks.Where(l => l.Kind == LandmarkKind.Station))
                foreach (ResourceInfo resource in Catalogue.Resources)
                    market.Entries.Add(new StationMarketEntry
                    {
                        StationId = station.Id, ResourceId = resource.Id, StockCapacity = 1000,
                        StockUnits = stock.GetValueOrDefault((station.Id, resource.Id)), PricePerUnit = resource.SellPricePerUnit,
                        Demand = station.DemandResourceIds.Contains(resource.Id),
                    });
            return market;
        }

        /// <summary>What was sold goes into the station's stock.</summary>
        void Stock(PlayerState state)
        {
            foreach (CargoHolding holding in state.Cargo)
                stock[(state.NearestStationId, holding.ResourceId)] = stock.GetValueOrDefault((state.NearestStationId, holding.ResourceId)) + holding.Count;
        }

        /// <summary>Before each PlayerState goes out: the refinery allowance, the exchange and the service quotes.</summary>
        void Quote(PlayerState state)
        {
            if (state.RefineJobLimit == 0) state.RefineJobLimit = RefineJobsFree;
            state.PremiumExchangeEnabled = Catalogue.PremiumExchange != null && Catalogue.PremiumExchange.Rate > 0;
            state.ServiceQuotes.Clear();
            foreach (string ship in state.OwnedShipIds)
            {
                // The first name is free; renaming again costs.
                bool named = state.ShipRefits.Any(r => r.ShipTypeId == ship && r.DisplayName.Length > 0);
                var name = new ServiceQuote { Service = "ship_name", Subject = ship, Free = !named };
                if (named) name.Prices.Add(new Price { Currency = Currency.Money, Amount = RenamePrice });
                state.ServiceQuotes.Add(name);
            }
            foreach (ShipTypeInfo type in Catalogue.Ships.Where(s => state.OwnedShipIds.Contains(s.Id)))
            {
                var extra = new ServiceQuote { Service = "module_slot", Subject = type.Id, Unavailable = ExtraSlots(state, type.Id) >= type.MaxExtraModuleSlots };
                extra.Prices.Add(new Price { Currency = Currency.Money, Amount = Catalogue.ExtraModuleSlotPrice });
                state.ServiceQuotes.Add(extra);
            }
            var pack = new ServiceQuote { Service = "map_marker_pack", Grants = MarkerPackSize };
            pack.Prices.Add(new Price { Currency = Currency.Money, Amount = MarkerPackPrice });
            state.ServiceQuotes.Add(pack);
            var slot = new ServiceQuote { Service = "refine_slot", Unavailable = state.RefineJobLimit >= RefineJobsMax };
            slot.Prices.Add(new Price { Currency = Currency.Money, Amount = RefineSlotPrice });
            slot.Prices.Add(new Price { Currency = Currency.Premium, Amount = RefineSlotGems });
            state.ServiceQuotes.Add(slot);
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (RefineJobInfo job in state.RefineJobs.Where(j => j.ReadyAtUnixMs > nowMs))
            {
                var finish = new ServiceQuote { Service = "refine_finish", Subject = job.Id.ToString() };
                finish.Prices.Add(new Price { Currency = Currency.Money, Amount = Math.Max(1, (job.ReadyAtUnixMs - nowMs) / 1000 * FinishPerSecond) });
                finish.Prices.Add(new Price { Currency = Currency.Premium, Amount = 1 });
                state.ServiceQuotes.Add(finish);
            }
        }

        /// <summary>The station services of a shop action: refinery, names, exchange.</summary>
        string Station(Pilot pilot, ShopAction action, ShopResult result)
        {
            PlayerState state = pilot.State;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            RefineJobInfo job = state.RefineJobs.FirstOrDefault(j => j.Id == action.RefineJobId);
            switch (action.Kind)
            {
                case ShopActionKind.Refine:
                case ShopActionKind.StartRefine:
                    bool timed = action.Kind == ShopActionKind.StartRefine;
                    RecipeInfo recipe = Catalogue.Recipes.FirstOrDefault(r => r.Id == action.RecipeId && r.DurationSeconds > 0 == timed);
                    if (recipe == null) return "unknown_item";
                    if (state.Level < recipe.MinLevel) return "level_too_low";
                    if (timed && state.RefineJobs.Count >= state.RefineJobLimit) return "too_many_refine_jobs";
                    if (recipe.Inputs.Any(i => (state.Cargo.FirstOrDefault(h => h.ResourceId == i.ResourceId)?.Count ?? 0) < i.Count)) return "missing_inputs";
                    foreach (RecipeInput input in recipe.Inputs)
                    {
                        CargoHolding held = state.Cargo.First(h => h.ResourceId == input.ResourceId);
                        if ((held.Count -= input.Count) <= 0) state.Cargo.Remove(held);
                    }
                    if (timed) state.RefineJobs.Add(new RefineJobInfo { Id = nextJobId++, RecipeId = recipe.Id, ReadyAtUnixMs = nowMs + (long)(recipe.DurationSeconds * 1000) });
                    else Deliver(state, recipe, result);
                    return "";
                case ShopActionKind.CollectRefine:
                    if (job == null) return "unknown_item";
                    if (job.ReadyAtUnixMs > nowMs) return "not_ready";
                    RecipeInfo made = Catalogue.Recipes.First(r => r.Id == job.RecipeId);
                    if (made.OutputKind == "resource" && Cargo(state) + made.OutputCount > state.CargoCapacity) return "cargo_full";
                    state.RefineJobs.Remove(job);
                    Deliver(state, made, result);
                    return "";
                case ShopActionKind.FinishRefine:
                    if (job == null || job.ReadyAtUnixMs <= nowMs) return "unknown_item";
                    return Charge(state, result, action.Currency, "refine_finish", job.Id.ToString(), () => job.ReadyAtUnixMs = nowMs);
                case ShopActionKind.BuyRefineSlot:
                    return Charge(state, result, action.Currency, "refine_slot", "", () => state.RefineJobLimit++);
                case ShopActionKind.RenameShip:
                    string name = (action.NewName ?? "").Trim();
                    if (!state.OwnedShipIds.Contains(action.ShipTypeId)) return "not_owned";
                    if (name.Length == 0 || name.Length > NameMaxLength) return "invalid_name";
                    return Charge(state, result, action.Currency, "ship_name", action.ShipTypeId, () => RefitOf(state, action.ShipTypeId).DisplayName = name);
                case ShopActionKind.ExchangePremium:
                    PremiumExchangeInfo exchange = Catalogue.PremiumExchange;
                    long gems = action.Count;
                    result.Currency = Currency.Premium;
                    if (exchange == null || exchange.Rate <= 0) return "unsupported";
                    if (gems < Math.Max(1, exchange.MinAmount)) return "invalid_amount";
                    if (gems > state.PremiumCurrency) return "insufficient_funds";
                    if (exchange.DailyLimit > 0 && state.PremiumExchangedToday + gems > exchange.DailyLimit) return "limit_reached";
                    state.PremiumCurrency -= gems;
                    state.PremiumExchangedToday += gems;
                    state.Money += gems * exchange.Rate;
                    return "";
                default:
                    return "unsupported";
            }
        }

        /// <summary>A quoted service paid in the chosen currency ("money" or "premium"), or taken free.</summary>
        string Charge(PlayerState state, ShopResult result, string currency, string service, string subject, Action take)
        {
            Quote(state);
            ServiceQuote quote = state.ServiceQuotes.FirstOrDefault(q => q.Service == service && q.Subject == subject);
            if (quote == null || quote.Unavailable) return "unsupported";
            if (!quote.Free)
            {
                bool gems = currency == "premium";
                Price price = quote.Prices.FirstOrDefault(p => p.Currency == (gems ? Currency.Premium : Currency.Money));
                if (price == null) return "unsupported";
                result.Currency = price.Currency;
                if ((gems ? state.PremiumCurrency : state.Money) < price.Amount) return "insufficient_funds";
                if (gems) state.PremiumCurrency -= price.Amount;
                else state.Money -= price.Amount;
                result.Price = price.Amount;
            }
            take();
            return "";
        }

        /// <summary>A recipe's output into the hold, the ammunition store or the owned modules.</summary>
        void Deliver(PlayerState state, RecipeInfo recipe, ShopResult result)
        {
            result.Units = recipe.OutputCount;
            if (recipe.OutputKind == "module") Own(state, recipe.OutputId, (int)recipe.OutputCount);
            else if (recipe.OutputKind == "ammo") AddAmmo(state, recipe.OutputId, recipe.OutputCount);
            else AddCargo(state, recipe.OutputId, recipe.OutputCount);
        }
    }
}
