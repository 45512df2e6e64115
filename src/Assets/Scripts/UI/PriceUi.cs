using System;
using System.Collections.Generic;
using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>The widgets of paying: the currency choice, the hint to another currency, the inline
    /// prices and the two-press buy button of a service.</summary>
    public static class PriceUi
    {
        /// <summary>The currency chosen per offer, kept across rebuilds.</summary>
        public class Choices
        {
            readonly Dictionary<string, Currency> chosen = new Dictionary<string, Currency>();

            /// <summary>The chosen price among <paramref name="offers"/>, else the first; default when none.</summary>
            public PriceTag Get(string key, PriceTag[] offers)
            {
                if (offers == null || offers.Length == 0) return default;
                if (chosen.TryGetValue(key, out Currency currency))
                    foreach (PriceTag offer in offers)
                        if (offer.Currency == currency) return offer;
                return offers[0];
            }

            public void Set(string key, Currency currency) { chosen[key] = currency; }
            public void Clear() { chosen.Clear(); }
        }

        /// <summary>The buy button armed by a first press, for a few seconds.</summary>
        public class Arming
        {
            string key;
            float until;

            public bool Is(string armKey) => key == armKey && Time.unscaledTime < until;
            public void Arm(string armKey, float seconds) { key = armKey; until = Time.unscaledTime + seconds; }
            public void Clear() { key = null; }
        }

        public static string Name(Currency currency) =>
            I18n.T(currency == Currency.Premium ? "ui.prices.premium" : "ui.prices.money");

        public static long Balance(PlayerState player, Currency currency) =>
            player == null ? 0 : currency == Currency.Premium ? player.PremiumCurrency : player.Money;

        public static bool Affordable(PlayerState player, PriceTag price) =>
            player != null && Balance(player, price.Currency) >= price.Amount;

        /// <summary>"Short by …" for a price that can't be paid.</summary>
        public static string Short(PlayerState player, PriceTag price) =>
            I18n.T("ui.prices.short", ("amount", I18n.Number(Math.Max(0L, price.Amount - Balance(player, price.Currency)))),
                ("currency", Name(price.Currency)));

        /// <summary>Another price that can be paid when the chosen one can't; null otherwise.</summary>
        public static PriceTag? Alternative(PriceTag[] prices, PriceTag chosen, Func<PriceTag, bool> reachable)
        {
            if (prices == null || reachable(chosen)) return null;
            foreach (PriceTag price in prices)
                if (price.Currency != chosen.Currency && reachable(price)) return price;
            return null;
        }

        /// <summary>One button per currency; the chosen one is marked.</summary>
        public static VisualElement Toggle(PriceTag[] prices, PriceTag chosen, Func<PriceTag, bool> reachable,
            Action<Currency> choose, Func<PriceTag, long> amountOf = null)
        {
            VisualElement row = K.Box("row", "price-toggle");
            foreach (PriceTag price in prices)
            {
                Currency currency = price.Currency;
                long amount = amountOf != null ? amountOf(price) : price.Amount;
                Button button = Ui.In(K.Button(Name(currency) + " " + I18n.Number(amount), () => choose(currency),
                    currency == chosen.Currency ? K.Tone.Primary : K.Tone.Secondary, K.Size.S), row);
                button.EnableInClassList("is-unreachable", !reachable(price));
            }
            return row;
        }

        /// <summary>"Payable with …" and a button that switches to that currency.</summary>
        public static VisualElement SwitchHint(PriceTag alternative, Action<Currency> choose)
        {
            VisualElement row = K.Box("row");
            Ui.In(K.Text(I18n.T("ui.prices.payableWith", ("currency", Name(alternative.Currency))), "c-muted", "t-12", "grow", "mr-8"), row);
            Ui.In(K.Button(I18n.T("ui.prices.switch"), () => choose(alternative.Currency), K.Tone.Ghost, K.Size.S), row);
            return row;
        }

        /// <summary>The prices side by side, each coloured by whether it can be paid.</summary>
        public static VisualElement Inline(PriceTag[] prices, Func<PriceTag, bool> reachable, Func<PriceTag, long> amountOf)
        {
            VisualElement row = K.Box("row");
            foreach (PriceTag price in prices)
                Ui.In(Ui.Cls(K.Price(amountOf(price), price.Currency, reachable(price)), "mr-8"), row);
            return row;
        }

        /// <summary>A service's price, currency choice and buy button: free services go at once, paid ones
        /// on a second press.</summary>
        public static VisualElement ServiceBuy(ServiceOffer offer, PlayerState player, Choices choices, Arming arming,
            string key, string label, bool enabled, Action changed, Action<PriceTag> buy,
            K.Size size = K.Size.M, string icon = null, Func<bool> ready = null)
        {
            VisualElement box = K.Box("col");
            PriceTag chosen = choices.Get(key, offer.Prices);
            bool affordable = offer.Free || Affordable(player, chosen);
            if (!offer.Free && offer.Prices.Length > 1)
                Ui.In(Ui.Cls(Toggle(offer.Prices, chosen, p => Affordable(player, p), c =>
                {
                    choices.Set(key, c);
                    arming.Clear();
                    changed?.Invoke();
                }), "mb-8"), box);
            bool armed = arming.Is(key);
            string text = offer.Free ? label
                : armed ? I18n.T("ui.prices.confirm", ("price", I18n.Number(chosen.Amount) + " " + Name(chosen.Currency)))
                : label + " · " + I18n.Number(chosen.Amount) + " " + Name(chosen.Currency);
            Button button = Ui.In(K.Button(text, () =>
            {
                if (ready != null && !ready()) return;
                if (offer.Free) { buy(chosen); return; }
                if (!Affordable(player, chosen)) return;
                if (!arming.Is(key)) { arming.Arm(key, 5f); changed?.Invoke(); return; }
                arming.Clear();
                buy(chosen);
            }, armed ? K.Tone.Primary : K.Tone.Secondary, size, icon), box);
            button.SetEnabled(enabled && offer.Usable && affordable);
            if (!affordable && offer.Usable)
                Ui.In(K.Text(Short(player, chosen), "c-danger", "t-12", "wrap", "mt-4"), box);
            return box;
        }
    }
}
