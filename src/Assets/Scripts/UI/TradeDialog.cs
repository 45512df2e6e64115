/*
 * Lets the player propose a trade to a targeted entity, then mirrors the server's TradeState for
 * that trade. OnMessage stores each incoming state and builds the edit fields once, when a trade
 * starts. It drops the state when the matching TradeEnded arrives, and the session's logout hook
 * drops it too. Update redraws the title, status, both offers and the visible controls from the
 * stored state, and hides the dialog when there is none. Player actions go out as TradeAction
 * messages tagged with the state's SessionId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>Player-to-player trade: proposes a trade to the target and follows the server's
    /// <c>TradeState</c> until the trade ends: both offers, the own offer of money and held goods, confirm and cancel.</summary>
    public class TradeDialog
    {
        readonly GameSession session;
        readonly Label title;
        readonly Label status;
        readonly Label mineOffer;
        readonly Label theirOffer;
        /// <summary>
        /// Build replaces this field each time a trade opens, because it clears the row that holds
        /// it.
        /// </summary>
        KInput money;
        readonly VisualElement goods;
        /// <summary>
        /// Each entry pairs a good's amount field with its id and a selector that picks which list
        /// of the offer (resources, ammo or modules) the good is added to.
        /// </summary>
        readonly List<(KInput input, string id, Func<TradeOffer, IList<TradeOfferItem>> list)> items = new List<(KInput, string, Func<TradeOffer, IList<TradeOfferItem>>)>();
        readonly VisualElement edit;
        readonly VisualElement actions;
        Button accept;
        Button confirm;
        /// <summary>
        /// Null means no trade is open. IsOpen, Act, Offer and Update all test this field.
        /// </summary>
        TradeState state;

        public VisualElement Root { get; }
        public bool IsOpen => state != null;

        public TradeDialog(GameSession session, SelbevanApp app)
        {
            this.session = session;
            Root = Ui.Dialog("trade", out VisualElement panel);
            title = Ui.In(K.Text("", "t-18", "t-medium", "mb-8"), panel);
            status = Ui.In(K.Text("", "c-2", "wrap", "mb-12"), panel);
            mineOffer = Ui.In(K.Text("", "t-13", "wrap", "mb-4"), panel);
            theirOffer = Ui.In(K.Text("", "t-13", "wrap", "mb-8"), panel);
            goods = Ui.In(K.Box("wrap-row"), panel);
            edit = Ui.In(K.Box("row", "mb-12"), panel);
            actions = Ui.In(K.Box("row"), panel);
            session.MessageReceived += OnMessage;
            // Dropping the state on logout is enough; the next Update hides the dialog.
            session.PhaseChanged += () => { if (session.Phase == SessionPhase.LoggedOut) state = null; };
            Ui.Show(Root, false);
        }

        /// <summary>Proposes a trade to the player flying the entity <paramref name="targetEntityId"/>.</summary>
        public void Request(ulong targetEntityId)
        {
            // An entity id of 0, or an entity with no known player identity, gets an error notice.
            // The proposal itself names the partner, not the entity.
            if (targetEntityId == 0 || !session.Identities.TryGetValue(targetEntityId, out PlayerIdentity identity))
            {
                session.Notify(I18n.T("ui.trade.noPlayer"), true);
                return;
            }
            session.Send(new ClientMessage { TradeAction = new TradeAction { Kind = TradeActionKind.Propose, PartnerName = identity.Name } });
        }

        void Act(TradeActionKind kind)
        {
            if (state == null) return;
            session.Send(new ClientMessage { TradeAction = new TradeAction { Kind = kind, SessionId = state.SessionId } });
        }

        /// <summary>Puts the money and goods typed in as the own offer.</summary>
        void Offer()
        {
            if (state == null) return;
            // Every field is parsed and marked before anything is sent, so the player sees all the
            // bad fields at once.
            bool ok = Amount(money, out long amount);
            var offer = new TradeOffer { Money = amount };
            foreach ((KInput input, string id, Func<TradeOffer, IList<TradeOfferItem>> list) in items)
            {
                // The &= operator does not short-circuit, so Amount still runs and sets its error
                // on each later field after an earlier one fails.
                ok &= Amount(input, out long count);
                // Goods left empty or at 0 are left out of the offer.
                if (count > 0) list(offer).Add(new TradeOfferItem { ItemId = id, Amount = count });
            }
            // A single bad field, such as "abc" or "-3", blocks the whole update.
            if (!ok) return;
            session.Send(new ClientMessage { TradeAction = new TradeAction
            {
                Kind = TradeActionKind.UpdateOffer, SessionId = state.SessionId, Offer = offer
            } });
        }

        /// <summary>The whole number in an amount field, empty as 0; the field says so when it holds something else.</summary>
        static bool Amount(KInput input, out long amount)
        {
            string text = input.Value.Trim();
            amount = 0;
            // && binds tighter than ||. So "" passes as 0, "abc" fails the parse, and "-5" parses
            // but fails the sign check.
            bool ok = text.Length == 0 || long.TryParse(text, out amount) && amount >= 0;
            input.SetError(ok ? null : I18n.T("ui.trade.badAmount"));
            return ok;
        }

        /// <summary>When a trade opens: the fields and buttons in the current language, and an amount field for each
        /// good the player holds: resources, ammo and the modules not fitted.</summary>
        void Build()
        {
            edit.Clear();
            money = Ui.In(Ui.Cls(K.Input(I18n.T("ui.trade.money"), false, 12), "grow", "mr-8"), edit);
            money.OnSubmit(Offer);
            Ui.In(K.Button(I18n.T("ui.trade.update"), Offer, K.Tone.Secondary, K.Size.M), edit);
            actions.Clear();
            accept = Ui.In(Ui.Cls(K.Button(I18n.T("ui.trade.accept"), () => Act(TradeActionKind.Accept), K.Tone.Primary, K.Size.M), "mr-8"), actions);
            confirm = Ui.In(Ui.Cls(K.Button(I18n.T("ui.trade.confirm"), () => Act(TradeActionKind.Confirm), K.Tone.Primary, K.Size.M), "mr-8"), actions);
            Ui.In(K.Button(I18n.T("ui.trade.cancel"), () => Act(TradeActionKind.Cancel), K.Tone.Secondary, K.Size.M), actions);
            goods.Clear();
            // Items is cleared together with goods, so no stale field stays linked to a good.
            items.Clear();
            PlayerState player = session.Player;
            // With no player state, only the money field is offered.
            if (player == null) return;
            foreach (CargoHolding held in player.Cargo) Good(held.ResourceId, held.Count, o => o.Resources);
            // For modules, the amount offered is the owned count minus all fitted copies. For
            // example, 3 owned with 2 fitted gives one field for 1, and all 3 fitted gives 0,
            // which Good skips.
            foreach (AmmoHolding held in player.Ammo) Good(held.ItemId, held.Count, o => o.Ammo);
            foreach (OwnedModule held in player.OwnedModules)
                Good(held.ModuleId, held.Count - player.FittedModules.Where(f => f.ModuleId == held.ModuleId).Sum(f => f.Count), o => o.Modules);
        }

        void Good(string id, long held, Func<TradeOffer, IList<TradeOfferItem>> list)
        {
            // Goods the player does not hold get no field.
            if (held <= 0) return;
            items.Add((Ui.In(Ui.Cls(K.Input(held + " × " + session.NameOf(id), false, 12), "mr-8", "mb-4"), goods), id, list));
        }

        /// <summary>An offer as text: money and items, or "nothing".</summary>
        string Describe(TradeOffer offer)
        {
            var parts = new List<string>();
            // Money of 0 is not listed.
            if (offer != null && offer.Money > 0) parts.Add(I18n.T("ui.trade.moneyAmount", ("amount", I18n.Number(offer.Money))));
            if (offer != null)
                foreach (TradeOfferItem item in offer.Resources.Concat(offer.Ammo).Concat(offer.Modules))
                    parts.Add(item.Amount + " × " + session.NameOf(item.ItemId));
            // With no money and no items, or a null offer, the text is the translated "nothing".
            return parts.Count > 0 ? string.Join(", ", parts) : I18n.T("ui.trade.nothing");
        }

        void OnMessage(ServerMessage message)
        {
            switch (message.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.TradeState:
                    // Build runs only on the first state of a trade, so amounts typed in survive
                    // later state updates.
                    if (state == null) Build();
                    state = message.TradeState;
                    break;
                case ServerMessage.PayloadOneofCase.TradeEnded:
                    // An end for some other session id is ignored.
                    if (state == null || state.SessionId != message.TradeEnded.SessionId) break;
                    state = null;
                    Ui.Show(Root, false);
                    // Only the reason "completed" gets the success text; any other reason reads as
                    // ended.
                    session.Notify(I18n.T(message.TradeEnded.Reason == "completed" ? "ui.trade.done" : "ui.trade.ended"), false);
                    break;
                case ServerMessage.PayloadOneofCase.TradeActionResult:
                    // An empty reason means the action succeeded, so no notice is shown.
                    if (message.TradeActionResult.Reason.Length > 0)
                        session.Notify(I18n.ApiError(message.TradeActionResult.Reason), true);
                    break;
            }
        }

        public void Update()
        {
            // Visibility follows the stored state on every call, so a state set or cleared by
            // OnMessage shows up here.
            Ui.Show(Root, state != null);
            if (state == null) return;
            // The other side's name depends on whether this player started the trade.
            string partner = state.YouAreInitiator ? state.PartnerName : state.InitiatorName;
            title.text = I18n.T("ui.trade.with", ("name", partner));
            bool pending = state.Status == TradeStatus.Pending;
            bool mine = state.YouAreInitiator ? state.InitiatorConfirmed : state.PartnerConfirmed;
            // While the trade is pending, the initiator is told they are waiting and the partner
            // that they are invited. Once it is open, the status shows whether this side has
            // confirmed.
            status.text = I18n.T(pending ? (state.YouAreInitiator ? "ui.trade.waiting" : "ui.trade.invited")
                : mine ? "ui.trade.confirmed" : "ui.trade.open");
            // Only the invited partner can accept, and only while the trade is pending.
            Ui.Show(accept, pending && !state.YouAreInitiator);
            // Confirm shows once the trade is open and hides after this side confirms. Editing and
            // goods appear only after acceptance.
            Ui.Show(confirm, !pending && !mine);
            Ui.Show(edit, !pending);
            Ui.Show(goods, !pending);
            mineOffer.text = I18n.T("ui.trade.yourOffer", ("offer", Describe(state.YouAreInitiator ? state.InitiatorOffer : state.PartnerOffer)));
            theirOffer.text = I18n.T("ui.trade.theirOffer", ("name", partner),
                ("offer", Describe(state.YouAreInitiator ? state.PartnerOffer : state.InitiatorOffer)));
        }
    }
}
