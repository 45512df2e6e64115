// Stand-in for the game's server: trades between two pilots (TradeAction → TradeState, TradeEnded,
// TradeActionResult), and Nova, a client-less pilot parked in the first sector who trades back.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        /// <summary>One trade: who proposed it, to whom, both offers and both confirmations.</summary>
        sealed class Deal
        {
            public long Id;
            public Pilot Initiator, Partner;
            public bool Open, InitiatorConfirmed, PartnerConfirmed;
            public TradeOffer InitiatorOffer = new TradeOffer(), PartnerOffer = new TradeOffer();
        }

        readonly List<Deal> deals = new List<Deal>();
        readonly List<Pilot> bots = new List<Pilot>();
        long nextDealId = 1;

        /// <summary>The pilot without a client: a ship of no faction beside the first sector's spawn that
        /// accepts every trade, offers 100 money and confirms once the other side has.</summary>
        void SeatBots()
        {
            Sector sector = sectors[0];
            Pilot bot = NewPilot(new Account { Id = -1, Username = "nova", DisplayName = "Nova" });
            bot.Sector = sector;
            bot.Ship.X = bot.Ship.TargetX = sector.PlayerSpawns[0].X - 200;
            bot.Ship.Y = bot.Ship.TargetY = sector.PlayerSpawns[0].Y;
            sector.Bodies[bot.Ship.Id] = bot.Ship;
            bots.Add(bot);
        }

        void Trade(Pilot pilot, TradeAction action)
        {
            Deal deal = deals.FirstOrDefault(d => d.Id == action.SessionId && (d.Initiator == pilot || d.Partner == pilot));
            string reason = action.Kind == TradeActionKind.Propose ? Propose(pilot, action.PartnerName, out deal)
                : deal == null ? "trade_not_found"
                : Act(deal, pilot, action);
            pilot.Link.Send(new ServerMessage { TradeActionResult = new TradeActionResult
            {
                Kind = action.Kind, Reason = reason, SessionId = deal?.Id ?? 0
            } });
        }

        string Propose(Pilot pilot, string name, out Deal deal)
        {
            deal = null;
            Pilot partner = PilotOf(name);
            if (partner == null || partner.Sector != pilot.Sector || !pilot.Sector.Bodies.ContainsKey(partner.Ship.Id)) return "player_not_found";
            if (partner == pilot) return "trade_self";
            if (deals.Any(d => d.Initiator == partner || d.Partner == partner)) return "partner_busy";
            foreach (Deal old in deals.Where(d => d.Initiator == pilot || d.Partner == pilot).ToList()) End(old, "cancelled");
            deal = new Deal { Id = nextDealId++, Initiator = pilot, Partner = partner };
            deals.Add(deal);
            if (bots.Contains(partner))
            {
                deal.Open = true;
                deal.PartnerOffer.Money = 100;
            }
            Tell(deal);
            return "";
        }

        string Act(Deal deal, Pilot pilot, TradeAction action)
        {
            bool initiator = deal.Initiator == pilot;
            switch (action.Kind)
            {
                case TradeActionKind.Accept:
                    if (initiator || deal.Open) return "invalid_action";
                    deal.Open = true;
                    break;
                case TradeActionKind.UpdateOffer:
                    TradeOffer offer = action.Offer ?? new TradeOffer();
                    if (!deal.Open) return "invalid_action";
                    if (offer.Money < 0 || offer.Money > pilot.State.Money
                        || Goods(offer).Any(g => g.item.Amount < 0 || g.item.Amount > Held(pilot.State, g.kind, g.item.ItemId)))
                        return "not_enough";
                    if (initiator) deal.InitiatorOffer = offer;
                    else deal.PartnerOffer = offer;
                    deal.InitiatorConfirmed = deal.PartnerConfirmed = false;
                    break;
                case TradeActionKind.Confirm:
                    if (!deal.Open) return "invalid_action";
                    if (initiator) deal.InitiatorConfirmed = true;
                    else deal.PartnerConfirmed = true;
                    if (bots.Contains(deal.Partner)) deal.PartnerConfirmed = true;
                    if (deal.InitiatorConfirmed && deal.PartnerConfirmed)
                    {
                        Exchange(deal);
                        End(deal, "completed");
                        return "";
                    }
                    break;
                case TradeActionKind.Cancel:
                    End(deal, "cancelled");
                    return "";
                default:
                    return "invalid_action";
            }
            Tell(deal);
            return "";
        }

        /// <summary>Both offers change hands, as far as each side still holds what it offered.</summary>
        void Exchange(Deal deal)
        {
            Give(deal.Initiator, deal.Partner, deal.InitiatorOffer);
            Give(deal.Partner, deal.Initiator, deal.PartnerOffer);
        }

        void Give(Pilot from, Pilot to, TradeOffer offer)
        {
            long money = Math.Min(offer.Money, from.State.Money);
            from.State.Money -= money;
            to.State.Money += money;
            foreach ((int kind, TradeOfferItem item) in Goods(offer))
            {
                long amount = Math.Min(item.Amount, Held(from.State, kind, item.ItemId));
                if (amount <= 0) continue;
                Add(from.State, kind, item.ItemId, -amount);
                Add(to.State, kind, item.ItemId, amount);
            }
            SendState(from);
            SendState(to);
        }

        /// <summary>Every item of an offer with its kind: 0 resources, 1 ammo, 2 modules.</summary>
        static IEnumerable<(int kind, TradeOfferItem item)> Goods(TradeOffer offer) => offer.Resources.Select(i => (0, i))
            .Concat(offer.Ammo.Select(i => (1, i))).Concat(offer.Modules.Select(i => (2, i)));

        /// <summary>How many of an item the pilot can give: in the hold, of the ammo, or of the modules not fitted.</summary>
        static long Held(PlayerState state, int kind, string id) =>
            kind == 0 ? state.Cargo.FirstOrDefault(h => h.ResourceId == id)?.Count ?? 0
            : kind == 1 ? state.Ammo.FirstOrDefault(h => h.ItemId == id)?.Count ?? 0
            : (state.OwnedModules.FirstOrDefault(o => o.ModuleId == id)?.Count ?? 0) - state.FittedModules.Where(f => f.ModuleId == id).Sum(f => f.Count);

        static void Add(PlayerState state, int kind, string id, long amount)
        {
            if (kind == 0) AddCargo(state, id, amount);
            else if (kind == 1) AddAmmo(state, id, amount);
            else Own(state, id, (int)amount);
        }

        void End(Deal deal, string reason)
        {
            deals.Remove(deal);
            foreach (Pilot side in new[] { deal.Initiator, deal.Partner })
                side.Link?.Send(new ServerMessage { TradeEnded = new TradeEnded { SessionId = deal.Id, Reason = reason } });
        }

        /// <summary>The trade as each side sees it.</summary>
        void Tell(Deal deal)
        {
            foreach (Pilot side in new[] { deal.Initiator, deal.Partner })
            {
                side.Link?.Send(new ServerMessage { TradeState = new TradeState
                {
                    SessionId = deal.Id, Status = deal.Open ? TradeStatus.Open : TradeStatus.Pending,
                    InitiatorName = deal.Initiator.Name, PartnerName = deal.Partner.Name, YouAreInitiator = side == deal.Initiator,
                    InitiatorOffer = deal.InitiatorOffer, PartnerOffer = deal.PartnerOffer,
                    InitiatorConfirmed = deal.InitiatorConfirmed, PartnerConfirmed = deal.PartnerConfirmed,
                } });
            }
        }
    }
}
