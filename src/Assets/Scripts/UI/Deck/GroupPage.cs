/*
 * Shows the group's members and the invitations received, and sends group actions. Invites go
 * through the social actions, and every other action goes through Act as a GroupAction. The
 * server's GroupActionResult is kept through Answered, and a new GroupState redraws the open page.
 * Leadership is worked out on each Refresh by matching member names against the account's name,
 * and it decides who sees the kick, invite and disband controls. Show creates the name field and
 * Refresh reuses it, so Show has to run first.
 */
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The group: its members with hull and shield, the leader marked; a pilot invited by name (inviting forms
    /// the group), the leader kicks or disbands, anyone leaves; the invitations received, accepted or declined.
    /// Every action is answered by a <c>GroupActionResult</c> shown above, and the new <c>GroupState</c>.
    /// </summary>
    public class GroupPage : DeckPage
    {
        public override string Id => "group";
        public override string Icon => "user-check";
        public override string Hotkey => "G";

        readonly SocialActions social;
        KInput name;

        public GroupPage(GameSession session, SelbevanApp app, SocialActions social) : base(session, app)
        {
            this.social = social;
            session.MessageReceived += OnMessage;
        }

        void OnMessage(ServerMessage msg)
        {
            if (msg.PayloadCase == ServerMessage.PayloadOneofCase.GroupActionResult) Answered(msg.GroupActionResult.Reason);
            else if (msg.PayloadCase == ServerMessage.PayloadOneofCase.GroupState && Visible) Refresh();
        }

        /// <summary>
        /// Only the needed fields are given: kick fills the target, invite replies fill the
        /// inviter, and leave or disband send both empty.
        /// </summary>
        void Act(GroupActionKind kind, string target = "", string inviter = "") =>
            Session.Send(new ClientMessage { GroupAction = new GroupAction { Kind = kind, TargetName = target, InviterName = inviter } });

        /// <summary>The fields anew, their labels in the current language, then the page.</summary>
        public override void Show()
        {
            name = K.Input(I18n.T("ui.social.pilotName"), false, 32);
            Refresh();
        }

        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.group"), Root);
            AnswerInto(Root);
            var body = Ui.In(K.Scroll("grow"), Root).contentContainer;
            GroupState group = Session.Group;
            if (group == null)
            {
                Ui.In(K.Empty(I18n.T("sectorOverview.loading")), body);
                return;
            }

            // The own name is the account's display name, falling back to the username, and is
            // empty with no account. Members are matched by this string.
            string own = Session.Account == null ? "" : string.IsNullOrEmpty(Session.Account.display_name) ? Session.Account.username : Session.Account.display_name;
            bool leads = false;
            // True only when a member marked as leader has the own name; if no name matches, the
            // player is treated as a plain member.
            foreach (GroupMemberInfo member in group.Members) leads |= member.IsLeader && member.DisplayName == own;
            // Without the catalogue, the limit shows as 0.
            int max = Session.Catalogue != null ? Session.Catalogue.GroupMaxMembers : 0;
            Ui.In(K.Section(I18n.T("ui.group.members", ("count", group.Members.Count), ("max", max)), true), body);
            // Out of a group, the notice appears and the member loop still runs over whatever
            // members the state lists.
            if (!group.InGroup) Ui.In(K.Empty(I18n.T("ui.group.none")), body);
            foreach (GroupMemberInfo member in group.Members)
            {
                string who = member.DisplayName;
                var card = Ui.In(K.Card("mb-8"), body);
                var head = Ui.In(K.Row(), card);
                Ui.In(SocialActions.Plain(who, "t-16", "t-medium", "grow", "nowrap"), head);
                if (member.IsLeader) Ui.In(K.Badge(I18n.T("ui.group.leader"), K.BadgeTone.Accent).Cls("mr-8"), head);
                if (!member.Online) Ui.In(K.Badge(I18n.T("group.offline"), K.BadgeTone.Neutral).Cls("mr-8"), head);
                // Only the leader sees kick buttons, and never on their own card.
                if (leads && who != own)
                    Ui.In(social.Confirm("group.kick." + who, I18n.T("ui.social.kick"), () => Act(GroupActionKind.Kick, who), K.Size.S), head);
                var hull = Ui.In(new KBar(I18n.T("hud.hull"), KBar.Tone.Hull, false, 's'), card);
                // Hull and shield are each drawn against the member's own maximum.
                hull.Set(member.Hull, member.MaxHull);
                var shield = Ui.In(new KBar(I18n.T("hud.shield"), KBar.Tone.Shield, false, 's'), card);
                shield.Set(member.Shield, member.MaxShield);
            }

            var actions = Ui.In(K.Row("mt-12"), body);
            // The invite field shows when the player is not in a group, since inviting forms one,
            // or when they lead. Otherwise a spacer pushes the leave button to the right.
            if (!group.InGroup || leads)
            {
                Ui.In(name.Small().Cls("grow"), actions);
                Ui.In(K.Button(I18n.T("ui.inviteGroup"), () => social.InviteToGroup(name.Value.Trim()), K.Tone.Primary, K.Size.S, "user-plus")
                    .Cls("ml-8"), actions);
            }
            else Ui.In(K.Spacer(), actions);
            // Any member can leave; disband is added only for the leader.
            if (group.InGroup)
            {
                Ui.In(social.Confirm("group.leave", I18n.T("ui.group.leave"), () => Act(GroupActionKind.Leave), K.Size.S).Cls("ml-8"), actions);
                if (leads) Ui.In(social.Confirm("group.disband", I18n.T("ui.group.disband"), () => Act(GroupActionKind.Disband), K.Size.S).Cls("ml-8"), actions);
            }

            Ui.In(K.Section(I18n.T("ui.social.invitations")), body);
            if (group.PendingInvites.Count == 0) Ui.In(K.Empty(I18n.T("ui.social.noInvitations")), body);
            foreach (GroupInviteInfo invite in group.PendingInvites)
            {
                string inviter = invite.InviterName;
                var row = Ui.In(K.Box("d-row"), body);
                Ui.In(SocialActions.Plain(I18n.T("ui.social.invitedBy", ("name", inviter)), "t-14", "grow", "nowrap"), row);
                // Replies name the inviter, not a target, so the server knows which pending
                // invitation is meant.
                Ui.In(K.Button(I18n.T("ui.social.accept"), () => Act(GroupActionKind.AcceptInvite, "", inviter), K.Tone.Primary, K.Size.S).Cls("mr-8"), row);
                Ui.In(K.Button(I18n.T("ui.social.decline"), () => Act(GroupActionKind.DeclineInvite, "", inviter), K.Tone.Secondary, K.Size.S), row);
            }
        }
    }
}
