/*
 * Builds and redraws the deck's shop page from the session's catalogue and player state. It shows
 * one tab per category, a list to choose from, a stage and a buy area, arranged according to the
 * screen layout. Tab switches, picks, currency choices, desk answers and purchase updates all end
 * in Refresh, which clears Root and draws the whole page again. Because of that, view state lives
 * only in fields: the category, the picked ids, the detail flag, the chosen currencies, the ammo
 * counts and the armed ship switch. Shop actions go out through the desk's Send with this page's
 * Id as owner, and their answers come back as a timed notice. Premium purchases run through the
 * purchases object, and the embedded exchange card holds back full redraws while it is being
 * edited.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    using static Ui;

    /// <summary>
    /// The page is stateless between redraws except for its fields. Each render method reads
    /// Session.Player and Session.Catalogue afresh, so a refresh after any server change shows
    /// current balances, ownership and fitting.
    /// </summary>
    public class ShopPage : DeckPage
    {
        /// <summary>
        /// Shared per session through ShopDesk.For; its Changed and Answered events drive redraws
        /// and notices here, and its Busy flag disables every action button while a request is in
        /// flight.
        /// </summary>
        readonly ShopDesk desk;
        /// <summary>
        /// Per-session premium purchase state; its Phase, Channel and PackageId decide the status
        /// line and the button state of each package card.
        /// </summary>
        readonly Purchases purchases;
        /// <summary>
        /// Chooses the danger tone over the success tone for the current notice; it is set together
        /// with notice and noticeUntil in OnAnswered.
        /// </summary>
        bool noticeError;
        /// <summary>
        /// Compared against Time.unscaledTime, so pausing or slowing game time does not stretch the
        /// notice. Setting it to 0 hides the notice at once.
        /// </summary>
        float noticeUntil;
        /// <summary>
        /// Only meaningful on narrow screens: false shows the category list as its own page, true
        /// shows the stage and buy area for the picked entry.
        /// </summary>
        bool detail;
        /// <summary>
        /// Created once and reused across redraws; Refresh either redraws it alone or adds its Root
        /// again inside the premium column.
        /// </summary>
        readonly ExchangeCard exchange;
        /// <summary>
        /// Set when a Refresh was skipped because the exchange card was being edited; the card's
        /// Blurred handler uses it to catch up with one redraw.
        /// </summary>
        bool refreshMissed;
        /// <summary>
        /// Id of a tab that does not exist in the catalogue. SortedCategories adds it only when the
        /// exchange is reachable but no premium category is left to host it.
        /// </summary>
        const string ExchangeTab = "~exchange";

        public override string Id { get { return "shop"; } }
        public override string Icon { get { return "rocket"; } }
        public override string Hotkey { get { return "B"; } }

        /// <summary>
        /// Empty until the first Refresh, which falls back to the first sorted category whenever
        /// this id is not among the visible tabs.
        /// </summary>
        string category = "";
        /// <summary>
        /// Remembers the picked entry per list key, such as "ships", "drones", "ammo" or
        /// "module:Laser", so switching tabs and coming back keeps each list's selection.
        /// </summary>
        readonly Dictionary<string, string> selected = new Dictionary<string, string>();
        /// <summary>
        /// Chosen stack size per ammo id; values are clamped into 1 to the stack size both when
        /// they are stored and when they are read.
        /// </summary>
        readonly Dictionary<string, long> ammoCount = new Dictionary<string, long>();
        ModuleKind selectedKind = ModuleKind.Laser;
        /// <summary>
        /// Holds the id of the ship whose cargo-overflow warning has been acknowledged once. Any
        /// pick, tab change, answer or Back clears it, so a second click only counts on the same
        /// view.
        /// </summary>
        string switchArmedId = "";
        string notice = "";
        /// <summary>
        /// Keeps the chosen currency per deal key across redraws; Show clears it, so each opening
        /// of the page starts from the default choice again.
        /// </summary>
        readonly PriceUi.Choices choices = new PriceUi.Choices();

        /// <summary>
        /// True only while the notice time has not run out and there is some text. Both conditions
        /// are needed because Send zeroes the time without clearing the text.
        /// </summary>
        bool NoticeVisible
        {
            get { return Time.unscaledTime < noticeUntil && notice.Length > 0; }
        }

        /// <summary>
        /// The constructor wires events and timers only; nothing is drawn until Show or Refresh
        /// runs. Every redraw that comes from events is gated on Showing, so a hidden page does no
        /// work.
        /// </summary>
        public ShopPage(GameSession session, SelbevanApp app)
            : base(session, app)
        {
            // The desk and purchases objects are per session. Subscribing here means each ShopPage
            // adds its own handlers to them.
            desk = ShopDesk.For(session);
            desk.Answered += OnAnswered;
            // Catalogue or player changes redraw only while this page is the open deck page;
            // otherwise the next Show rebuilds from scratch anyway.
            desk.Changed += () => { if (Showing) Refresh(); };
            purchases = Purchases.For(session);
            purchases.Changed += () => { if (Showing) Refresh(); };
            // The exchange card gets the same desk, so its requests go through the same Busy gate
            // and answer stream as the page's own actions.
            exchange = new ExchangeCard(session, desk);
            // Der Eingabebalken geht in der vollen Bildschirmtastatur auf; deren
            // Rückzug verschiebt den Boden noch eine Weile, und eine Neuzeichnung
            // mitten in diesem Zug verlöre Eingabefokus und Text.
            exchange.Blurred += () => Root.schedule.Execute(() =>
            {
                // Runs 300 ms after the card loses focus, and only if a redraw was actually
                // skipped while editing.
                if (refreshMissed && Showing) Refresh();
            }).StartingIn(300);
            // Guard is applied to Root once, here, before any content exists.
            TouchText.Guard(Root);
            // Ein Kauf, der auf Bestätigung wartet, wird regelmäßig neu gezeichnet.
            Root.schedule.Execute(() =>
            {
                // CurrentKind looks only at catalogue categories, so the added exchange tab
                // reports an empty kind and is not polled.
                if (!Showing || CurrentKind() != "premium") return;
                // Only these two phases change over time without an event, for example the
                // waiting-seconds text in PurchaseStatus, so only they are redrawn every 2000 ms.
                if (purchases.Phase == PurchasePhase.AwaitingConfirmation
                    || purchases.Phase == PurchasePhase.Verifying)
                    Refresh();
            }).Every(2000);
            // The swipe handler is registered only when Narrow is true at construction time; a
            // later change of layout does not add or remove it.
            if (Narrow)
                Swipe(Root, dir =>
                {
                    // Swiping is ignored inside the detail view, so a horizontal gesture there
                    // cannot jump to another category.
                    if (detail || Session.Catalogue == null) return;
                    var ids = new List<string>();
                    foreach (var c in SortedCategories()) ids.Add(c.Id);
                    // StepId moves through the same ordered ids the tabs use. When it returns the
                    // current id, for example at either end of the list, nothing is rebuilt.
                    var to = StepId(ids, category, dir);
                    if (to == category) return;
                    category = to;
                    switchArmedId = "";
                    Rebuild();
                });
        }

        /// <summary>
        /// A full rebuild, unlike a plain Refresh, first lets the exchange card go and forgets a
        /// skipped redraw. Tab changes, SelectCategory and Show use it so an unfinished edit in the
        /// card does not block the new view.
        /// </summary>
        void Rebuild()
        {
            exchange.Release();
            refreshMissed = false;
            Refresh();
        }

        // Die Umrechnung ist von überall aus erreichbar, der Reiter deshalb
        // aber nicht da, wo sie nichts ändern kann: ohne Premium-Währung gibt
        // es nichts zu tauschen, und ohne einen Kurs käme der Kartenteil mit
        // seinem Hinweis ohnehin nicht zustande.
        bool ExchangeReachable()
        {
            // A null player makes the exchange unreachable rather than throwing, so
            // SortedCategories stays usable before login data arrives.
            var p = Session.Player;
            return p != null && p.PremiumCurrency > 0
                && PriceRules.Exchange(Session.Catalogue, p) != null;
        }

        /// <summary>
        /// Returns a fresh, sorted copy; the catalogue's own list is never reordered or filtered.
        /// Refresh, SelectCategory and the swipe handler all rely on this one ordering.
        /// </summary>
        List<Category> SortedCategories()
        {
            var list = new List<Category>(Session.Catalogue.Categories);
            bool exchangeReachable = ExchangeReachable();
            // A premium category is kept even with the shop closed when the exchange is reachable;
            // Refresh then renders it through Premium with packages closed, which shows the
            // exchange alone.
            if (!SelbevanApp.PremiumShopOpen && !exchangeReachable)
                list.RemoveAll(c => c.Kind == "premium");
            // The added tab sorts last because its Order is int.MaxValue; it appears only when no
            // premium category survived to host the exchange.
            if (exchangeReachable && !list.Exists(c => c.Kind == "premium"))
                list.Add(new Category { Id = ExchangeTab, Kind = "exchange", Order = int.MaxValue });
            // Ordering is by the catalogue's Order field alone; the names shown on the tabs play
            // no part.
            list.Sort((a, b) => a.Order.CompareTo(b.Order));
            return list;
        }

        /// <summary>
        /// Returns true only when it consumed the back action by leaving the phone detail view. In
        /// every other case the caller handles back itself.
        /// </summary>
        public override bool Back()
        {
            // On wide and tablet layouts the list and detail are shown together, so there is no
            // detail state to leave.
            if (!Narrow || !detail) return false;
            detail = false;                  // zurück zur Liste
            switchArmedId = "";
            Refresh();
            return true;
        }

        /// <summary>
        /// Requires the deck to exist, be open and have this page current; each of the event-driven
        /// redraws checks it first.
        /// </summary>
        bool Showing { get { return App.Deck != null && App.Deck.IsOpen && App.Deck.CurrentId == Id; } }

        /// <summary>
        /// Receives every desk answer, including those for other pages, which is why the owner
        /// check comes first.
        /// </summary>
        void OnAnswered(ShopDesk.Ticket ticket, ShopResult result)
        {
            // Send passes this page's Id as owner, so only answers to requests made here set the
            // shop notice.
            if (ticket.Owner != Id) return;
            notice = PriceRules.Describe(ticket, result);
            noticeError = !ShopDesk.IsOk(result);
            // The notice lasts five seconds of unscaled time from the moment the answer arrives.
            noticeUntil = Time.unscaledTime + 5f;
            switchArmedId = "";   // die Bestätigung beziehe sich auf eine alte Anzeige
            if (!Showing) return;
            Refresh();
            // The second redraw comes 5200 ms later, just after the 5-second notice has run out,
            // so the expired notice disappears without waiting for some other event.
            Root.schedule.Execute(() =>
            {
                if (Showing && Time.unscaledTime >= noticeUntil) Refresh();
            }).StartingIn(5200);
        }

        /// <summary>
        /// All shop actions leave through here. The currency defaults to Money and the level
        /// requirement to 0 for actions such as fitting or switching, where no price is involved.
        /// </summary>
        void Send(ShopAction action, string name, Currency currency = Currency.Money, int minLevel = 0)
        {
            // When the desk refuses the request, nothing changes here, so the previous notice
            // stays and no expiry is scheduled.
            if (!desk.Send(action, Id, name, currency, minLevel)) return;
            noticeUntil = 0f;   // die letzte Meldung gilt nicht mehr — sonst flackert die alte kurz auf
            // Expire runs 6100 ms after a request that was accepted.
            Root.schedule.Execute(desk.Expire).StartingIn(6100);
        }

        /// <summary>
        /// PriceRules.Choose is given the action and the chosen price tag before Send, and Send
        /// then carries the tag's currency and the level requirement.
        /// </summary>
        void Purchase(ShopAction action, string name, PriceTag price, int minLevel)
        {
            PriceRules.Choose(action, price);
            Send(action, name, price.Currency, minLevel);
        }

        /// <summary>
        /// Unknown ids, including a premium id hidden by SortedCategories, are ignored, so external
        /// callers cannot select a tab the page would not show.
        /// </summary>
        public void SelectCategory(string id)
        {
            if (!SortedCategories().Exists(c => c.Id == id)) return;
            category = id;
            detail = false;
            Rebuild();
        }

        /// <summary>
        /// Opening the page resets per-visit state: the armed switch, the detail view and every
        /// chosen currency. Picked entries and ammo counts survive.
        /// </summary>
        public override void Show()
        {
            switchArmedId = "";
            detail = false;
            choices.Clear();
            Rebuild();
        }

        // Die Leiste folgt der Umgebung: was im Hochformat zwanzig Zeilen werden,
        // schwimmt im Querformat als schmaler Streifen über der Welt, und das
        // Übereinander des Telefons wird nebeneinander.
        enum Cut { Wide, Tablet, Phone }
        /// <summary>
        /// Narrow takes precedence over Tall, so a narrow screen is always treated as a phone
        /// whatever its height.
        /// </summary>
        static Cut Layout { get { return Narrow ? Cut.Phone : (Tall ? Cut.Tablet : Cut.Wide); } }

        /// <summary>
        /// Collects the containers one layout gives each render method. Render methods fill List,
        /// then the stage through Podium(), then the buy area through Buy(), and the Bar flag
        /// decides whether prices go to a foot bar or inline.
        /// </summary>
        class Frame
        {
            public VisualElement List;          // Auswahlspalte — auch die ganze Seite, solange nichts gewählt ist
            public bool ListOnly;
            public bool Bar;                    // Kauffläche als Fußleiste auf der Welt
            public VisualElement StageHost;     // Bühne
            public VisualElement BuyHost;       // Kaufbereich
            public VisualElement FootNotice;    // Hinweis direkt über der Fußleiste — nie darunter
            public VisualElement Foot;          // Fußleiste des aktiven Geräts
            public float Scale = 1f;            // Bühne kleiner, wo die Welt mehr verdeckt als frei läßt
            /// <summary>
            /// The podium is created in StageHost with the layout's Scale: 1 on wide screens, 0.62
            /// on tablets and 0.5 on phones.
            /// </summary>
            public Podium Podium() { return In(new Podium(Scale), StageHost); }
            /// <summary>
            /// On the wide layout Foot is still null here, so the first buy box becomes the foot
            /// that PriceBlock writes into. Buy() must therefore run before PriceBlock. On bar
            /// layouts Foot is already the action bar and stays so.
            /// </summary>
            public VisualElement Buy()
            {
                var buy = In<VisualElement>(K.Box("d-buy"), BuyHost);
                if (Foot == null) Foot = buy;
                return buy;
            }
        }

        /// <summary>
        /// Builds the containers for the current layout into body. With single set, the phone skips
        /// the list page and goes straight to detail, for a list that offers only one entry.
        /// </summary>
        Frame Lay(VisualElement body, bool single = false)
        {
            var f = new Frame();
            switch (Layout)
            {
            // The tablet keeps the list beside a column in which stage and buy share one scroll
            // view, with a notice slot and an action bar below that do not scroll.
            case Cut.Tablet:
                f.List = ListColumn(body);
                var area = In<VisualElement>(K.Col("grow"), body);
                f.StageHost = f.BuyHost = In<ScrollView>(K.Scroll("grow"), area).contentContainer;
                f.FootNotice = In<VisualElement>(K.Box("no-shrink"), area);
                f.Foot = ActionBar(area);
                f.Bar = true; f.Scale = 0.62f;
                break;
            case Cut.Phone:
                // Gewählt wird nicht mit einem Scrollen nach oben, sondern mit einer Seite:
                // die Liste scrollt, die Fußleiste steht.
                if (!detail && !single) { f.List = ListColumn(body); f.ListOnly = true; break; }
                // In the phone detail view the list goes to a detached element, so list-building
                // code still has a target while nothing of it is shown.
                f.List = new VisualElement();
                f.StageHost = f.BuyHost = In<ScrollView>(K.Scroll("grow"), body).contentContainer;
                // Notice and foot are placed on Root, not body, so they stay outside the scrolling
                // detail content.
                f.FootNotice = In<VisualElement>(K.Box("no-shrink"), Root);
                f.Foot = ActionBar(Root);
                f.Bar = true; f.Scale = 0.5f;
                break;
            // On wide screens stage and buy both go straight into body beside the list, and Bar
            // stays false, so prices are drawn inline by PriceBlock.
            default:
                f.List = ListColumn(body);
                f.StageHost = f.BuyHost = body;
                break;
            }
            return f;
        }

        /// <summary>
        /// Stores the pick under its list key and clears the armed switch. On phones it also enters
        /// the detail view, because the list and the detail are separate pages there.
        /// </summary>
        void Pick(string key, string id)
        {
            selected[key] = id;
            switchArmedId = "";
            if (Narrow) detail = true;
            Refresh();
        }

        // Auf dem Telefon trägt der Kopf den Namen statt der Bühne.
        void Titled(Podium podium, string name, string sub)
        {
            if (!Narrow) return;
            podium.HideTitle();
            var head = Header(name, Root);
            if (!string.IsNullOrEmpty(sub)) In<Label>(K.Text(sub, "c-2", "t-13", "ml-12", "nowrap"), head).PlaceBehind(head[1]);
        }

        // Die Fußleiste nimmt den Hinweis mit darüber, statt ihn unter sich zu stellen.
        void Finish(Frame frame, VisualElement buy, Button button)
        {
            // Used where no price block is drawn, so the notice and the single button still land
            // in the right place: above the foot bar on bar layouts, or at the bottom of the buy
            // box with a spacer pushing them down.
            if (frame.Bar)
            {
                NoticeInto(frame.FootNotice, "mt-8");
                if (button != null) In(button, frame.Foot); else Ui.Show(frame.Foot, false);
            }
            else
            {
                In<VisualElement>(K.Spacer(), buy);
                NoticeInto(buy, "mb-12");
                if (button != null) In(button, buy);
            }
        }

        /// <summary>
        /// Every price shown or checked goes through here with the desk's server time, so discount
        /// windows are judged by server time rather than the device clock.
        /// </summary>
        Quote QuoteOf(long price, Discount discount)
        {
            return Quote.Of(price, discount, desk.ServerNowUnixSeconds);
        }

        // Die Auslage eines Geräts, so wie der Kauf sie durchführt — zwei Preise,
        // wenn das Gerät so feilgeboten wird, und für Stapelwaren eine von der
        // Stapelzahl abhängige Summe: was Zusage, Preisanzeige und Abbuchung
        // zusammen rechnen müssen, wird hier einmal aufgebaut und überall benutzt.
        class Deal
        {
            public string Key;
            public PriceTag[] Prices;
            public Discount Discount;
            public PriceTag Chosen;
            public long Count = 1;
            public Quote Quote;
            /// <summary>
            /// Two decides whether a currency toggle and switch hints are shown at all.
            /// </summary>
            public bool Two { get { return Prices.Length > 1; } }
        }

        /// <summary>
        /// The chosen tag comes from the remembered choice for this key, and the quote for it is
        /// computed once here. Count above 1 is used for ammo stacks.
        /// </summary>
        Deal DealOf(string key, PriceTag[] prices, Discount discount, long count = 1)
        {
            // The key, such as "ship:<id>" or "ammo:<id>", ties the currency choice to the item,
            // so two items never share a choice.
            var deal = new Deal { Key = key, Prices = prices, Discount = discount, Count = count, Chosen = choices.Get(key, prices) };
            deal.Quote = QuoteFor(deal, deal.Chosen);
            return deal;
        }

        /// <summary>
        /// A discount is looked up per tag through PriceRules.DiscountFor, so the two currencies of
        /// one item can carry different discounts.
        /// </summary>
        Quote QuoteFor(Deal deal, PriceTag price)
        {
            var q = QuoteOf(price.Amount, PriceRules.DiscountFor(deal.Discount, deal.Prices, price));
            // For a stack the single-unit quote is scaled by Times; for count 1 the quote is used
            // as is.
            return deal.Count == 1 ? q : q.Times(deal.Count);
        }

        /// <summary>
        /// A tag is reachable when the lowest amount of its quote, count included, fits the balance
        /// in that currency and that currency is not locked.
        /// </summary>
        bool Reachable(Deal deal, PriceTag price)
        {
            return Affordable(QuoteFor(deal, price).Lowest, price.Currency);
        }

        /// <summary>
        /// Stores the choice and redraws the page, so the deal, quote, buttons and hints are all
        /// built again for the new currency.
        /// </summary>
        void ChooseCurrency(Deal deal, Currency currency)
        {
            choices.Set(deal.Key, currency);
            Refresh();
        }

        // Der Umschalter. Was nicht bezahlbar ist, bleibt auswählbar.
        VisualElement CurrencyToggle(Deal deal)
        {
            // Disabled-looking options stay clickable, since the reachability check only styles
            // them; the shown amount is the current price with the discount applied.
            return PriceUi.Toggle(deal.Prices, deal.Chosen,
                p => Reachable(deal, p),
                c => ChooseCurrency(deal, c),
                p => QuoteFor(deal, p).Now);
        }

        /// <summary>
        /// Only two balances exist: Premium reads PremiumCurrency, and every other currency reads
        /// Money.
        /// </summary>
        long Balance(Currency currency)
        {
            return currency == Currency.Premium ? Session.Player.PremiumCurrency : Session.Player.Money;
        }

        // Auch die gesperrte Premium-Währung ist keine bezahlbare Wahl — sie darf
        // keinen Knopf und kein „danach"-Saldo bekommen, sonst verspricht die
        // Seite einen Kauf, den der Server ohnehin abweist.
        bool Affordable(long price, Currency currency)
        {
            // A balance equal to the price counts as affordable. For example, 85,000 held against
            // 85,000 asked passes with 0 left.
            return Balance(currency) >= price && !PremiumLocked(currency);
        }

        bool PremiumLocked(Currency currency)
        {
            return currency == Currency.Premium && PriceRules.PremiumLocked(Session.Player);
        }

        /// <summary>
        /// Gives the shortfall as price minus balance. For example, asking 85,000 with 60,000 held
        /// gives 25,000.
        /// </summary>
        string ShortText(long price, Currency currency)
        {
            if (!PremiumLocked(currency))
                return I18n.T("shop.shortBy", ("amount", I18n.Number(price - Balance(currency))));
            // A locked premium currency shows a fixed reason text instead of a shortfall, because
            // the balance is not what blocks the purchase.
            return PriceRules.ReasonText("account_payment_dispute", Currency.Money);
        }

        static Color CurrencyColor(Currency currency)
        {
            return currency == Currency.Premium ? Theme.ValuePremium : Theme.ValueCredits;
        }

        static string CurrencyIcon(Currency currency)
        {
            return currency == Currency.Premium ? "gem" : "wallet";
        }

        // Zahlen gehören der Umgebung, nicht einem fest verdrahteten Punkt: in
        // der deutschen Oberfläche steht „85.000 C", nicht „85,000 C".
        static CultureInfo Culture
        {
            get { return I18n.Locale == "de" ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.GetCultureInfo("en-US"); }
        }

        /// <summary>
        /// The default format "0.##" drops trailing zeros. For example, 1.5 becomes "1,5" in German
        /// and "1.5" otherwise, and 2.0 becomes "2".
        /// </summary>
        static string Dec(double value, string format = "0.##")
        {
            return value.ToString(format, Culture);
        }

        /// <summary>
        /// A family icon takes precedence. Otherwise the slot kind picks a fixed icon, and any slot
        /// other than laser, shield or engine gets the settings icon.
        /// </summary>
        static string KindIcon(ModuleKind kind)
        {
            string family = EnergyRules.FamilyIcon(kind);
            if (family != null) return family;
            switch (EnergyRules.SlotOf(kind)) {
            case ModuleKind.Laser:  return "crosshair";
            case ModuleKind.Shield: return "shield";
            case ModuleKind.Engine: return "rocket";
            default:                return "settings";
            }
        }

        /// <summary>
        /// Checks the icon by loading "Icons/" plus the name from Resources, and falls back when
        /// the name is empty or nothing loads.
        /// </summary>
        static string IconOr(string name, string fallback)
        {
            return !string.IsNullOrEmpty(name) && Resources.Load<Texture2D>("Icons/" + name) != null
                ? name : fallback;
        }

        /// <summary>
        /// A linear search that returns null when the id is unknown; callers such as Ships and
        /// Modules handle a missing active ship.
        /// </summary>
        ShipTypeInfo ShipType(string id)
        {
            foreach (var s in Session.Catalogue.Ships)
                if (s.Id == id) return s;
            return null;
        }

        ShipTypeInfo ActiveShip() { return ShipType(Session.Player.ActiveShipId); }

        /// <summary>
        /// Returns the remembered pick for this list key, or the fallback when none was stored. The
        /// stored id may no longer exist, so callers search for it and fall back again.
        /// </summary>
        string Selected(string key, string fallback)
        {
            string id;
            return selected.TryGetValue(key, out id) ? id : fallback;
        }

        /// <summary>
        /// Looks up the raw catalogue, not the sorted tabs, so the added exchange tab and an
        /// unknown category both yield an empty kind.
        /// </summary>
        string CurrentKind()
        {
            if (Session.Catalogue == null) return "";
            foreach (var c in Session.Catalogue.Categories)
                if (c.Id == category) return c.Kind;
            return "";
        }

        /// <summary>
        /// Redraws the whole page from scratch: tabs, heading, then the body for the active
        /// category. A null player or catalogue leaves Root empty until a later refresh.
        /// </summary>
        public override void Refresh()
        {
            // Der Kartenteil baut sein eigenes Eingabefeld neu zusammen, solange man
            // in ihn hineinschreibt — die Seite zieht nach, wenn er losläßt.
            if (exchange.Editing) { refreshMissed = true; exchange.Refresh(); return; }
            // Clearing here, after the editing check, matters: a redraw during editing would
            // discard the card's text field and focus.
            refreshMissed = false;
            Root.Clear();
            var player = Session.Player;
            var cat = Session.Catalogue;
            // Clearing Root before this check means missing session data leaves an empty page
            // rather than stale content.
            if (player == null || cat == null) return;

            var categories = SortedCategories();
            // With no visible categories there is no tab to select, so only a header and an
            // empty-state label are shown.
            if (categories.Count == 0) { Header(I18n.T("ui.page.shop"), Root); In<Label>(K.Empty(I18n.T("ui.shop.noCategories")), Root); return; }
            // A category that disappeared, for example the exchange tab once the premium balance
            // reaches 0, falls back to the first tab in sort order.
            if (!categories.Exists(c => c.Id == category)) category = categories[0].Id;

            // A tab click resets the detail view and the armed switch and goes through Rebuild, so
            // the exchange card is released when the tab changes.
            var tabs = new KTabs(id =>
            {
                category = id; switchArmedId = "";
                detail = false;
                Rebuild();
            });
            foreach (var c in categories)
                tabs.Add(c.Id, c.Kind == "exchange"
                    ? I18n.T("ui.prices.exchange.tab") : I18n.Def("categories", c.NameKey));
            tabs.Select(category, false);

            // Phones get a header and hide the tab strip in the detail view. Wider screens put
            // tabs and both balances in one heading row, since the phone shows no balances here.
            if (Narrow)
            {
                Header(I18n.T("ui.page.shop"), Root);
                if (!detail) Ui.Cls(DeckPage.TabStrip(tabs, Root), "mb-8", "no-shrink");
            }
            else
            {
                var heading = In<VisualElement>(K.Box("d-head"), Root);
                DeckPage.TabStrip(tabs, heading);
                In<VisualElement>(K.Spacer(), heading);
                In<VisualElement>(DeckPage.Balance("wallet", I18n.Number(player.Money), Theme.ValueCredits), heading);
                In<VisualElement>(DeckPage.Balance("gem", I18n.Number(player.PremiumCurrency), Theme.ValuePremium), heading);
            }

            var body = In<VisualElement>(K.Box("d-show"), Root);

            var activeCat = categories.Find(c => c.Id == category);
            // The added exchange tab has kind "exchange" and goes to Premium with packages closed.
            // An unknown kind shows the coming-soon label.
            switch (activeCat.Kind)
            {
            case "ships":     Ships(body); break;
            case "modules":
                Modules(body, EnergyRules.Families(ModuleKind.Laser, ModuleKind.Shield, ModuleKind.Engine));
                break;
            case "repair":
                Modules(body, EnergyRules.Families(ModuleKind.Repair));
                break;
            case "drones":    Drones(body); break;
            case "designs":   Designs(body); break;
            case "ammo":      Ammo(body); break;
            case "abilities": Abilities(body); break;
            // A premium category kept only because the exchange is reachable still arrives here;
            // with PremiumShopOpen false, Premium shows just the exchange.
            case "premium":   Premium(body, SelbevanApp.PremiumShopOpen); break;
            case "exchange":  Premium(body, false); break;
            default:          In<Label>(K.Empty(I18n.T("shop.comingSoon")), body); break;
            }
        }

        VisualElement ListColumn(VisualElement body)
        {
            return In<ScrollView>(K.Scroll("d-list"), body).contentContainer;
        }

        // Eine Auswahlzeile als Schaltfläche: gleiches Aussehen wie die Reiter,
        // aber mit Bildfläche, Titel, Zusatz und Preis besetzt.
        Button ListRow(VisualElement list, bool isSelected, Action onClick)
        {
            var row = new Button(onClick);
            row.RemoveFromClassList("unity-button");
            // The Unity default "unity-button" class is removed first, so only the row styling
            // applies.
            In(Ui.Cls(row, "d-li"), list);
            if (isSelected) row.AddToClassList("d-li--on");
            return row;
        }

        // Rund, damit sie neben einer Schiffszeichnung als Symbol erkennbar
        // bleibt und nicht als Teil des Bildes wirkt.
        static VisualElement Orb(string icon)
        {
            var orb = K.Box("d-li__orb");
            In(K.Icon(icon, 22, Theme.TextPrimary), orb);
            return orb;
        }

        // Der Preis am Handgelenk einer Zeile: ausgezeichnet, wenn ein Rabatt
        // gilt, knapp wo die Mittel fehlen; das Symbol folgt der jeweiligen Wahl.
        void RowPrice(VisualElement row, Deal deal)
        {
            // Draws one amount per price tag. Each turns muted when its own lowest quote is not
            // affordable, so with two currencies either can be muted on its own.
            var price = In<VisualElement>(K.Box("row", "no-shrink"), row);
            for (int i = 0; i < deal.Prices.Length; ++i)
            {
                var offer = deal.Prices[i];
                var quote = QuoteFor(deal, offer);
                var color = Affordable(quote.Lowest, offer.Currency) ? CurrencyColor(offer.Currency) : Theme.TextSecondary;
                // Only the first tag's discount badge is shown, which keeps the row short even
                // when both tags are discounted.
                if (i == 0 && quote.Discounted)
                    In<Label>(Ui.Cls(K.Badge(quote.Label, K.BadgeTone.Success), "mr-8"), price);
                var s = In(K.Icon(CurrencyIcon(offer.Currency), 14, color), price);
                // Later tags get a 12-point gap so the two amounts read as separate prices.
                if (i > 0) s.style.marginLeft = 12;
                var amount = In<Label>(K.Text(I18n.Number(quote.Now), "t-14", "t-medium"), price);
                amount.style.color = color;
                amount.style.marginLeft = 5;
            }
        }

        void NoticeInto(VisualElement into, params string[] classes)
        {
            // Nothing is drawn once the notice has expired, which also keeps the old notice from
            // showing up in a layout that is redrawn later.
            if (!NoticeVisible) return;
            In(Ui.Cls(K.Notice(noticeError ? K.NoticeTone.Danger : K.NoticeTone.Success, notice, null), classes), into);
        }

        Button ActionButton(string label, Action run, bool primary = false)
        {
            // Secondary unless primary is requested; disabled while the desk is busy, the same
            // gate BuyButton uses.
            var button = K.Button(label, run, primary ? K.Tone.Primary : K.Tone.Secondary, K.Size.S);
            button.SetEnabled(!desk.Busy);
            return button;
        }

        /// <summary>
        /// Draws the full inline price area for wide screens; bar layouts get the compact PriceBar
        /// instead. The frame's Foot must already point to the buy box, which frame.Buy() ensures.
        /// </summary>
        void PriceBlock(Frame frame, Deal deal, int minLevel, string label, Action<PriceTag> onBuy)
        {
            if (frame.Bar) { PriceBar(frame, deal, minLevel, label, onBuy); return; }
            var ask = deal.Quote;
            var chosen = deal.Chosen;
            var currency = chosen.Currency;
            // On the wide layout Foot is the buy box created by frame.Buy(), so everything below
            // lands under the item details.
            var buy = frame.Foot;
            In<VisualElement>(K.Spacer(), buy);
            NoticeInto(buy, "mb-12");
            // The currency toggle is shown only for items offered in two currencies.
            if (deal.Two)
            {
                In<Label>(K.Text(I18n.T("ui.prices.payWith"), "c-muted", "t-12", "mb-4"), buy);
                In(Ui.Cls(CurrencyToggle(deal), "mb-12"), buy);
            }
            // A running discount shows the struck-through list price, the badge and its end date.
            // A discount that has not started yet shows only its label, with a start date when one
            // is known.
            if (ask.Discounted)
            {
                var old = In<VisualElement>(K.Box("row", "mb-4"), buy);
                In<Label>(K.Text("<s>" + I18n.Number(ask.List) + "</s>", "c-muted", "t-14", "mr-8"), old);
                In<Label>(K.Badge(ask.Label, K.BadgeTone.Success), old);
                var until = ask.Boundary;
                if (until.Length > 0) In<Label>(K.Text(I18n.T("ui.shop.discountUntil", ("date", until)), "c-muted", "t-12", "ml-8"), old);
            }
            else if (ask.Upcoming)
            {
                var from = ask.Boundary;
                In<Label>(K.Text(from.Length > 0
                    ? I18n.T("ui.shop.discountFrom", ("label", ask.Label), ("date", from))
                    : ask.Label, "c-muted", "t-12", "mb-4"), buy);
            }
            var row = In<VisualElement>(K.Box("row-end", "mb-12"), buy);
            var box = In<VisualElement>(K.Box(), row);
            In<Label>(K.Text(I18n.T("ui.price"), "c-muted", "t-12"), box);
            var figure = In<VisualElement>(K.Box("row"), box);
            In(Ui.Cls(K.Icon(CurrencyIcon(currency), 22, CurrencyColor(currency)), "mr-8"), figure);
            var number = In<Label>(K.Text(I18n.Number(ask.Now), "d-price"), figure);
            number.style.color = CurrencyColor(currency);
            In<VisualElement>(K.Spacer(), row);
            // The balance after purchase is shown only when the current price fits. Otherwise the
            // shortfall, or the lock reason, is shown in danger color.
            if (Affordable(ask.Now, currency))
                In<Label>(K.Text(I18n.T("ui.afterwards", ("amount", I18n.Number(Balance(currency) - ask.Now))), "c-muted", "t-12", "mb-8"), row);
            else
            {
                var note = In<Label>(K.Text(ShortText(ask.Now, currency), "c-danger", "t-12", "mb-8", "wrap"), row);
                note.style.flexShrink = 1;
            }
            // When the chosen currency cannot pay but another tag can, a hint offers to switch,
            // and it calls ChooseCurrency just like the toggle.
            var alternative = PriceUi.Alternative(deal.Prices, deal.Chosen, p => Reachable(deal, p));
            if (alternative != null)
                In(Ui.Cls(PriceUi.SwitchHint(alternative.Value, c => ChooseCurrency(deal, c)), "mb-8"), buy);
            In(BuyButton(deal, minLevel, label, onBuy, K.Size.L), buy);
        }

        /// <summary>
        /// Builds the main buy button, whose label states why it is disabled. Only when no reason
        /// applies does it get an action, which passes the chosen tag to onBuy.
        /// </summary>
        Button BuyButton(Deal deal, int minLevel, string label, Action<PriceTag> onBuy, K.Size size)
        {
            var chosen = deal.Chosen;
            // The reasons are checked in a fixed order: level first, then a locked premium
            // currency, then affordability of the lowest quote, and last a busy desk. Only the
            // first that applies is shown.
            var why = Session.Player.Level < minLevel ? I18n.T("shop.needsLevel", ("level", minLevel))
                : (PremiumLocked(chosen.Currency) ? I18n.T("ui.prices.premiumLocked")
                : (!Affordable(deal.Quote.Lowest, chosen.Currency) ? I18n.T("shop.locked")
                : (desk.Busy ? I18n.T("shop.actionPending") : null)));
            // A disabled button also gets a null action, so even a click that gets through does
            // nothing.
            var button = K.Button(why ?? label, why == null ? (Action)(() => onBuy(chosen)) : null, K.Tone.Primary, size);
            button.SetEnabled(why == null);
            return button;
        }

        /// <summary>
        /// The compact form for foot bars. The left part shows the discount and either the toggle
        /// or a single amount, the middle shows balance, alternatives and discount dates, and the
        /// right holds the buy button.
        /// </summary>
        void PriceBar(Frame frame, Deal deal, int minLevel, string label, Action<PriceTag> onBuy)
        {
            NoticeInto(frame.FootNotice, "mt-8");
            var ask = deal.Quote;
            var currency = deal.Chosen.Currency;
            var buy = frame.Foot;
            var left = In<VisualElement>(K.Box("no-shrink", "mr-8"), buy);
            if (ask.Discounted)
            {
                var old = In<VisualElement>(K.Box("row"), left);
                In<Label>(K.Text("<s>" + I18n.Number(ask.List) + "</s>", "c-muted", "t-12", "mr-8"), old);
                In<Label>(K.Badge(ask.Label, K.BadgeTone.Success), old);
            }
            // With two prices the toggle stands in for the price figure, because the toggle
            // already shows each amount.
            if (deal.Two)
                In(CurrencyToggle(deal), left);
            else
            {
                var figure = In<VisualElement>(K.Box("row"), left);
                In(Ui.Cls(K.Icon(CurrencyIcon(currency), 18, CurrencyColor(currency)), "mr-8"), figure);
                var number = In<Label>(K.Text(I18n.Number(ask.Now), "t-24", "t-light"), figure);
                number.style.color = CurrencyColor(currency);
            }
            var price = In<VisualElement>(K.Col("grow", "mr-8"), buy);
            // Here the alternative is only mentioned as text; switching happens through the toggle
            // on the left.
            var alternative = PriceUi.Alternative(deal.Prices, deal.Chosen, p => Reachable(deal, p));
            if (Affordable(ask.Now, currency))
                In<Label>(K.Text(I18n.T("ui.afterwards", ("amount", I18n.Number(Balance(currency) - ask.Now))), "c-muted", "t-12", "nowrap"), price);
            else
                In<Label>(K.Text(ShortText(ask.Now, currency), "c-danger", "t-12", PremiumLocked(currency) ? "wrap" : "nowrap"), price);
            if (alternative != null)
                In<Label>(K.Text(I18n.T("ui.prices.payableWith", ("currency", PriceUi.Name(alternative.Value.Currency))),
                    "c-success", "t-12", "nowrap"), price);
            var until = ask.Boundary;
            // The end date is shown only while a discount runs and has a date. An upcoming
            // discount shows its label, with a start date when one is known.
            if (ask.Discounted && until.Length > 0)
                In<Label>(K.Text(I18n.T("ui.shop.discountUntil", ("date", until)), "c-muted", "t-12", "nowrap"), price);
            else if (ask.Upcoming)
                In<Label>(K.Text(until.Length > 0
                    ? I18n.T("ui.shop.discountFrom", ("label", ask.Label), ("date", until))
                    : ask.Label, "c-muted", "t-12", "nowrap"), price);
            In(BuyButton(deal, minLevel, label, onBuy, K.Size.M), buy);
        }

        /// <summary>
        /// Ship list and detail: each row shows status or price, and the detail compares the shown
        /// ship with the active one and ends in an active, switch, not-for-sale or buy state.
        /// </summary>
        void Ships(VisualElement body)
        {
            var player = Session.Player;
            var cat = Session.Catalogue;
            if (cat.Ships.Count == 0) { In<Label>(K.Empty(I18n.T("shop.comingSoon")), body); return; }

            var active = ActiveShip();
            var pick = Selected("ships", "");

            // Choosing the shown ship: the remembered pick, else the first ship not yet owned,
            // else the active ship, else the first in the catalogue.
            ShipTypeInfo ship = null;
            foreach (var s in cat.Ships) if (s.Id == pick) ship = s;
            if (ship == null)
                foreach (var s in cat.Ships) if (!player.OwnedShipIds.Contains(s.Id)) { ship = s; break; }
            // The Count check above guarantees a first ship, so ship is never null after this
            // line.
            if (ship == null) ship = active ?? cat.Ships[0];

            var frame = Lay(body);
            var list = frame.List;
            foreach (var s in cat.Ships)
            {
                var info = s;
                bool owned = player.OwnedShipIds.Contains(s.Id);
                bool isActive = s.Id == player.ActiveShipId;
                // In the list-only phone view no row is marked selected, because no detail is
                // visible next to it.
                var row = ListRow(list, s.Id == ship.Id && !frame.ListOnly, () => Pick("ships", info.Id));
                In<VisualElement>(K.Box("d-li__img"), row).style.backgroundImage = new StyleBackground(Shapes.World(WorldView.ShipSpriteName(s.Id, "")));
                var text = In<VisualElement>(K.Col("grow"), row);
                In<Label>(K.Text(I18n.Def("ships", s.NameKey), "d-li__name"), text);
                int slots = s.LaserSlots + s.ShieldSlots + s.EngineSlots + s.RepairSlots;
                In<Label>(K.Text(I18n.T("shop.coreCargo", ("value", s.CargoCapacity)) + "  ·  " + I18n.T("ui.places", ("count", slots)), "d-li__sub"), text);
                if (isActive) In<Label>(K.Badge(I18n.T("ui.active"), K.BadgeTone.Neutral), row);
                else if (owned) In<Label>(K.Badge(I18n.T("ui.owned"), K.BadgeTone.Neutral), row);
                else if (player.Level < s.MinLevel) In<Label>(K.Badge(I18n.T("shop.levelBadge", ("level", s.MinLevel)), K.BadgeTone.Warning), row);
                else if (PriceRules.ForSale(PriceRules.Of(s))) RowPrice(row, DealOf("ship:" + s.Id, PriceRules.Of(s), s.Discount));
            }
            // The phone list page ends here; the stage and buy area are only built in the detail
            // view.
            if (frame.ListOnly) return;

            var title = I18n.Def("ships", ship.NameKey);
            var podium = frame.Podium();
            podium.SetTitle(title, ship.MinLevel > 1 ? I18n.T("ui.fromLevel", ("level", ship.MinLevel)) : "");
            // On phones the title and level go into the page header; on other layouts Titled does
            // nothing.
            Titled(podium, title, podium.Sub.text);
            podium.SetSprite(Shapes.World(WorldView.ShipSpriteName(ship.Id, "")), 320, 0.44f);

            var stats = In<VisualElement>(K.Box("row"), podium.Footer);
            stats.style.justifyContent = Justify.Center; stats.style.flexWrap = Wrap.Wrap;
            SlotChip(stats, I18n.T("shop.statLaserSlots"), ship.LaserSlots);
            SlotChip(stats, I18n.T("shop.statShieldSlots"), ship.ShieldSlots);
            SlotChip(stats, I18n.T("shop.statEngineSlots"), ship.EngineSlots);
            if (ship.RepairSlots > 0) SlotChip(stats, I18n.Def("categories", "repair"), ship.RepairSlots);
            SlotChip(stats, I18n.T("shop.statDroneSlots"), ship.DroneSlots);

            var buy = frame.Buy();
            // The compare line appears only when the shown ship is not the active one.
            if (active != null && active.Id != ship.Id)
                In<Label>(K.Text(I18n.T("ui.compareTo", ("name", I18n.Def("ships", active.NameKey))), "c-muted", "t-12", "mb-12"), buy);
            // Die Maßstäbe nehmen das größte angebotene Schiff.
            double maxHull = 1, maxSpeed = 1, maxCargo = 1, maxSlots = 1;
            // Starting every maximum at 1 keeps the bar fractions from dividing by zero even if
            // every ship reports 0.
            foreach (var s in cat.Ships) {
                maxHull = Math.Max(maxHull, s.Hull);
                maxSpeed = Math.Max(maxSpeed, s.MaxSpeed);
                maxCargo = Math.Max(maxCargo, s.CargoCapacity);
                maxSlots = Math.Max(maxSlots, s.LaserSlots + s.ShieldSlots + s.EngineSlots + s.RepairSlots);
            }
            // Without an active ship the slot count is compared with itself, giving a difference
            // of 0.
            int newSlots = ship.LaserSlots + ship.ShieldSlots + ship.EngineSlots + ship.RepairSlots;
            int oldSlots = active == null ? newSlots : active.LaserSlots + active.ShieldSlots + active.EngineSlots + active.RepairSlots;
            // The active ship is the basis of every comparison. Without one the ship is compared
            // with itself, so all differences are 0.
            var basis = active ?? ship;
            Compare(buy, I18n.T("stationServices.hull"), ship.Hull, basis.Hull, maxHull);
            Compare(buy, I18n.T("shop.statSpeed", ("value", "")).Replace(":", "").Trim(), ship.MaxSpeed, basis.MaxSpeed, maxSpeed);
            Compare(buy, I18n.T("shop.statCargo", ("value", "")).Replace(":", "").Trim(), ship.CargoCapacity, basis.CargoCapacity, maxCargo);
            // Energy maximums start at 0, and their rows are drawn only when some ship has a
            // positive value, which also avoids dividing by zero.
            double maxEnergy = 0, maxRegen = 0;
            foreach (var s in cat.Ships) {
                maxEnergy = Math.Max(maxEnergy, EnergyRules.ShipMaxEnergy(s));
                maxRegen = Math.Max(maxRegen, EnergyRules.ShipEnergyRegen(s));
            }
            if (maxEnergy > 0)
                Compare(buy, I18n.T("stationServices.energy"),
                    EnergyRules.ShipMaxEnergy(ship), EnergyRules.ShipMaxEnergy(basis), maxEnergy);
            if (maxRegen > 0)
                Compare(buy, I18n.T("ui.energy.shipRegen"),
                    EnergyRules.ShipEnergyRegen(ship), EnergyRules.ShipEnergyRegen(basis), maxRegen);
            Compare(buy, I18n.T("ui.moduleSlots"), newSlots, oldSlots, maxSlots);
            if (ship.MaxExtraModuleSlots > 0)
                In<VisualElement>(K.KeyValue(I18n.T("ui.shop.extraSlotsMax"), "+" + ship.MaxExtraModuleSlots), buy);

            // The id is copied so the buy callback keeps this ship even after later redraws.
            var shipId = ship.Id;
            var shipAsk = PriceRules.Of(ship);
            var buttonSize = frame.Bar ? K.Size.M : K.Size.L;
            // Four end states, in order: the active ship gets a disabled button, an owned ship
            // gets the switch button, a ship without a sale price gets a note, and anything else
            // gets the price block.
            if (ship.Id == player.ActiveShipId)
            {
                var current = K.Button(I18n.T("ui.active"), null, K.Tone.Secondary, buttonSize);
                current.SetEnabled(false);
                Finish(frame, buy, current);
            }
            else if (player.OwnedShipIds.Contains(ship.Id))
            {
                // On the wide layout a spacer pushes the switch button to the bottom; on bar
                // layouts Finish places it in the foot bar.
                if (!frame.Bar) In<VisualElement>(K.Spacer(), buy);
                var switchButton = SwitchButton(buy, ship, title, buttonSize);
                if (frame.Bar) Finish(frame, buy, switchButton);
                else { NoticeInto(buy, "mb-12"); In(switchButton, buy); }
            }
            else
            {
                // ForSale decides purely from the price tags; an unpriced ship shows a note
                // instead of a buy button.
                if (!PriceRules.ForSale(shipAsk))
                {
                    if (!frame.Bar) In<VisualElement>(K.Spacer(), buy);
                    In<Label>(K.Text(I18n.T("shop.notForSale"), "c-muted", "wrap"), buy);
                    if (frame.Bar) Finish(frame, buy, null);
                }
                else
                {
                    // The note goes before PriceBlock so that it sits under the stats and above
                    // the prices.
                    In<Label>(K.Text(I18n.T("ui.shop.buyShipNote"), "c-muted", "t-12", "wrap", "mt-8"), buy);
                    PriceBlock(frame, DealOf("ship:" + shipId, shipAsk, ship.Discount), ship.MinLevel, I18n.T("shop.buy"),
                        price => Purchase(new ShopAction { Kind = ShopActionKind.BuyShip, ShipTypeId = shipId }, title, price, ship.MinLevel));
                }
            }
        }

        // Ein Wechsel auf ein Schiff mit zu kleinem Laderaum will zweimal bestätigt sein.
        Button SwitchButton(VisualElement buy, ShipTypeInfo ship, string shipName, K.Size size)
        {
            // The current cargo is compared with the target ship's capacity. For example, holding
            // 120 units against a capacity of 80 counts as overflow and shows the warning.
            var id = ship.Id;
            long cargo = GameSession.CargoUnits(Session.Player);
            // Equal cargo and capacity is not an overflow, so no confirmation is needed then.
            bool overflow = cargo > ship.CargoCapacity;
            // Armed only when the last click was on this same ship, because switchArmedId holds a
            // single id.
            bool armed = switchArmedId == id;
            if (overflow)
                In(Ui.Cls(K.Notice(K.NoticeTone.Warning, I18n.T("ui.shop.switchWarnTitle"),
                    I18n.T("ui.shop.switchWarn", ("cargo", I18n.Number(cargo)), ("capacity", I18n.Number(ship.CargoCapacity)))), "mb-12"), buy);
            // The label shows the pending state first, then the "switch anyway" wording once
            // armed, and in danger tone only when armed with overflow.
            var button = K.Button(I18n.T(desk.Busy ? "shop.actionPending" : (overflow && armed ? "ui.shop.switchAnyway" : "shop.switchTo")), () =>
            {
                // The first click on an overflowing switch only arms it and redraws, and nothing
                // is sent. The second click, made while the redrawn button shows the armed state,
                // sends the switch.
                if (overflow && !armed)
                {
                    switchArmedId = id;
                    Refresh();
                    return;
                }
                // The armed state is cleared before sending, so a failed switch does not leave the
                // next click pre-confirmed.
                switchArmedId = "";
                Send(new ShopAction { Kind = ShopActionKind.SwitchShip, ShipTypeId = id }, shipName);
            }, overflow && armed ? K.Tone.Danger : K.Tone.Primary, size);
            button.SetEnabled(!desk.Busy);
            return button;
        }

        /// <summary>
        /// One lit dot per slot; zero or a negative count draws a single unlit dot so the chip does
        /// not look empty.
        /// </summary>
        static void SlotChip(VisualElement into, string label, int count)
        {
            var chip = In<VisualElement>(K.Box("d-chip"), into);
            // Only counts of 1 or more draw lit dots, so a chip showing 0 slots still has one dim
            // dot.
            if (count <= 0) In<VisualElement>(K.Box("d-chip__dot"), chip);
            for (int i = 0; i < count; ++i) In<VisualElement>(K.Box("d-chip__dot", "d-chip__dot--on"), chip);
            In<Label>(K.Text(label), chip);
        }

        /// <summary>
        /// Draws total dots with the first used of them lit. For example, 2 used of 3 gives two lit
        /// and one dim; a total of 0 gives one dim dot.
        /// </summary>
        static void UsageChip(VisualElement into, string label, int used, int total)
        {
            var chip = In<VisualElement>(K.Box("d-chip"), into);
            if (total <= 0) In<VisualElement>(K.Box("d-chip__dot"), chip);
            for (int i = 0; i < total; ++i)
            {
                var dot = In<VisualElement>(K.Box("d-chip__dot"), chip);
                if (i < used) dot.AddToClassList("d-chip__dot--on");
            }
            In<Label>(K.Text(label), chip);
        }

        static void TextChip(VisualElement into, string label)
        {
            In<Label>(K.Text(label), In<VisualElement>(K.Box("d-chip"), into));
        }

        static VisualElement ChipRow(VisualElement footer)
        {
            var row = In<VisualElement>(K.Box("row"), footer);
            row.style.justifyContent = Justify.Center;
            row.style.flexWrap = Wrap.Wrap;
            return row;
        }

        /// <summary>
        /// Bars are value and current divided by max, and the signed difference is value minus
        /// current. For example, hull 4000 against 2500 with max 8000 gives 0.5, 0.3125 and +1500.
        /// </summary>
        static void Compare(VisualElement into, string label, double value, double current, double max)
        {
            In(new CompareRow(label, Dec(value), value - current, (float)(value / max), (float)(current / max), null), into);
        }

        // Die Plätze einer Art auf einem Schiff, samt nachgerüsteter.
        int SlotsFor(ShipTypeInfo ship, ModuleKind kind)
        {
            // With no ship, such as when there is no active ship, there are no slots at all.
            if (ship == null) return 0;
            // The family is reduced to its slot kind first, so all families that share a slot kind
            // report the same count.
            kind = EnergyRules.SlotOf(kind);
            int extra = 0;
            // If more than one refit entry matches the ship, the extra slots come from the last
            // one in the list.
            foreach (var refit in Session.Player.ShipRefits)
            {
                if (refit.ShipTypeId != ship.Id) continue;
                switch (kind)
                {
                case ModuleKind.Laser:  extra = refit.ExtraLaserSlots; break;
                case ModuleKind.Shield: extra = refit.ExtraShieldSlots; break;
                case ModuleKind.Engine: extra = refit.ExtraEngineSlots; break;
                default:                extra = refit.ExtraRepairSlots; break;
                }
            }
            int slots;
            switch (kind)
            {
            case ModuleKind.Laser:  slots = ship.LaserSlots; break;
            case ModuleKind.Shield: slots = ship.ShieldSlots; break;
            case ModuleKind.Engine: slots = ship.EngineSlots; break;
            default:                slots = ship.RepairSlots; break;
            }
            // Base slots of the ship type plus any refit extras for that slot kind.
            return slots + extra;
        }

        /// <summary>
        /// Collects the tiers of one module family from the catalogue, sorted by level ascending.
        /// The lowest tier is first and the highest last, which Modules relies on for its fallbacks
        /// and names.
        /// </summary>
        List<ModuleInfo> Tiers(ModuleKind kind)
        {
            var tiers = new List<ModuleInfo>();
            foreach (var m in Session.Catalogue.Modules)
                if (EnergyRules.Family(m) == kind) tiers.Add(m);
            tiers.Sort((a, b) => a.Level.CompareTo(b.Level));
            return tiers;
        }

        /// <summary>
        /// Counts fitted modules on the active ship over every catalogue module whose Kind equals
        /// this family's slot kind, so families sharing a slot fill the same slots.
        /// </summary>
        int SlotsUsed(ModuleKind kind)
        {
            int used = 0;
            foreach (var m in Session.Catalogue.Modules)
                if (m.Kind == EnergyRules.SlotOf(kind)) used += Fitted(m.Id, true);
            return used;
        }

        /// <summary>
        /// Sums every owned entry for the id, so split entries are counted together.
        /// </summary>
        int Owned(string moduleId)
        {
            int count = 0;
            foreach (var o in Session.Player.OwnedModules)
                if (o.ModuleId == moduleId) count += o.Count;
            return count;
        }

        /// <summary>
        /// With activeShipOnly false, fittings on every owned ship count; this is how Modules works
        /// out how many owned copies are still unfitted.
        /// </summary>
        int Fitted(string moduleId, bool activeShipOnly)
        {
            int count = 0;
            foreach (var f in Session.Player.FittedModules)
                if (f.ModuleId == moduleId && (!activeShipOnly || f.ShipTypeId == Session.Player.ActiveShipId))
                    count += f.Count;
            return count;
        }

        /// <summary>
        /// A fraction bonus is shown as a percentage. For example, a bonus of 0.15 becomes "15" and
        /// the effect text adds its own unit.
        /// </summary>
        static string Effect(ModuleInfo m)
        {
            double value = m.BonusUnit == BonusUnit.Fraction ? m.Bonus * 100.0 : m.Bonus;
            return I18n.T("moduleEffects." + m.EffectKey, ("value", Dec(value)));
        }

        /// <summary>
        /// Module families as a list with slot and ownership status per family, and a detail view
        /// with the ship stage, leader labels, a tier path or cards, the tier comparison, fit and
        /// unfit actions, and the price.
        /// </summary>
        void Modules(VisualElement body, ModuleKind[] kinds)
        {
            var player = Session.Player;
            var active = ActiveShip();
            // A remembered kind from another tab, such as Repair when the modules tab is opened,
            // falls back to the first kind of this tab.
            if (Array.IndexOf(kinds, selectedKind) < 0) selectedKind = kinds[0];
            string shipName = active != null ? I18n.Def("ships", active.NameKey) : "";
            // Families without any catalogue tier get no row, and with at most one family left the
            // phone skips the list page through the single flag.
            int families = 0;
            foreach (var k in kinds) if (Tiers(k).Count > 0) families++;

            var frame = Lay(body, families <= 1);
            var list = frame.List;
            foreach (var k in kinds)
            {
                var kind = k;
                var kindTiers = Tiers(k);
                if (kindTiers.Count == 0) continue;
                // Clicking a family changes only the family, and keeps the pick per family under
                // its own "module:" key.
                var row = ListRow(list, k == selectedKind && !frame.ListOnly, () =>
                {
                    selectedKind = kind;
                    if (Narrow) detail = true;
                    Refresh();
                });
                In(Orb(KindIcon(k)), row);
                var text = In<VisualElement>(K.Col("grow"), row);
                In<Label>(K.Text(I18n.Def("modules", kindTiers[0].NameKey), "d-li__name"), text);
                // Slot status for the row uses the active ship; with no active ship the count is 0
                // and the row shows no slot and is locked.
                int kindSlots = SlotsFor(active, k);
                int fittedLevel = 0, ownedLevel = 0;
                foreach (var m in kindTiers)
                {
                    if (Fitted(m.Id, true) > 0) fittedLevel = Math.Max(fittedLevel, m.Level);
                    if (Owned(m.Id) > 0) ownedLevel = Math.Max(ownedLevel, m.Level);
                }
                int kindUsed = SlotsUsed(k);
                // The status text in order: no slot, the highest fitted tier, a free slot, or used
                // against total when every slot is taken.
                string sub = kindSlots <= 0 ? I18n.T("ui.noSlot")
                    : fittedLevel > 0 ? I18n.T("ui.tierFitted", ("level", fittedLevel))
                    : kindUsed < kindSlots ? I18n.T("ui.slotFree")
                    : I18n.T("shop.slotsUsed", ("used", kindUsed), ("total", kindSlots));
                // A tier owned above the fitted one is mentioned, which shows an upgrade waiting
                // to be fitted.
                if (ownedLevel > fittedLevel) sub += "  ·  " + I18n.T("ui.tierOwned", ("level", ownedLevel));
                In<Label>(K.Text(sub, "d-li__sub"), text);
                // A family with no slot is dimmed and locked; otherwise one pip per tier shows
                // fitted (full), owned (half) or neither.
                if (kindSlots <= 0)
                {
                    row.AddToClassList("d-li--off");
                    In(K.Icon("lock", 14, Theme.TextMuted), row);
                }
                else
                {
                    var pips = In<VisualElement>(K.Box("d-pips"), row);
                    foreach (var m in kindTiers)
                    {
                        var pip = In<VisualElement>(K.Box("d-pip"), pips);
                        if (Fitted(m.Id, true) > 0) pip.AddToClassList("d-pip--full");
                        else if (Owned(m.Id) > 0) pip.AddToClassList("d-pip--half");
                    }
                }
            }
            // The phone list page ends here; the family detail follows only in the detail view.
            if (frame.ListOnly) return;

            // Only reached when selectedKind has no tiers, for example a single kind without
            // modules; the stage then shows coming soon and the foot is put away.
            var tiers = Tiers(selectedKind);
            if (tiers.Count == 0)
            {
                In<Label>(K.Empty(I18n.T("shop.comingSoon")), frame.StageHost);
                if (frame.Foot != null) Ui.Show(frame.Foot, false);
                return;
            }
            // The tier is chosen as the remembered pick, else the lowest tier not yet owned, else
            // the highest tier when all are owned.
            var selId = Selected("module:" + selectedKind, "");
            var tier = tiers.Find(t => t.Id == selId)
                ?? tiers.Find(t => Owned(t.Id) == 0) ?? tiers[tiers.Count - 1];
            int slots = SlotsFor(active, selectedKind);
            int used = SlotsUsed(selectedKind);
            // The current value is the highest bonus among tiers fitted on the active ship, or 0
            // when none is fitted.
            double current = 0;
            foreach (var m in tiers) if (Fitted(m.Id, true) > 0) current = Math.Max(current, m.Bonus);

            var podium = frame.Podium();
            podium.SetTitle(I18n.Def("modules", tiers[0].NameKey), shipName + "  ·  " + I18n.T("shop.slotsUsed", ("used", used), ("total", slots)));
            Titled(podium, podium.Title.text, podium.Sub.text);
            podium.SetSprite(active != null ? Shapes.World(WorldView.ShipSpriteName(active.Id, "")) : null, 230, 0.36f);

            // Wo am Schiff eine Art sitzt und wohin ihre Beschriftung zeigt.
            var anchors = new Dictionary<ModuleKind, (Vector2, Vector2)>
            {
                { ModuleKind.Laser, (new Vector2(280, 62), new Vector2(430, 40)) },
                { ModuleKind.Shield, (new Vector2(238, 150), new Vector2(110, 112)) },
                { ModuleKind.Repair, (new Vector2(322, 158), new Vector2(450, 150)) },
                { ModuleKind.Engine, (new Vector2(280, 232), new Vector2(120, 248)) },
                { ModuleKind.EnergyCell, (new Vector2(250, 176), new Vector2(110, 180)) },
                { ModuleKind.EnergyRegen, (new Vector2(304, 228), new Vector2(450, 248)) },
            };
            // Places one leader line and label per kind that has an anchor. Slot kinds are always
            // drawn, while sub-families appear only when they have tiers.
            foreach (var k in kinds)
            {
                if (!anchors.ContainsKey(k)) continue;
                // A kind that is its own slot is drawn even without tiers, with the enum name as
                // its label.
                if (k != EnergyRules.SlotOf(k) && Tiers(k).Count == 0) continue;
                var anchor = anchors[k];
                var point = anchor.Item1;
                var labelAt = anchor.Item2;
                bool on = k == selectedKind;
                podium.AddLeader(point, labelAt, on);
                var kindTiers = Tiers(k);
                int level = 0;
                foreach (var m in kindTiers) if (Fitted(m.Id, true) > 0) level = Math.Max(level, m.Level);
                // The second line reads a dash without slots, the fitted level when one is fitted,
                // or "empty" otherwise.
                var label = K.Text((kindTiers.Count > 0 ? I18n.Def("modules", kindTiers[0].NameKey) : k.ToString()) + "\n"
                    + (SlotsFor(active, k) <= 0 ? "–" : level > 0 ? I18n.T("shop.moduleLevel", ("level", level)) : I18n.T("shop.slotEmpty")), "d-hp-label");
                if (on) label.AddToClassList("d-hp-label--on");
                // The label is placed on the right side of its point when its position lies to the
                // right, otherwise on the left.
                podium.PlaceLabel(label, labelAt, labelAt.x > point.x);
            }

            // Bar layouts show tiers as cards in the scroll area, and the condition in the loop
            // below skips the path then, so only one of the two appears.
            if (frame.Bar) TierCards(frame.StageHost, tiers, tier);
            var path = In<VisualElement>(K.Box("row-top"), podium.Footer);
            path.style.justifyContent = Justify.Center;
            for (int i = 0; i < tiers.Count && !frame.Bar; ++i)
            {
                var node = tiers[i];
                if (i > 0)
                {
                    var link = In<VisualElement>(K.Box(), path);
                    link.style.width = 40;
                    link.style.height = 2;
                    link.style.marginTop = 17;
                    // A link is fully white when the tier it leads to is owned, and faint
                    // otherwise.
                    link.style.backgroundColor = Owned(node.Id) > 0 ? Color.white : new Color(1f, 1f, 1f, 0.22f);
                }
                bool owned = Owned(node.Id) > 0;
                bool locked = player.Level < node.MinLevel;
                var button = new Button(() =>
                {
                    selected["module:" + selectedKind] = node.Id;
                    Refresh();
                });
                button.RemoveFromClassList("unity-button");
                In(Ui.Cls(button, "d-node"), path);
                button.style.position = Position.Relative;
                button.style.marginLeft = 0;
                var dot = In<VisualElement>(K.Box("d-node__dot"), button);
                bool isSelected = node.Id == tier.Id;
                // The selected state takes precedence over owned and locked for styling; the dot
                // shows a check, a lock or the level number to match.
                if (isSelected) button.AddToClassList("d-node--sel");
                else if (owned) button.AddToClassList("d-node--done");
                else if (locked) button.AddToClassList("d-node--lock");
                if (owned && !isSelected) In(K.Icon("check", 15, Theme.TextInverse), dot);
                else if (locked && !isSelected) In(K.Icon("lock", 14, Theme.TextMuted), dot);
                else In<Label>(K.Text(node.Level.ToString(), "d-node__num"), dot);
                In<Label>(K.Text(I18n.T("shop.moduleLevel", ("level", node.Level)), "d-node__title"), button);
                In<Label>(K.Text(locked ? I18n.T("ui.fromLevel", ("level", node.MinLevel)) : Effect(node), "d-node__sub"), button);
            }

            // Name and level of the picked tier are used both as the heading and as the name sent
            // with every action, so notices name the exact tier.
            var tierName = I18n.Def("modules", tier.NameKey) + " " + I18n.T("shop.moduleLevel", ("level", tier.Level));
            var buy = frame.Buy();
            In<Label>(K.Text(I18n.T("ui.selected"), "c-muted", "t-12", "mb-4"), buy);
            In<Label>(K.Text(tierName, "d-h2"), buy);
            In<Label>(K.Text(Effect(tier), "c-2", "mb-18"), buy);
            // Starts just above zero so the bars never divide by zero when every tier has a bonus
            // of 0.
            double best = 0.0001;
            foreach (var m in tiers) best = Math.Max(best, m.Bonus);
            // Fraction bonuses are shown as percentages with a " %" unit, and the difference is
            // scaled the same way.
            double scale = tier.BonusUnit == BonusUnit.Fraction ? 100 : 1;
            string unit = tier.BonusUnit == BonusUnit.Fraction ? " %" : "";
            In(new CompareRow(I18n.Def("modules", tier.NameKey), "+" + Dec(tier.Bonus * scale) + unit,
                (tier.Bonus - current) * scale, (float)(tier.Bonus / best), (float)(current / best), null), buy);
            int ownedCount = Owned(tier.Id);
            int fittedAll = Fitted(tier.Id, false);
            int fittedHere = Fitted(tier.Id, true);
            In(K.KeyValue(I18n.T("shop.ownedBadge"), ownedCount.ToString()), buy);
            In(K.KeyValue(I18n.T("shop.moduleSlots"), I18n.T("shop.slotsUsed", ("used", used), ("total", slots))), buy);
            var id = tier.Id;
            var actions = In<VisualElement>(K.Box("row", "wrap-row", "mt-12"), buy);
            // Fitting needs a copy not fitted on any ship and a free slot on the active ship. For
            // example, 2 owned with 2 fitted elsewhere offers no fit button.
            if (ownedCount - fittedAll > 0 && used < slots)
                In(Ui.Cls(ActionButton(I18n.T("shop.fit"), () => Send(new ShopAction { Kind = ShopActionKind.FitModule, ModuleId = id }, tierName)), "mr-8"), actions);
            // Unfitting is offered only when this tier is fitted on the active ship, because
            // fittings on other ships are not handled here.
            if (fittedHere > 0)
                In(ActionButton(I18n.T("shop.unfit"), () => Send(new ShopAction { Kind = ShopActionKind.UnfitModule, ModuleId = id }, tierName)), actions);
            // Buying stays possible even when the tier is already owned, since ownership counts
            // are kept per copy.
            PriceBlock(frame, DealOf("module:" + id, PriceRules.Of(tier), tier.Discount), tier.MinLevel, I18n.T("shop.buy"),
                price => Purchase(new ShopAction { Kind = ShopActionKind.BuyModule, ModuleId = id }, tierName, price, tier.MinLevel));
        }

        // Die Stufen als Kartenstreifen, wo die Bühne als Fußleiste läuft.
        void TierCards(VisualElement into, List<ModuleInfo> tiers, ModuleInfo chosen)
        {
            // Each card has the same selection effect as a path node and shows level, owned or
            // locked state, effect or level requirement, the owned count and both prices.
            var player = Session.Player;
            var strip = DeckPage.CardStrip(into, "d-tiers");
            foreach (var t in tiers)
            {
                var info = t;
                bool owned = Owned(t.Id) > 0;
                bool locked = player.Level < t.MinLevel;
                var card = new Button(() =>
                {
                    selected["module:" + selectedKind] = info.Id;
                    Refresh();
                });
                card.RemoveFromClassList("unity-button");
                In(Ui.Cls(card, "d-tier"), strip);
                // Marked by id against the tier Modules resolved, so a stale remembered pick still
                // marks the fallback tier.
                if (t.Id == chosen.Id) card.AddToClassList("d-tier--on");
                var head = In<VisualElement>(K.Box("row"), card);
                In<Label>(K.Text(I18n.T("shop.moduleLevel", ("level", t.Level)), "t-16", "t-medium", "grow"), head);
                if (owned) In(K.Icon("check", 16, Theme.Success), head);
                else if (locked) In(K.Icon("lock", 14, Theme.TextMuted), head);
                In<Label>(K.Text(locked ? I18n.T("ui.fromLevel", ("level", t.MinLevel)) : Effect(t),
                    locked ? "c-muted" : "c-2", "t-12", "wrap", "mt-4"), card);
                In<VisualElement>(K.Spacer(), card);
                var foot = In<VisualElement>(K.Box("row", "mt-4"), card);
                // The owned count is shown only for owned tiers; otherwise a spacer keeps the
                // prices at the right edge.
                if (owned) In<Label>(K.Text(I18n.T("shop.ownedBadge") + " " + Owned(t.Id), "c-muted", "t-12", "grow"), foot);
                else In<VisualElement>(K.Spacer(), foot);
                // Uses the same deal key as the detail price block, so the card and the buy area
                // show the same currency choice.
                var deal = DealOf("module:" + t.Id, PriceRules.Of(t), t.Discount);
                In(PriceUi.Inline(deal.Prices, p => Reachable(deal, p), p => QuoteFor(deal, p).Now), foot);
            }
        }

        /// <summary>
        /// The shared row and detail description that Drones, Designs, Ammo and Abilities fill in
        /// for Simple.
        /// </summary>
        class Item
        {
            public string Id;
            public string Name;
            public string Sub;
            public string Icon;
            public Sprite Sprite;
            public string Group = "";              // Überschrift der Liste bei Waffen und Munition
            public string Badge;                    // kurzer Hinweis in der Zeile
            public Deal Deal;
            public int MinLevel;
            public List<(string, string)> Facts = new List<(string, string)>();
            public List<string> Notes = new List<string>();
            public List<(string, Action, bool)> Actions = new List<(string, Action, bool)>();
            public Action<Podium> Stage;            // baut die Bühne — fehlt sie, malt die Fläche die Zeichnung
            public Action<VisualElement> Controls;  // Wahl unter der Bühne, vor dem Kauf — etwa eine Stückzahl
            public string BuyLabel;                 // die Schaltschrift, wo sie die Preiszeile noch verändert
            public Action<PriceTag> Buy;            // null: als Geschenk, nicht zu kaufen
        }

        /// <summary>
        /// Renders any list of Items: rows with optional group headings, then a detail view with
        /// stage, facts, notes, actions, controls and either a price block or a plain finish.
        /// </summary>
        void Simple(VisualElement body, string key, List<Item> items, string empty)
        {
            var player = Session.Player;
            // An empty list shows only the empty text; no frame is laid out, so no foot bar
            // appears.
            if (items.Count == 0) { In<Label>(K.Empty(empty), body); return; }

            var pick = Selected(key, "");
            // Resolves the shown item: the remembered pick, else the first item that can be
            // bought, else the first item.
            var item = items.Find(i => i.Id == pick)
                ?? items.Find(i => i.Buy != null) ?? items[0];

            var frame = Lay(body);
            var list = frame.List;
            string heading = null;
            foreach (var i in items)
            {
                var entry = i;
                // A heading is drawn each time the group changes between consecutive items, so
                // items of one group must be adjacent. An empty group draws no heading.
                if (i.Group != heading)
                {
                    heading = i.Group;
                    if (!string.IsNullOrEmpty(heading))
                        In<Label>(K.Section(heading, list.childCount == 0), list);
                }
                // Row clicks go through Pick with the list key, which also enters the detail view
                // on phones.
                var row = ListRow(list, i.Id == item.Id && !frame.ListOnly, () => Pick(key, entry.Id));
                if (i.Sprite != null) In<VisualElement>(K.Box("d-li__img"), row).style.backgroundImage = new StyleBackground(i.Sprite);
                else In<VisualElement>(Orb(i.Icon), row);
                var text = In<VisualElement>(K.Col("grow"), row);
                In<Label>(K.Text(i.Name, "d-li__name"), text);
                if (!string.IsNullOrEmpty(i.Sub)) In<Label>(K.Text(i.Sub, "d-li__sub"), text);
                // The row shows the item badge first, then a level warning for buyable items, then
                // the price for the rest that can be bought; gift items without Buy show nothing.
                if (!string.IsNullOrEmpty(i.Badge)) In<Label>(K.Badge(i.Badge, K.BadgeTone.Neutral), row);
                else if (i.Buy != null && player.Level < i.MinLevel) In<Label>(K.Badge(I18n.T("shop.levelBadge", ("level", i.MinLevel)), K.BadgeTone.Warning), row);
                else if (i.Buy != null) RowPrice(row, i.Deal);
            }
            // The phone list page ends here, just as in Ships and Modules.
            if (frame.ListOnly) return;

            var podium = frame.Podium();
            podium.SetTitle(item.Name, item.Sub);
            Titled(podium, item.Name, item.Sub);
            // The stage falls back from the item's own builder to its sprite, and then to an icon
            // emblem.
            if (item.Stage != null) item.Stage(podium);
            else if (item.Sprite != null) podium.SetSprite(item.Sprite, 300, 0.44f);
            else podium.SetEmblem(item.Icon, Theme.Info);

            var buy = frame.Buy();
            // On phones the name is already in the header through Titled, so the selected heading
            // appears only on wider screens.
            if (!Narrow)
            {
                In<Label>(K.Text(I18n.T("ui.selected"), "c-muted", "t-12", "mb-4"), buy);
                In<Label>(K.Text(item.Name, "d-h2", "mb-12"), buy);
            }
            foreach (var f in item.Facts) In(K.KeyValue(f.Item1, f.Item2), buy);
            foreach (var note in item.Notes)
                In<Label>(K.Text(note, "c-muted", "t-12", "wrap", "mt-8"), buy);
            if (item.Actions.Count > 0)
            {
                var row = In<VisualElement>(K.Box("row", "wrap-row", "mt-12"), buy);
                foreach (var a in item.Actions) In(Ui.Cls(ActionButton(a.Item1, a.Item2, a.Item3), "mr-8"), row);
            }
            // Die Wahl vor dem Kauf steht über der Preiszeile und der Leiste.
            if (item.Controls != null) item.Controls(buy);
            // With Buy set the price block ends the area, using BuyLabel when the item has one.
            // Without it, Finish still places the notice and hides or fills the foot.
            if (item.Buy != null)
                PriceBlock(frame, item.Deal, item.MinLevel, item.BuyLabel ?? I18n.T("shop.buy"), item.Buy);
            else Finish(frame, buy, null);
        }

        /// <summary>
        /// Builds one Item per catalogue drone, with its stage figures, counts, slot usage and fit,
        /// unfit and buy actions, and hands the list to Simple.
        /// </summary>
        void Drones(VisualElement body)
        {
            var player = Session.Player;
            var cat = Session.Catalogue;
            var active = ActiveShip();
            // Drone slots come from the active ship type, without refits; without an active ship
            // they are 0.
            int slots = active == null ? 0 : active.DroneSlots;
            // Used counts only drones fitted on the active ship, and is shared by every item
            // below.
            int used = 0;
            foreach (var fd in player.FittedDrones)
                if (fd.ShipTypeId == player.ActiveShipId) used += fd.Count;

            var items = new List<Item>();
            foreach (var d in cat.Drones)
            {
                var drone = d;
                // Owned sums every owned entry, fitted counts fittings on any ship, and inUse
                // counts only those on the active ship.
                int owned = 0, fitted = 0, inUse = 0;
                foreach (var o in player.OwnedDrones) if (o.DroneId == d.Id) owned += o.Count;
                foreach (var fd in player.FittedDrones)
                    if (fd.DroneId == d.Id) { fitted += fd.Count; if (fd.ShipTypeId == player.ActiveShipId) inUse += fd.Count; }
                var id = d.Id;
                var name = I18n.Def("drones", d.NameKey);
                var icon = IconOr(d.Icon, "target");
                // Drones are priced without a discount; null is passed as the discount.
                var it = new Item
                {
                    Id = d.Id, Name = name, Icon = icon, Deal = DealOf("drone:" + d.Id, PriceRules.Of(d), null), MinLevel = d.MinLevel,
                    Sub = I18n.T("shop.droneCore", ("hull", d.Hull), ("damage", d.Damage)),
                    Badge = inUse > 0 ? I18n.T("ui.active") : null,
                    Buy = price => Purchase(new ShopAction { Kind = ShopActionKind.BuyDrone, DroneId = id }, name, price, drone.MinLevel),
                };
                it.Stage = podium => {
                    podium.SetEmblem(icon, Theme.VitalShield);
                    podium.AddFigure(I18n.Number(drone.Hull), "", I18n.T("stationServices.hull"));
                    podium.AddFigure(I18n.Number(drone.Damage), "", I18n.T("ui.shop.drone.damage"));
                    podium.AddFigure(Dec(drone.FireRate, "0.#"), I18n.T("ui.shop.perSecond"), I18n.T("ui.shop.drone.fireRate"));
                    podium.AddFigure(Dec(drone.Range, "0"), "", I18n.T("ui.shop.drone.range"));
                    var footer = ChipRow(podium.Footer);
                    UsageChip(footer, I18n.T("shop.statDroneSlots"), used, slots);
                    if (drone.RespawnSeconds > 0)
                        TextChip(footer, I18n.T("ui.shop.drone.respawn", ("seconds", Dec(drone.RespawnSeconds, "0.#"))));
                };
                it.Facts.Add((I18n.T("shop.ownedBadge"), I18n.T("shop.ownedFitted", ("owned", owned), ("fitted", fitted))));
                it.Facts.Add((I18n.T("shop.statDroneSlots"), I18n.T("ui.ship.slotCount", ("used", used), ("total", slots))));
                it.Notes.Add(I18n.T("ui.shop.drone.note"));
                if (slots <= 0) it.Notes.Add(I18n.T("ui.ship.noDroneSlots"));
                // Fitting needs an unfitted copy and a free slot, the same rule as for modules.
                if (owned - fitted > 0 && used < slots)
                    it.Actions.Add((I18n.T("shop.fit"), () => Send(new ShopAction { Kind = ShopActionKind.FitDrone, DroneId = id }, name), false));
                // Unfit is offered only for drones fitted on the active ship.
                if (inUse > 0)
                    it.Actions.Add((I18n.T("shop.unfit"), () => Send(new ShopAction { Kind = ShopActionKind.UnfitDrone, DroneId = id }, name), false));
                items.Add(it);
            }
            Simple(body, "drones", items, I18n.T("ui.shop.empty.drones"));
        }

        /// <summary>
        /// Builds design Items grouped by ship in catalogue ship order, so Simple's group headings
        /// fall on each ship's name.
        /// </summary>
        void Designs(VisualElement body)
        {
            var player = Session.Player;
            var cat = Session.Catalogue;
            var items = new List<Item>();
            // Going through ships first keeps each ship's designs adjacent, which Simple needs for
            // its headings.
            foreach (var s in cat.Ships)
            {
                var shipName = I18n.Def("ships", s.NameKey);
                bool hasShip = player.OwnedShipIds.Contains(s.Id);
                bool onActive = s.Id == player.ActiveShipId;
                foreach (var d in cat.Designs)
                {
                    if (d.ShipTypeId != s.Id) continue;
                    var design = d;
                    bool owned = player.OwnedDesignIds.Contains(d.Id);
                    // Reward-only designs appear only once owned, and then carry a reward note.
                    if (d.RewardOnly && !owned) continue;
                    // A design counts as active only when it is selected for its own ship type.
                    bool selected = false;
                    foreach (var sel in player.SelectedDesigns)
                        if (sel.DesignId == d.Id && sel.ShipTypeId == d.ShipTypeId) selected = true;
                    var id = d.Id;
                    var name = I18n.Def("designs", d.NameKey);
                    // The sprite is chosen by ship type and design variant, so the list row and
                    // the stage show the design itself.
                    var sprite = Shapes.World(WorldView.ShipSpriteName(d.ShipTypeId, d.Variant));
                    var item = new Item
                    {
                        Id = d.Id, Name = name, Sub = shipName, Group = shipName,
                        Icon = "gem", Sprite = sprite, Deal = DealOf("design:" + d.Id, PriceRules.Of(d), null), MinLevel = d.MinLevel,
                        Badge = selected ? I18n.T("ui.active") : (owned ? I18n.T("ui.owned") : null),
                    };
                    item.Stage = podium => {
                        podium.SetSprite(sprite, 320, 0.44f);
                        Color c, detail;
                        // Both colors are parsed as HTML color strings; when only the main color
                        // parses, it is also used as the detail accent.
                        bool hasColor = ColorUtility.TryParseHtmlString(design.Color, out c);
                        bool hasDetail = ColorUtility.TryParseHtmlString(design.DetailColor, out detail);
                        if (hasColor) podium.SetAccent(c, hasDetail ? detail : c);
                        var footer = ChipRow(podium.Footer);
                        if (hasColor) Swatch(footer, c, I18n.T("ui.shop.design.color"));
                        if (hasDetail) Swatch(footer, detail, I18n.T("ui.shop.design.detail"));
                        TextChip(footer, I18n.T("ui.shop.design.cosmetic"));
                    };
                    if (d.RewardOnly) item.Notes.Add(I18n.T("ui.shop.design.reward"));
                    // Not owned leads to buying, with a note when the ship is missing. Owned leads
                    // to a selected note, a select action on the active ship, or a note saying the
                    // design belongs to another ship.
                    if (!owned)
                    {
                        if (!hasShip) item.Notes.Add(I18n.T("ui.shop.design.shipNotOwned", ("ship", shipName)));
                        item.Buy = price => Purchase(new ShopAction { Kind = ShopActionKind.BuyDesign, DesignId = id }, name, price, design.MinLevel);
                    }
                    else if (selected)
                        item.Notes.Add(I18n.T("ui.shop.design.selected", ("ship", shipName)));
                    else if (onActive)
                        item.Actions.Add((I18n.T("shop.select"), () => Send(new ShopAction { Kind = ShopActionKind.SelectDesign, DesignId = id }, name), true));
                    else
                        item.Notes.Add(I18n.T(hasShip ? "ui.shop.design.otherShip" : "ui.shop.design.shipNotOwned", ("ship", shipName)));
                    items.Add(item);
                }
            }
            Simple(body, "designs", items, I18n.T("ui.shop.empty.designs"));
        }

        // Eine Farbprobe samt Bezeichnung, in den Marken des Chips.
        static void Swatch(VisualElement into, Color color, string label)
        {
            // Styled like the other chips, with a colored square in place of dots.
            var chip = In<VisualElement>(K.Box("d-chip"), into);
            var swatch = In<VisualElement>(K.Box("d-swatch"), chip);
            swatch.style.backgroundColor = color;
            In<Label>(K.Text(label), chip);
        }

        /// <summary>
        /// Ammo grouped by weapon: catalogue weapons first in their order, then any ammo weapon not
        /// listed, each with per-unit pricing and a stack-size chooser.
        /// </summary>
        void Ammo(VisualElement body)
        {
            var cat = Session.Catalogue;
            var items = new List<Item>();

            var ordered = new List<string>();
            // Weapons are taken in catalogue order, and weapons that only appear on ammo are
            // appended after them.
            foreach (var x in cat.Weapons) ordered.Add(x.Id);
            foreach (var a in cat.Ammo) if (!ordered.Contains(a.Weapon)) ordered.Add(a.Weapon);
            foreach (var w in ordered)
            {
                // An ammo weapon missing from the weapon list keeps an empty name, so its rows
                // come without a heading or footer chip.
                var weaponName = "";
                foreach (var x in cat.Weapons) if (x.Id == w) weaponName = I18n.Def("weapons", x.NameKey);
                foreach (var a in cat.Ammo)
                {
                    if (a.Weapon != w) continue;
                    var ammo = a;
                    long held = Session.AmmoCount(a.Id);
                    // A stack size of 0 or less is treated as 1, so the count range stays valid.
                    long max = Math.Max(1, a.StackSize);
                    long stored;
                    // With no stored choice the count defaults to a full stack. A stored value is
                    // clamped again, so a stack size that shrank since still gives a valid count.
                    long count = Math.Min(max, Math.Max(1, ammoCount.TryGetValue(a.Id, out stored) ? stored : max));
                    var prices = PriceRules.Of(a);
                    // The deal is built with the count, so its quote is the total for the stack.
                    var deal = DealOf("ammo:" + a.Id, prices, a.Discount, count);
                    // A separate quote for a single unit, shown as the per-unit fact.
                    var q = QuoteOf(deal.Chosen.Amount, PriceRules.DiscountFor(a.Discount, prices, deal.Chosen));
                    var id = a.Id;
                    var name = I18n.Def("ammo", a.NameKey);
                    var icon = IconOr(a.Icon, "crosshair");
                    // Infinite ammo is never sold; priced ammo without a sale price falls into the
                    // not-for-sale note.
                    bool forSale = !a.Infinite && PriceRules.ForSale(prices);
                    var it = new Item
                    {
                        Id = a.Id, Name = name, Icon = icon, Group = weaponName,
                        Deal = deal, MinLevel = a.MinLevel,
                        Sub = I18n.T("shop.ammoEffect", ("multiplier", Dec(a.DamageMultiplier, "0.0#"))),
                        Badge = a.Infinite ? I18n.T("ui.ship.unlimited") : null,
                    };
                    it.Stage = podium => {
                        podium.SetEmblem(icon, Theme.FxLaserCore);
                        podium.AddFigure("×" + Dec(ammo.DamageMultiplier, "0.0#"), "", I18n.T("ui.shop.ammo.damage"));
                        podium.AddFigure(ammo.Infinite ? "∞" : I18n.Number(held), "", I18n.T("shop.ammoHeld"));
                        if (ammo.Consumption > 0) podium.AddFigure(I18n.Number(ammo.Consumption), "", I18n.T("ui.shop.ammo.consumption"));
                        if (forSale) podium.AddFigure(I18n.Number(max), "", I18n.T("ui.shop.ammo.stack"));
                        if (weaponName.Length > 0) TextChip(ChipRow(podium.Footer), weaponName);
                    };
                    if (forSale)
                    {
                        it.Facts.Add((I18n.T("shop.ammoPerUnit"), I18n.Number(q.Now)));
                        it.Notes.Add(I18n.T("ui.shop.ammo.slotNote"));
                        // The chooser writes to ammoCount and redraws, which builds the deal,
                        // label and purchase again with the new count.
                        it.Controls = buy => AmountControl(buy, id, count, max);
                        it.BuyLabel = I18n.T("shop.buy") + "  ·  " + I18n.Number(count) + " ×";
                        // The count is captured at build time, so a purchase always matches the
                        // count shown on the button.
                        it.Buy = price => Purchase(new ShopAction { Kind = ShopActionKind.BuyAmmo, ItemId = id, Count = count }, I18n.Number(count) + " × " + name, price, ammo.MinLevel);
                    }
                    else it.Notes.Add(I18n.T(a.Infinite ? "ui.shop.ammo.base" : "ui.shop.ammo.notForSale"));
                    items.Add(it);
                }
            }
            Simple(body, "ammo", items, I18n.T("ui.shop.empty.ammo"));
        }

        // Die Stückzahl vor dem Kauf: in Zehnteln des Stapels, höchstens ein voller Stapel.
        void AmountControl(VisualElement buy, string ammoId, long count, long max)
        {
            // The step is a tenth of the stack, at least 1. For example, a stack of 1000 gives
            // 100, and a stack of 5 gives 1.
            long step = Math.Max(1L, max / 10);
            // Every change is clamped into 1 to the stack size before the redraw.
            Action<long> set = value => {
                ammoCount[ammoId] = Math.Min(max, Math.Max(1, value));
                Refresh();
            };
            var row = In<VisualElement>(K.Box("row", "mt-12"), buy);
            In<Label>(K.Text(I18n.T("ui.shop.ammo.amount"), "c-2", "t-14", "grow"), row).style.flexShrink = 1;
            // Minus snaps down to the step grid. With step 100, a count of 250 goes to 200 and a
            // count of 300 also goes to 200.
            In(K.Button("", () => set(count % step == 0 ? count - step : count - count % step), K.Tone.Secondary, K.Size.S, "minus"), row).SetEnabled(count > 1);
            In<Label>(K.Text(I18n.Number(count), "d-amount"), row);
            // Plus snaps up to the next step. With step 100, a count of 250 goes to 300, and a
            // result above the stack size is clamped back to max.
            In(K.Button("", () => set(count - count % step + step), K.Tone.Secondary, K.Size.S, "plus"), row).SetEnabled(count < max);
            In(Ui.Cls(K.Button(I18n.T("ui.shop.ammo.max"), () => set(max), K.Tone.Ghost, K.Size.S), "ml-8"), row).SetEnabled(count < max);
        }

        /// <summary>
        /// Returns value, unit and caption for an ability's stage figure. Evasion is a fraction
        /// shown as a percentage, so a magnitude of 0.25 reads "−25" with "%".
        /// </summary>
        static (string, string, string) Magnitude(AbilityInfo a)
        {
            switch (a.Kind)
            {
            case "speed_boost":     return ("×" + Dec(a.Magnitude, "0.##"), "", I18n.T("ui.shop.ability.speed"));
            case "repair":          return ("+" + Dec(a.Magnitude, "0"), "", I18n.T("stationServices.hull"));
            case "shield_buildup":  return ("+" + Dec(a.Magnitude, "0"), "", I18n.T("stationServices.shield"));
            // The minus sign here is a typographic minus, matching the × used for the speed
            // figure.
            case "evasion":         return ("−" + Dec(a.Magnitude * 100.0, "0.#"), "%", I18n.T("ui.shop.ability.damageTaken"));
            default:                return ("?", "", I18n.T("ui.shop.ability.unknownKind"));
            }
        }

        /// <summary>
        /// Builds ability Items with stage figures for magnitude, duration, cooldown and energy,
        /// and either buy, equip or unequip depending on ownership.
        /// </summary>
        void Abilities(VisualElement body)
        {
            var player = Session.Player;
            var cat = Session.Catalogue;
            var items = new List<Item>();
            foreach (var abl in cat.Abilities)
            {
                var ability = abl;
                // Only one ability is equipped at a time, as EquippedAbilityId holds a single id.
                bool owned = player.OwnedAbilityIds.Contains(abl.Id);
                bool equipped = player.EquippedAbilityId == abl.Id;
                var id = abl.Id;
                var name = I18n.Def("abilities", abl.NameKey);
                var icon = IconOr(abl.Icon, "zap");
                var effect = I18n.Def("abilityEffects", abl.EffectKey);
                var it = new Item
                {
                    Id = abl.Id, Name = name, Icon = icon, Deal = DealOf("ability:" + abl.Id, PriceRules.Of(abl), null), MinLevel = abl.MinLevel,
                    Sub = effect,
                    Badge = equipped ? I18n.T("ui.active") : (owned ? I18n.T("ui.owned") : null),
                };
                it.Stage = podium => {
                    podium.SetEmblem(icon, Theme.VitalEnergy);
                    var value = Magnitude(ability);
                    podium.AddFigure(value.Item1, value.Item2, value.Item3);
                    if (ability.DurationSeconds > 0)
                        podium.AddFigure(Dec(ability.DurationSeconds, "0.#"), I18n.T("ui.shop.seconds"), I18n.T("ui.shop.ability.duration"));
                    else podium.AddFigure(I18n.T("ui.shop.ability.instant"), "", I18n.T("ui.shop.ability.duration"));
                    podium.AddFigure(Dec(ability.CooldownSeconds, "0.#"), I18n.T("ui.shop.seconds"), I18n.T("ui.shop.ability.cooldown"));
                    podium.AddFigure(Dec(ability.EnergyCost, "0.#"), "", I18n.T("hud.energy"));
                };
                it.Notes.Add(I18n.T("ui.shop.ability.note"));
                // An unowned ability can be bought, the equipped one can be unequipped, and any
                // other owned ability can be equipped.
                if (!owned) it.Buy = price => Purchase(new ShopAction { Kind = ShopActionKind.BuyAbility, AbilityId = id }, name, price, ability.MinLevel);
                else if (equipped)
                    it.Actions.Add((I18n.T("ability.unequip"), () => Send(new ShopAction { Kind = ShopActionKind.UnequipAbility }, name), false));
                else
                    it.Actions.Add((I18n.T("ability.equip"), () => Send(new ShopAction { Kind = ShopActionKind.EquipAbility, AbilityId = id }, name), true));
                items.Add(it);
            }
            Simple(body, "abilities", items, I18n.T("ui.shop.empty.abilities"));
        }

        /// <summary>
        /// Returns an empty name for an unknown or empty package id, so the status line still
        /// builds.
        /// </summary>
        string PackageName(string packageId)
        {
            foreach (var p in Session.Catalogue.PremiumPackages)
                if (p.Id == packageId) return I18n.Def("premiumPackages", p.NameKey);
            return "";
        }

        /// <summary>
        /// Formats the catalogue price for non-store channels; store channels use the price
        /// reported by the store instead.
        /// </summary>
        static string PriceLabel(PremiumPackage p) { return Money(p.PriceAmount, p.PriceCurrency); }

        static string Money(long cents, string currency)
        {
            // Die Währung bestimmt das Zeichen — erfunden wird keines; ein
            // unbekannter Code steht offen hinter dem Betrag.
            string number = (cents / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
            // Only the decimal separator changes for German. For example, 499 cents in EUR gives
            // "4,99 €" there and "4.99 €" otherwise.
            if (I18n.Locale == "de") number = number.Replace('.', ',');
            switch (currency)
            {
                case "EUR": return number + " €";
                case "USD": return "$" + number;
                default: return number + " " + currency;
            }
        }

        /// <summary>
        /// Premium tab body: with packages closed only the exchange or an empty note; otherwise
        /// intro, store warnings, purchase status, a card per offered package, store restore, and
        /// the exchange at the end.
        /// </summary>
        void Premium(VisualElement body, bool packagesOpen)
        {
            // Store channels use store prices and availability, and have the restore row.
            bool store = purchases.Channel == PurchaseChannel.Store;
            var column = In<ScrollView>(K.Scroll(), body).contentContainer;
            // Die Umrechnung teilt sich den Reiter mit den Paketen; ohne einen Kurs
            // wäre sie nicht bezahlbar und hätte hier nichts, wohin sie führt.
            bool exchangeOpen = PriceRules.Exchange(Session.Catalogue, Session.Player) != null;
            // Closed packages with an exchange rate show only the exchange, without its section
            // heading since nothing precedes it.
            if (!packagesOpen)
            {
                if (exchangeOpen) Exchange(column, false);
                else In<Label>(K.Empty(I18n.T("ui.shop.premium.none")), column);
                return;
            }
            In<Label>(K.Text(I18n.T("shop.premiumPageIntro"), "c-2", "wrap", "mb-18"), column);
            // A warning is shown when the store channel is in use but the store is not available.
            if (store && !purchases.StoreAvailable)
                In<VisualElement>(Ui.Cls(K.Notice(K.NoticeTone.Warning, I18n.T("ui.shop.premium.noStoreTitle"), I18n.T("ui.shop.premium.noStore")), "mb-12"), column);
            PurchaseStatus(column);

            // Only packages the purchases object offers on this channel are listed, sorted by
            // their Order.
            var offered = new List<PremiumPackage>();
            foreach (var pp in Session.Catalogue.PremiumPackages)
                if (purchases.Offered(pp)) offered.Add(pp);
            offered.Sort((a, b) => a.Order.CompareTo(b.Order));
            // With no package offered, the empty note still leaves room for the exchange below.
            if (offered.Count == 0) { In<Label>(K.Empty(I18n.T("ui.shop.premium.none")), column); if (exchangeOpen) Exchange(column, true); return; }

            // While any purchase waits for confirmation, every other package's buy button is
            // disabled as well.
            bool confirming = purchases.Phase == PurchasePhase.AwaitingConfirmation;
            var grid = In<VisualElement>(K.Box("d-grid"), column);
            foreach (var p in offered)
            {
                var package = p;
                var card = In<VisualElement>(K.Card(), grid);
                In<VisualElement>(K.Icon("gem", 30, Theme.ValuePremium), card);
                In<Label>(K.Text(I18n.Def("premiumPackages", p.NameKey), "t-18", "t-medium", "mt-12"), card);
                In<Label>(K.Text(I18n.T("shop.pricePremium", ("amount", I18n.Number(p.Amount))), "c-premium", "mt-4"), card);
                var pricing = store ? purchases.StorePrice(p) : PriceLabel(p);
                In<Label>(K.Text(pricing.Length > 0 ? pricing : "–", "t-24", "t-light", "mt-12", "mb-12"), card);
                // Busy marks the package the current purchase belongs to; only that card shows the
                // phase-specific state.
                bool busy = purchases.PackageId == p.Id;
                Button action;
                // The button state in order: store missing, products not loaded, then this package
                // starting, in the store dialog, or waiting; otherwise a buy button that is
                // enabled only when no purchase is busy or confirming.
                if (store && !purchases.StoreAvailable)
                    action = Disabled(I18n.T("ui.shop.premium.notInBuild"));
                else if (store && !purchases.ProductsReady)
                    action = Disabled(I18n.T("ui.shop.premium.storeLoading"));
                else if (busy && purchases.Phase == PurchasePhase.Starting)
                    action = Disabled(I18n.T("shop.packagePending"));
                else if (busy && purchases.Phase == PurchasePhase.StoreDialog)
                    action = Disabled(I18n.T("ui.shop.premium.storeOpen"));
                else if (busy && (confirming || purchases.Phase == PurchasePhase.Verifying))
                    action = Disabled(I18n.T("ui.shop.premium.waitingShort"));
                else
                {
                    // The package is captured per card, so each card buys its own package.
                    action = K.Button(I18n.T("shop.buyPackage"), () => purchases.Buy(package), K.Tone.Primary);
                    action.SetEnabled(!purchases.Busy && !confirming);
                }
                In(action, card);
            }
            // Restoring is offered only on store channels, and only once the store and its
            // products are ready and no purchase is busy.
            if (store)
            {
                var row = In<VisualElement>(K.Box("row", "mt-12"), column);
                In<Label>(K.Text(I18n.T("ui.shop.premium.restoreHint"),
                    "c-muted", "t-12", "wrap", "grow", "mr-8"), row);
                var restore = K.Button(I18n.T("ui.shop.premium.restore"), () => purchases.Restore(true), K.Tone.Secondary, K.Size.S);
                restore.SetEnabled(purchases.StoreAvailable && purchases.ProductsReady && !purchases.Busy);
                In(restore, row);
            }
            // The exchange follows the packages under its own heading.
            if (exchangeOpen) Exchange(column, true);
        }

        // Weiter unten in derselben Spalte, von seiner eigenen Überschrift geführt.
        void Exchange(VisualElement column, bool heading)
        {
            // The heading is given when the card follows packages; standalone it comes without
            // one.
            if (heading) In<Label>(K.Section(I18n.T("ui.prices.exchange.section")), column);
            // The card is redrawn before being added, so it shows the current balance and rate.
            exchange.Refresh();
            In(exchange.Root, column);
        }

        /// <summary>
        /// A secondary button with no action, disabled so the label reads as a state.
        /// </summary>
        static Button Disabled(string label)
        {
            var button = K.Button(label, null, K.Tone.Secondary);
            button.SetEnabled(false);
            return button;
        }

        // Der Stand des letzten Kaufs, in den vorhandenen Tönen der Hinweise.
        void PurchaseStatus(VisualElement into)
        {
            // The status notice for the current purchase phase, with its own actions. Phases
            // without a case, such as no purchase running, add nothing.
            var packageName = PackageName(purchases.PackageId);
            VisualElement line = null;
            switch (purchases.Phase)
            {
            case PurchasePhase.Starting:
                line = K.Notice(K.NoticeTone.Info, I18n.T("shop.packagePending"), null);
                break;
            case PurchasePhase.AwaitingConfirmation:
                // WebGL gets its own waiting text; every other platform shares the desktop text.
                var waiting = I18n.T(Application.platform == RuntimePlatform.WebGLPlayer
                    ? "ui.shop.premium.waitingWeb" : "ui.shop.premium.waitingDesktop");
                // After more than 180 seconds of waiting, an extra line is added to the text.
                if (purchases.WaitingSeconds > 180)
                    waiting += "\n" + I18n.T("ui.shop.premium.waitingLong");
                line = K.Notice(K.NoticeTone.Info, I18n.T("ui.shop.premium.waitingTitle", ("name", packageName)), waiting);
                var row = In<VisualElement>(K.Box("row", "no-shrink", "ml-12"), line);
                // Reopening the browser is offered only when a URL was opened for this purchase.
                if (purchases.OpenedUrl.Length > 0)
                    In(Ui.Cls(K.Button(I18n.T("ui.shop.premium.reopen"), purchases.ReopenBrowser, K.Tone.Secondary, K.Size.S), "mr-8"), row);
                In(K.Button(I18n.T("ui.shop.premium.dismiss"), purchases.Dismiss, K.Tone.Ghost, K.Size.S), row);
                break;
            case PurchasePhase.StoreDialog:
                line = K.Notice(K.NoticeTone.Info, I18n.T("ui.shop.premium.storeOpen"), null);
                break;
            case PurchasePhase.Verifying:
                var wait = I18n.T("ui.shop.premium.verifying");
                // With an error code, verification is shown as retrying, with the seconds until
                // the next attempt rounded up, and the tone becomes a warning.
                if (purchases.ErrorCode.Length > 0)
                {
                    wait = ErrorText(purchases.ErrorCode) + " " + I18n.T("ui.shop.premium.retrying");
                    // Rounding up keeps a remaining 0.2 seconds from showing as 0; the retry time
                    // is shown only while it is positive.
                    int seconds = Mathf.CeilToInt(purchases.RetryIn);
                    if (seconds > 0) wait += " " + I18n.T("ui.shop.premium.retryIn", ("seconds", seconds));
                }
                line = K.Notice(purchases.ErrorCode.Length > 0 ? K.NoticeTone.Warning : K.NoticeTone.Info,
                    I18n.T("ui.shop.premium.verifyingTitle"), wait);
                break;
            case PurchasePhase.Deferred:
                line = K.Notice(K.NoticeTone.Info, I18n.T("ui.shop.premium.deferredTitle"), I18n.T("ui.shop.premium.deferred"));
                In(Ui.Cls(K.Button(I18n.T("ui.shop.premium.dismiss"), purchases.Dismiss, K.Tone.Ghost, K.Size.S), "no-shrink", "ml-12"), line);
                break;
            case PurchasePhase.Credited:
                var message = purchases.CreditedAmount > 0
                    ? I18n.T("ui.shop.premium.creditedAmount", ("amount", I18n.Number(purchases.CreditedAmount)),
                        ("balance", I18n.Number(Session.Player.PremiumCurrency)))
                    : I18n.T("ui.shop.premium.creditedBalance", ("balance", I18n.Number(Session.Player.PremiumCurrency)));
                line = K.Notice(K.NoticeTone.Success, I18n.T("ui.shop.premium.creditedTitle"), message);
                In(Ui.Cls(K.Button(I18n.T("ui.shop.premium.dismiss"), purchases.Dismiss, K.Tone.Ghost, K.Size.S), "no-shrink", "ml-12"), line);
                break;
            case PurchasePhase.Failed:
                var why = ErrorText(purchases.ErrorCode);
                // Support need takes precedence. Otherwise store failures other than a store error
                // or a missing store add a note that the receipt is kept.
                if (purchases.NeedsSupport)
                    why += "\n" + I18n.T("ui.shop.premium.support");
                else if (purchases.Channel == PurchaseChannel.Store && purchases.ErrorCode != "STORE_FAILED"
                    && purchases.ErrorCode != "STORE_UNAVAILABLE")
                    why += "\n" + I18n.T("ui.shop.premium.receiptKept");
                line = K.Notice(K.NoticeTone.Danger, I18n.T("ui.shop.premium.failedTitle"), why);
                var actions = In<VisualElement>(K.Box("row", "no-shrink", "ml-12"), line);
                // For an unverified email, a button opens the options page of the deck next to the
                // dismiss button.
                if (purchases.ErrorCode == "EMAIL_NOT_VERIFIED")
                    In(Ui.Cls(K.Button(I18n.T("ui.shop.premium.toAccount"),
                        () => App.Deck.Open("options"), K.Tone.Secondary, K.Size.S), "mr-8"), actions);
                In(K.Button(I18n.T("ui.shop.premium.dismiss"), purchases.Dismiss, K.Tone.Ghost, K.Size.S), actions);
                break;
            }
            // Only phases with a notice reach the column, each with a bottom margin.
            if (line != null) In(Ui.Cls(line, "mb-12"), into);
        }

        /// <summary>
        /// Maps purchase error codes to texts: store and network errors get their own strings, and
        /// every other code goes to I18n.ApiError.
        /// </summary>
        static string ErrorText(string code)
        {
            switch (code)
            {
                // Eigene Texte, die der Katalog nicht hat.
                case "STORE_UNAVAILABLE": return I18n.T("ui.shop.premium.storeUnavailable");
                case "STORE_FAILED": return I18n.T("ui.shop.premium.storeFailed");
                // Die Fehlermeldung des Systems, wenn das Gerät nicht durchkommt —
                // sonst käme der rohe Satz unverändert in der Oberfläche an.
                case "NETWORK_ERROR": return I18n.T("ui.shop.premium.network");
                // Unknown codes, including empty ones, are left to the API error table.
                default: return I18n.ApiError(code);
            }
        }
    }
}
