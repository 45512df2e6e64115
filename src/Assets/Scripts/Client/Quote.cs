using System;
using System.Globalization;
using Priviria.V1;

namespace Selbevan.Client
{
    /// <summary>A list price with the discount that applies to it at a given moment: what it costs now,
    /// whether a discount runs or is coming, its label and the date it ends or starts.</summary>
    public class Quote
    {
        /// <summary>The undiscounted price.</summary>
        public long List { get; private set; }
        /// <summary>The price now.</summary>
        public long Now { get; private set; }
        /// <summary>The price a purchase is held against.</summary>
        public long Lowest => Now;
        public bool Discounted { get; private set; }
        public bool Upcoming { get; private set; }
        /// <summary>"-20 %" or "-500", "" without a discount.</summary>
        public string Label { get; private set; } = "";
        /// <summary>When the running discount ends or the coming one starts, "" if open.</summary>
        public string Boundary { get; private set; } = "";

        public static Quote Of(long listPrice, Discount discount, long nowUnixSeconds)
        {
            var quote = new Quote { List = listPrice, Now = listPrice };
            if (discount == null || discount.Kind == DiscountKind.Unspecified || discount.Amount <= 0) return quote;
            bool started = discount.ValidFrom == 0 || nowUnixSeconds >= discount.ValidFrom;
            bool ended = discount.ValidUntil != 0 && nowUnixSeconds >= discount.ValidUntil;
            if (ended) return quote;
            quote.Label = discount.Kind == DiscountKind.Percent
                ? "-" + discount.Amount.ToString("0.#", CultureInfo.InvariantCulture) + " %"
                : "-" + I18n.Number((long)discount.Amount);
            if (!started)
            {
                quote.Upcoming = true;
                quote.Boundary = Date(discount.ValidFrom);
                return quote;
            }
            quote.Discounted = true;
            quote.Now = Reduced(listPrice, discount);
            quote.Boundary = Date(discount.ValidUntil);
            return quote;
        }

        static long Reduced(long price, Discount discount)
        {
            double off = discount.Kind == DiscountKind.Percent ? price * discount.Amount / 100.0 : discount.Amount;
            return Math.Max(0L, price - (long)Math.Round(off));
        }

        static string Date(long unixSeconds)
        {
            if (unixSeconds <= 0) return "";
            DateTime local = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
            return local.ToString("g", CultureInfo.GetCultureInfo(I18n.Locale == "de" ? "de-DE" : "en-GB"));
        }

        /// <summary>The same quote for <paramref name="count"/> units.</summary>
        public Quote Times(long count)
        {
            return new Quote
            {
                List = List * count, Now = Now * count, Discounted = Discounted, Upcoming = Upcoming,
                Label = Label, Boundary = Boundary,
            };
        }
    }
}
