using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>One way to pay for something: an amount in a currency.</summary>
    public struct PriceTag
    {
        public Currency Currency;
        public long Amount;

        public PriceTag(Currency currency, long amount)
        {
            Currency = currency;
            Amount = amount;
        }
    }
}
