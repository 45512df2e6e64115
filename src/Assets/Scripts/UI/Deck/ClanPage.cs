/*
 * Renders the clan deck page from the session's ClanState and sends clan actions as
 * ClientMessages. Show creates fresh input fields labelled in the current language and then calls
 * Refresh, which rebuilds the whole page. A ClanState message refreshes the page only while it is
 * visible; a ClanActionResult hands its reason to Answered, and AnswerInto places it under the
 * header. The page has three states: loading until a state arrives, founding plus invitations when
 * the player has no clan, and otherwise the clan view, where founders and officers also get
 * message, invite and kick controls.
 */
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The clan: its name and tag, the message of the day and the members with their roles. Founders and officers
    /// invite, kick and set the message; anyone leaves. Without a clan the page founds one and lists the invitations
    /// received. Every action is answered by a <c>ClanActionResult</c> shown above, and the new <c>ClanState</c>.
    /// </summary>
    public class ClanPage : DeckPage
    {
        public override string Id => "clan";
        public override string Icon => "users";
        public override string Hotkey => "C";

        readonly SocialActions social;
        KInput clanName, clanTag, invite, motd;

        public ClanPage(GameSession session, SelbevanApp app, SocialActions social) : base(session, app)
        {
            this.social = social;
            // Subscribed in the constructor, so results are caught even while the page is hidden.
            session.MessageReceived += OnMessage;
        }

        void OnMessage(ServerMessage msg)
        {
            // Results are recorded whether or not the page is visible; a hidden page is redrawn
            // anyway by Show when it opens.
            if (msg.PayloadCase == ServerMessage.PayloadOneofCase.ClanActionResult) Answered(msg.ClanActionResult.Reason);
            else if (msg.PayloadCase == ServerMessage.PayloadOneofCase.ClanState && Visible) Refresh();
        }

        void Act(ClanAction action) => Session.Send(new ClientMessage { ClanAction = action });

        /// <summary>The fields anew, their labels in the current language, then the page.</summary>
        public override void Show()
        {
            // The inputs are recreated on every Show, so text typed earlier is lost but the labels
            // follow a language change.
            clanName = K.Input(I18n.T("ui.clan.name"), false, 24);
            clanTag = K.Input(I18n.T("ui.clan.tag"), false, 5);
            invite = K.Input(I18n.T("ui.social.pilotName"), false, 32);
            motd = K.Input(I18n.T("ui.clan.motd"));
            Refresh();
        }

        static string RoleName(ClanRole role) => I18n.T(role == ClanRole.Founder ? "ui.clan.founder"
            : role == ClanRole.Officer ? "ui.clan.officer" : "ui.clan.member");

        public override void Refresh()
        {
            // A full rebuild, but the inputs made in Show are reused, not recreated.
            Root.Clear();
            Header(I18n.T("ui.page.clan"), Root);
            AnswerInto(Root);
            var body = Ui.In(K.Scroll("grow"), Root).contentContainer;
            ClanState clan = Session.Clan;
            // Null until the server has sent a clan state; a loading text stands in until then.
            if (clan == null)
            {
                Ui.In(K.Empty(I18n.T("sectorOverview.loading")), body);
                return;
            }
            if (!clan.InClan)
            {
                Found(body);
                return;
            }

            var head = Ui.In(K.Card("mb-8", "s-hero"), body);
            Ui.In(SocialActions.Plain("[" + clan.ClanTag + "] " + clan.ClanName, "t-24", "t-light", "wrap"), head);
            Ui.In(K.Text(RoleName(clan.OwnRole), "c-2", "mt-4"), head);
            if (clan.Motd.Length > 0) Ui.In(SocialActions.Plain(clan.Motd, "c-2", "wrap", "mt-8"), head);
            // Founders and officers lead; plain members get no message, invite or kick controls.
            bool leads = clan.OwnRole == ClanRole.Founder || clan.OwnRole == ClanRole.Officer;
            if (leads)
            {
                var line = Ui.In(K.Row("mt-8"), head);
                Ui.In(motd.Cls("grow"), line);
                // Sends the input's value untrimmed, unlike the invite and founding fields.
                Ui.In(K.Button(I18n.T("ui.clan.setMotd"), () => Act(new ClanAction { Kind = ClanActionKind.SetMotd, Motd = motd.Value }),
                    K.Tone.Secondary, K.Size.S).Cls("ml-8"), line);
            }

            // Gives 0 when no catalogue has arrived.
            int max = Session.Catalogue != null ? Session.Catalogue.ClanMaxMembers : 0;
            Ui.In(K.Section(I18n.T("ui.clan.members", ("count", clan.Members.Count), ("max", max))), body);
            // The same own-name rule as elsewhere (display name, else username), used here to keep
            // the kick button off the player's own row.
            string own = Session.Account == null ? "" : string.IsNullOrEmpty(Session.Account.display_name) ? Session.Account.username : Session.Account.display_name;
            foreach (ClanMemberInfo member in clan.Members)
            {
                var row = Ui.In(K.Box("d-row"), body);
                Ui.In(SocialActions.Plain(member.DisplayName, "t-14", "t-medium", "grow", "nowrap"), row);
                // A last-active time of zero or below is shown as offline.
                if (member.LastActiveUnixMs <= 0) Ui.In(K.Badge(I18n.T("group.offline"), K.BadgeTone.Neutral).Cls("mr-8"), row);
                Ui.In(K.Text(RoleName(member.Role), "c-muted", "t-12", "mr-8"), row);
                // Each kick closure captures this member's name.
                string name = member.DisplayName;
                // Leaders may kick anyone except the founder and themselves; the confirmation key
                // carries the name, so each row confirms on its own.
                if (leads && member.Role != ClanRole.Founder && name != own)
                    Ui.In(social.Confirm("clan.kick." + name, I18n.T("ui.social.kick"),
                        () => Act(new ClanAction { Kind = ClanActionKind.Kick, TargetName = name }), K.Size.S), row);
            }

            var actions = Ui.In(K.Row("mt-12"), body);
            if (leads)
            {
                Ui.In(invite.Small().Cls("grow"), actions);
                // The invite name is read and trimmed when the button is pressed, not when the
                // page is built.
                Ui.In(K.Button(I18n.T("ui.social.invite"), () => Act(new ClanAction { Kind = ClanActionKind.Invite, TargetName = invite.Value.Trim() }),
                    K.Tone.Secondary, K.Size.S, "user-plus").Cls("ml-8", "mr-8"), actions);
            }
            else Ui.In(K.Spacer(), actions);
            // Leave is offered to every clan member, founders included.
            Ui.In(social.Confirm("clan.leave", I18n.T("ui.clan.leave"), () => Act(new ClanAction { Kind = ClanActionKind.Leave }), K.Size.S), actions);
        }

        /// <summary>No clan: founding one (name, tag, the price) and the invitations received.</summary>
        void Found(VisualElement body)
        {
            Ui.In(K.Section(I18n.T("ui.clan.found"), true), body);
            var card = Ui.In(K.Card("mb-8"), body);
            Ui.In(clanName, card);
            Ui.In(clanTag.Cls("mt-8"), card);
            var row = Ui.In(K.Row("mt-12"), card);
            // The price shows only when it is positive; the flag passed is true when the player's
            // money covers it or no player data is known yet.
            long cost = Session.Catalogue != null ? Session.Catalogue.ClanCreationCost : 0;
            if (cost > 0) Ui.In(K.Price(cost, Currency.Money, Session.Player == null || Session.Player.Money >= cost), row);
            Ui.In(K.Spacer(), row);
            Ui.In(K.Button(I18n.T("ui.clan.create"), () => Act(new ClanAction
            {
                Kind = ClanActionKind.Create, Name = clanName.Value.Trim(), Tag = clanTag.Value.Trim()
            }), K.Tone.Primary, K.Size.S), row);

            Ui.In(K.Section(I18n.T("ui.social.invitations")), body);
            // Session.Clan is not null here, because Refresh returns early when it is null.
            if (Session.Clan.PendingInvites.Count == 0) Ui.In(K.Empty(I18n.T("ui.social.noInvitations")), body);
            foreach (ClanInviteInfo pending in Session.Clan.PendingInvites)
            {
                // Captured per invitation, so its accept and decline buttons send this clan's tag.
                string tag = pending.ClanTag;
                var line = Ui.In(K.Box("d-row"), body);
                var who = Ui.In(K.Col("grow"), line);
                Ui.In(SocialActions.Plain("[" + tag + "] " + pending.ClanName, "t-14", "t-medium", "nowrap"), who);
                Ui.In(SocialActions.Plain(I18n.T("ui.social.invitedBy", ("name", pending.InviterName)), "c-muted", "t-12"), who);
                Ui.In(K.Button(I18n.T("ui.social.accept"), () => Act(new ClanAction { Kind = ClanActionKind.AcceptInvite, Tag = tag }),
                    K.Tone.Primary, K.Size.S).Cls("mr-8"), line);
                Ui.In(K.Button(I18n.T("ui.social.decline"), () => Act(new ClanAction { Kind = ClanActionKind.DeclineInvite, Tag = tag }),
                    K.Tone.Secondary, K.Size.S), line);
            }
        }
    }
}
