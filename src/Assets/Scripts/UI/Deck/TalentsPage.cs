/*
 * Turns the catalogue's talents and the player's ranks into one state per talent (Nodes), then
 * rebuilds the whole page from them in Refresh: the tree on one side, the selected talent's
 * details and actions on the other. selectedId is the only state kept across rebuilds, so a click
 * in the tree just sets it and calls Refresh. Spending and respec go out as shop actions, and
 * their answers arrive through ShopResultReceived.
 */
using System.Collections.Generic;
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The talent tree: points earned by levels, spent on ranks. The tree (<see cref="TalentTreeView"/>) beside the
    /// selected talent: its effect, its ranks and a point to spend (<c>ShopAction SpendTalent</c>); all ranks are
    /// reset for a price (<c>RespecTalents</c>). The answer (<c>ShopResult</c>) shows above.
    /// </summary>
    public class TalentsPage : DeckPage
    {
        public override string Id => "talents";
        public override string Icon => "star";
        public override string Hotkey => "N";

        /// <summary>
        /// Id of the talent shown in the side panel; empty until the first Refresh picks one, and
        /// replaced there once it no longer names a node.
        /// </summary>
        string selectedId = "";

        public TalentsPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            session.ShopResultReceived += r =>
            {
                // Only answers to talent spending and respec are shown on this page.
                if (r.Kind != ShopActionKind.SpendTalent && r.Kind != ShopActionKind.RespecTalents) return;
                Answered(r.Reason);
            };
            // A hidden page is not rebuilt on player changes.
            session.PlayerStateChanged += () => { if (Visible) Refresh(); };
        }

        /// <summary>The catalogue's talents with the player's ranks, and what can be done with each now.</summary>
        public static List<TalentNode> Nodes(Catalogue catalogue, PlayerState player)
        {
            var ranks = new Dictionary<string, int>();
            foreach (TalentRank rank in player.Talents) ranks[rank.TalentId] = rank.Rank;
            var max = new Dictionary<string, int>();
            foreach (TalentInfo info in catalogue.Talents) max[info.Id] = info.MaxRank;
            var nodes = new List<TalentNode>();
            foreach (TalentInfo info in catalogue.Talents)
            {
                // A talent the player has never ranked reads as rank 0.
                ranks.TryGetValue(info.Id, out int rank);
                bool open = true;
                // A talent opens only when every required parent is held at that parent's max
                // rank; a parent missing from the catalogue counts max 0 but must still appear in
                // the player's ranks. E.g. a parent with max 3 held at 2 keeps the child Locked,
                // and no requirements means open.
                foreach (string parent in info.Requires)
                    open &= ranks.TryGetValue(parent, out int held) && held >= (max.TryGetValue(parent, out int top) ? top : 0);
                // Maxed wins first, so a talent with MaxRank 0 is Maxed from the start; then
                // Locked; then Ready when the free points cover the cost, which counts as at least
                // 1: cost 0 with 0 free points gives Open, and with 1 free point gives Ready.
                TalentNodeState state = rank >= info.MaxRank ? TalentNodeState.Maxed
                    : !open ? TalentNodeState.Locked
                    : player.TalentPointsFree >= System.Math.Max(1, info.CostPerRank) ? TalentNodeState.Ready : TalentNodeState.Open;
                nodes.Add(new TalentNode { Info = info, Rank = rank, State = state });
            }
            return nodes;
        }

        public override void Refresh()
        {
            Root.Clear();
            PlayerState player = Session.Player;
            Catalogue catalogue = Session.Catalogue;
            if (player == null || catalogue == null) return;
            var slot = Header(I18n.T("ui.page.talents"), Root);
            Ui.In(K.Badge(I18n.T("ui.talents.free", ("points", player.TalentPointsFree), ("total", player.TalentPointsTotal)),
                player.TalentPointsFree > 0 ? K.BadgeTone.Accent : K.BadgeTone.Neutral), slot);
            AnswerInto(Root);

            List<TalentNode> nodes = Nodes(catalogue, player);
            if (nodes.Count == 0)
            {
                Ui.In(K.Empty(I18n.T("ui.talents.none")), Root);
                return;
            }
            // The previous choice survives a rebuild if that talent still exists; otherwise the
            // first talent that can take a point now, otherwise the first in catalogue order.
            TalentNode selected = nodes.Find(n => n.Info.Id == selectedId)
                ?? nodes.Find(n => n.State == TalentNodeState.Ready) ?? nodes[0];
            selectedId = selected.Info.Id;

            var body = Ui.In(K.Box(Narrow ? "d-col" : "d-cols"), Root);
            Ui.In(new TalentTreeView(nodes, selectedId, id => { selectedId = id; Refresh(); }, Narrow), body).AddToClassList("grow");
            var side = Ui.In(K.Box(Narrow ? "mt-8" : "d-side", "glass"), body);

            TalentInfo info = selected.Info;
            Ui.In(K.Text(I18n.Def("talents", info.NameKey), "t-18", "t-medium", "wrap"), side);
            string branch = "talentBranches." + info.Branch;
            Ui.In(K.Text((I18n.Has(branch) ? I18n.T(branch) : I18n.T("ui.talents.otherBranch")) + "  ·  "
                + I18n.T("ui.talents.tier", ("tier", info.Tier)), "c-muted", "t-12", "mt-4"), side);
            string effect = I18n.Def("talentEffects", info.EffectKey);
            // Def hands back the key itself when no text exists, so an effect without a
            // translation is left out rather than shown as its raw key.
            if (effect != info.EffectKey)
                Ui.In(K.Text(effect.Replace("{value}", I18n.T("ui.talents.perRank", ("value", info.PerRank))), "c-2", "wrap", "mt-8"), side);
            Ui.In(TalentTreeView.Pips(selected.Rank, info.MaxRank).Cls("mt-8"), side);
            if (selected.State == TalentNodeState.Locked)
            {
                var names = new List<string>();
                foreach (string parent in info.Requires)
                    foreach (TalentInfo other in catalogue.Talents)
                        if (other.Id == parent) names.Add(I18n.Def("talents", other.NameKey));
                Ui.In(K.Text(I18n.T("ui.talents.requires", ("names", string.Join(", ", names))), "c-warning", "t-12", "wrap", "mt-8"), side);
            }
            // Copied to a local so the button's callback sends this talent's id.
            string id = info.Id;
            var spend = Ui.In(K.Button(I18n.T(selected.State == TalentNodeState.Maxed ? "ui.talents.maxed" : "ui.talents.spend"),
                () => Session.Shop(new ShopAction { Kind = ShopActionKind.SpendTalent, TalentId = id }), K.Tone.Primary, K.Size.M, "plus").Cls("mt-12"), side);
            // Only a Ready talent can take a point; Locked, Open and Maxed leave the button
            // disabled.
            spend.SetEnabled(selected.State == TalentNodeState.Ready);

            Ui.In(K.Divider(), side);
            Ui.In(K.Text(I18n.T("ui.talents.respecHint"), "c-muted", "t-12", "wrap", "mb-8"), side);
            var respec = Ui.In(K.Row(), side);
            // Passes whether the player's money covers the respec cost; e.g. money 400 against a
            // cost of 500 passes false.
            Ui.In(K.Price(player.TalentRespecCost, Currency.Money, player.Money >= player.TalentRespecCost), respec);
            Ui.In(K.Spacer(), respec);
            Ui.In(App.Social.Confirm("talents.respec", I18n.T("ui.talents.respec"),
                () => Session.Shop(new ShopAction { Kind = ShopActionKind.RespecTalents }), K.Size.S), respec);
        }
    }
}
