/*
 * Lets the player exchange premium currency for credits: Refresh shows the rate and sets whether
 * the button is enabled, and Exchange checks the typed amount against the balance, the minimum and
 * the daily limit before handing a shop action to the ShopDesk. Editing follows the amount field's
 * focus, and Blurred fires when that field loses it.
 */
using System;
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>Premium into credits: the rate, an amount and the exchange button. Built once, so that a
    /// refresh while the amount is typed keeps the text and the caret.</summary>
    public class ExchangeCard
    {
        readonly GameSession session;
        readonly ShopDesk desk;
        readonly Label rate;
        readonly KInput amount;
        readonly Label result;
        readonly Button exchange;

        public VisualElement Root { get; }
        /// <summary>The amount box holds the keyboard.</summary>
        public bool Editing { get; private set; }
        public event Action Blurred;

        public ExchangeCard(GameSession session, ShopDesk desk)
        {
            this.session = session;
            this.desk = desk;
            Root = K.Box("card", "mb-12");
            rate = Ui.In(K.Text("", "c-2", "wrap", "mb-8"), Root);
            amount = Ui.In(K.Input(I18n.T("ui.prices.exchange.amount"), false, 12), Root);
            amount.OnSubmit(Exchange);
            amount.Field.RegisterCallback<FocusInEvent>(_ => Editing = true);
            amount.Field.RegisterCallback<FocusOutEvent>(_ =>
            {
                Editing = false;
                Blurred?.Invoke();
            });
            result = Ui.In(K.Text("", "c-muted", "t-12", "mt-4"), Root);
            exchange = Ui.In(Ui.Cls(K.Button(I18n.T("ui.prices.exchange.button"), Exchange, K.Tone.Primary, K.Size.M), "mt-8"), Root);
        }

        /// <summary>
        /// Text that is not a whole number reads as 0, which the minimum check in Exchange then
        /// refuses.
        /// </summary>
        long Amount => long.TryParse(amount.Value.Trim(), out long n) ? n : 0;

        /// <summary>Forgets the editing state, as when the page is rebuilt.</summary>
        public void Release()
        {
            // Only clears the flag; no Blurred event is raised.
            Editing = false;
        }

        public void Refresh()
        {
            PremiumExchangeInfo info = PriceRules.Exchange(session.Catalogue, session.Player);
            PlayerState player = session.Player;
            if (info == null || player == null)
            {
                rate.text = I18n.T("ui.prices.exchange.closed");
                exchange.SetEnabled(false);
                return;
            }
            rate.text = I18n.T("ui.prices.exchange.rate", ("rate", I18n.Number(info.Rate)));
            // The button needs a free desk and at least one premium unit; the amount itself is
            // checked only in Exchange.
            exchange.SetEnabled(!desk.Busy && player.PremiumCurrency > 0);
        }

        void Exchange()
        {
            long n = Amount;
            PremiumExchangeInfo info = PriceRules.Exchange(session.Catalogue, session.Player);
            if (info == null || desk.Busy) return;
            // A DailyLimit of 0 or less means no limit; otherwise today's exchanged amount plus
            // this one must fit. E.g. with limit 100 and 70 already exchanged, asking 40 gives 110
            // and is refused.
            bool withinLimit = info.DailyLimit <= 0 || session.Player.PremiumExchangedToday + n <= info.DailyLimit;
            if (n < System.Math.Max(1, info.MinAmount) || n > session.Player.PremiumCurrency || !withinLimit)
            {
                result.text = I18n.T("ui.prices.exchange.invalid");
                return;
            }
            // Shows the credits expected from the rate before the action is sent, e.g. 5 at rate
            // 100 shows 500.
            result.text = I18n.T("ui.prices.exchange.result", ("amount", I18n.Number(n * info.Rate)));
            var action = new ShopAction { Kind = ShopActionKind.ExchangePremium, Count = n, Currency = "premium" };
            // The field is cleared only when the desk accepts the action, so a refused send keeps
            // the typed amount.
            if (desk.Send(action, "shop", I18n.T("ui.prices.exchange.name", ("amount", I18n.Number(n))), Currency.Premium))
                amount.Value = "";
        }
    }
}
