using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>A paid service (a name, a slot, a marker pack…) as the server quotes it, or as the
    /// catalogue prices it when the server sends no quotes.</summary>
    public class ServiceOffer
    {
        public PriceTag[] Prices = PriceRules.None;
        public bool Free;
        public bool Unavailable;
        /// <summary>The offer comes from the server's quote, not from the catalogue.</summary>
        public bool Quoted;
        /// <summary>How many units one purchase grants (markers in a pack).</summary>
        public int Grants;

        /// <summary>Can be taken now: free, or with at least one price.</summary>
        public bool Usable => !Unavailable && (Free || Prices.Length > 0);

        public static ServiceOffer Of(ServiceQuote quote)
        {
            var prices = new PriceTag[quote.Prices.Count];
            for (int i = 0; i < prices.Length; i++) prices[i] = new PriceTag(quote.Prices[i].Currency, quote.Prices[i].Amount);
            return new ServiceOffer { Prices = prices, Free = quote.Free, Unavailable = quote.Unavailable, Quoted = true, Grants = quote.Grants };
        }
    }
}
