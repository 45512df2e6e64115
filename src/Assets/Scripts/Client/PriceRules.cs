using Google.Protobuf.Collections;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>What things cost: the prices of catalogue items, the server's quotes for services,
    /// discounts, the premium exchange and the texts for a shop answer.</summary>
    public static class PriceRules
    {
        public static readonly PriceTag[] None = new PriceTag[0];

        // The service names of the server's quotes (PlayerState.service_quotes).
        public const string ShipName = "ship_name";
        public const string ModuleSlot = "module_slot";
        public const string MarkerPack = "map_marker_pack";
        public const string RefineSlot = "refine_slot";
        public const string RefineFinish = "refine_finish";

        static PriceTag[] Build(RepeatedField<Price> prices, long price, Currency currency)
        {
            if (prices.Count > 0)
            {
                var tags = new PriceTag[prices.Count];
                for (int i = 0; i < tags.Length; i++) tags[i] = new PriceTag(prices[i].Currency, prices[i].Amount);
                return tags;
            }
            if (price <= 0) return None;
            return new[] { new PriceTag(currency == Currency.Unspecified ? Currency.Money : currency, price) };
        }

        public static PriceTag[] Of(ShipTypeInfo s) => Build(s.Prices, s.Price, s.Currency);
        public static PriceTag[] Of(ModuleInfo m) => Build(m.Prices, m.Price, m.Currency);
        public static PriceTag[] Of(DroneInfo d) => Build(d.Prices, d.Price, d.Currency);
        public static PriceTag[] Of(DesignInfo d) => Build(d.Prices, d.Price, d.Currency);
        public static PriceTag[] Of(AmmoInfo a) => Build(a.Prices, a.Price, a.Currency);
        public static PriceTag[] Of(AbilityInfo a) => Build(a.Prices, a.Price, a.Currency);

        public static bool ForSale(PriceTag[] prices) => prices != null && prices.Length > 0;

        /// <summary>Writes the chosen currency into the action.</summary>
        public static void Choose(ShopAction action, PriceTag price)
        {
            action.Currency = price.Currency == Currency.Premium ? "premium" : "money";
        }

        /// <summary>The catalogue's discount is on the first (main) price only.</summary>
        public static Discount DiscountFor(Discount discount, PriceTag[] prices, PriceTag price)
        {
            if (discount == null || prices == null || prices.Length == 0) return discount;
            return prices[0].Currency == price.Currency ? discount : null;
        }

        public static bool PremiumLocked(PlayerState player) => player != null && player.PremiumLocked;

        /// <summary>The exchange of premium into credits, or null where it is not offered.</summary>
        public static PremiumExchangeInfo Exchange(Catalogue catalogue, PlayerState player)
        {
            PremiumExchangeInfo info = catalogue?.PremiumExchange;
            if (info == null || info.Rate <= 0 || player == null || !player.PremiumExchangeEnabled) return null;
            return info;
        }

        /// <summary>Whether the server quotes service prices to this player.</summary>
        public static bool Quotes(PlayerState player) => player != null && player.ServiceQuotes.Count > 0;

        static ServiceOffer Quoted(PlayerState player, string service, string subject)
        {
            if (player == null) return null;
            foreach (ServiceQuote quote in player.ServiceQuotes)
                if (quote.Service == service && quote.Subject == subject) return ServiceOffer.Of(quote);
            return null;
        }

        public static ServiceOffer NameShip(PlayerState player, string shipTypeId) => Quoted(player, ShipName, shipTypeId ?? "");
        public static ServiceOffer MarkerPackOffer(PlayerState player) => Quoted(player, MarkerPack, "");
        public static ServiceOffer RefinerySlot(PlayerState player) => Quoted(player, RefineSlot, "");
        public static ServiceOffer RefineryFinish(PlayerState player, long jobId) => Quoted(player, RefineFinish, jobId.ToString());

        /// <summary>The next extra module slot on <paramref name="ship"/>: the server's quote, else the
        /// catalogue's price.</summary>
        public static ServiceOffer ExtraSlot(Catalogue catalogue, PlayerState player, ShipTypeInfo ship)
        {
            if (Quotes(player)) return Quoted(player, ModuleSlot, ship.Id);
            if (catalogue == null || catalogue.ExtraModuleSlotPrice <= 0) return null;
            return new ServiceOffer { Prices = new[] { new PriceTag(Currency.Money, catalogue.ExtraModuleSlotPrice) } };
        }

        /// <summary>The text for the server's answer to a shop action.</summary>
        public static string Describe(ShopDesk.Ticket ticket, ShopResult result)
        {
            if (ShopDesk.IsOk(result))
                return ticket.Name.Length > 0 ? I18n.T("ui.shop.done", ("name", ticket.Name)) : I18n.T("ui.shop.donePlain");
            return ReasonText(result.Reason, ticket.Currency);
        }

        /// <summary>Why a shop action was refused, in words.</summary>
        public static string ReasonText(string reason, Currency currency)
        {
            if (reason == "insufficient_funds" && currency == Currency.Premium) return I18n.T("shopResult.insufficient_premium");
            string key = "shopResult." + reason;
            return I18n.Has(key) ? I18n.T(key) : I18n.T("ui.shop.refused", ("reason", reason));
        }
    }
}
