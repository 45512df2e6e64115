/*
 * Lets the player manage friends: every button sends a FriendAction through Act, carrying a kind
 * and a pilot name. The server's FriendActionResult is kept through Answered and shown at the top
 * for a few seconds, while a new FriendState redraws the open page. Show creates the name field
 * and Refresh reuses it, so Show has to run before the first Refresh. What the player typed
 * survives redraws until the page is entered again.
 */
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// Friends and requests: a request sent by name, the friends (online or not, invited to the group or removed),
    /// the requests received (accepted or declined) and sent (cancelled), and the blocked pilots (unblocked). Every
    /// action is answered by a <c>FriendActionResult</c> shown above, and the new <c>FriendState</c>.
    /// </summary>
    public class FriendsPage : DeckPage
    {
        public override string Id => "friends";
        public override string Icon => "user-plus";
        public override string Hotkey => "X";

        readonly SocialActions social;
        KInput name;

        public FriendsPage(GameSession session, SelbevanApp app, SocialActions social) : base(session, app)
        {
            this.social = social;
            // The handler stays for the page's whole life, so a result that comes while the page
            // is hidden is still kept and shows when the page is next opened, as long as it has
            // not expired.
            session.MessageReceived += OnMessage;
        }

        void OnMessage(ServerMessage msg)
        {
            if (msg.PayloadCase == ServerMessage.PayloadOneofCase.FriendActionResult) Answered(msg.FriendActionResult.Reason);
            else if (msg.PayloadCase == ServerMessage.PayloadOneofCase.FriendState && Visible) Refresh();
        }

        /// <summary>
        /// A null target is sent as an empty name.
        /// </summary>
        void Act(FriendActionKind kind, string target) =>
            Session.Send(new ClientMessage { FriendAction = new FriendAction { Kind = kind, TargetName = target ?? "" } });

        /// <summary>The fields anew, their labels in the current language, then the page.</summary>
        public override void Show()
        {
            // A new field on each entry picks up labels in the current language and drops any text
            // from the last visit.
            name = K.Input(I18n.T("ui.social.pilotName"), false, 32);
            Refresh();
        }

        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.friends"), Root);
            AnswerInto(Root);
            var add = Ui.In(K.Row("mb-12", "no-shrink"), Root);
            Ui.In(name.Small().Cls("grow"), add);
            // The name is read and trimmed only when the button is clicked, not when the page is
            // built.
            Ui.In(K.Button(I18n.T("ui.chat.addFriend"), () => Act(FriendActionKind.SendRequest, name.Value.Trim()),
                K.Tone.Primary, K.Size.S, "user-plus").Cls("ml-8"), add);

            var body = Ui.In(K.Scroll("grow"), Root).contentContainer;
            FriendState friends = Session.Friends;
            if (friends == null)
            {
                Ui.In(K.Empty(I18n.T("sectorOverview.loading")), body);
                return;
            }
            // Without the catalogue, the limit shows as 0.
            int max = Session.Catalogue != null ? Session.Catalogue.FriendsMax : 0;
            Ui.In(K.Section(I18n.T("ui.friends.list", ("count", friends.Friends.Count), ("max", max)), true), body);
            if (friends.Friends.Count == 0) Ui.In(K.Empty(I18n.T("ui.friends.none")), body);
            foreach (FriendInfo friend in friends.Friends)
            {
                // Each button closes over its own row's name, so it acts on that friend only.
                string who = friend.DisplayName;
                var row = Row(who, body);
                Ui.In(K.Badge(I18n.T(friend.Online ? "ui.friends.online" : "group.offline"),
                    friend.Online ? K.BadgeTone.Success : K.BadgeTone.Neutral).Cls("mr-8"), row);
                Ui.In(K.Button(I18n.T("ui.inviteGroup"), () => social.InviteToGroup(who), K.Tone.Secondary, K.Size.S).Cls("mr-8"), row);
                // The confirmation key includes the name, so every friend's remove button has its
                // own key.
                Ui.In(social.Confirm("friends.remove." + who, I18n.T("ui.friends.remove"), () => Act(FriendActionKind.Remove, who), K.Size.S), row);
            }

            // Received and sent requests share one heading, drawn only when either list has
            // entries.
            if (friends.IncomingRequests.Count + friends.OutgoingRequests.Count > 0) Ui.In(K.Section(I18n.T("ui.friends.requests")), body);
            foreach (FriendNameEntry entry in friends.IncomingRequests)
            {
                string who = entry.DisplayName;
                var row = Row(who, body);
                Ui.In(K.Button(I18n.T("ui.social.accept"), () => Act(FriendActionKind.AcceptRequest, who), K.Tone.Primary, K.Size.S).Cls("mr-8"), row);
                Ui.In(K.Button(I18n.T("ui.social.decline"), () => Act(FriendActionKind.DeclineRequest, who), K.Tone.Secondary, K.Size.S), row);
            }
            foreach (FriendNameEntry entry in friends.OutgoingRequests)
            {
                string who = entry.DisplayName;
                var row = Row(who, body);
                Ui.In(K.Text(I18n.T("ui.friends.pending"), "c-muted", "t-12", "mr-8"), row);
                Ui.In(K.Button(I18n.T("ui.social.cancel"), () => Act(FriendActionKind.CancelRequest, who), K.Tone.Ghost, K.Size.S), row);
            }

            if (friends.Blocked.Count > 0) Ui.In(K.Section(I18n.T("ui.friends.blocked")), body);
            foreach (FriendNameEntry entry in friends.Blocked)
            {
                string who = entry.DisplayName;
                Ui.In(K.Button(I18n.T("ui.friends.unblock"), () => Act(FriendActionKind.Unblock, who), K.Tone.Ghost, K.Size.S), Row(who, body));
            }
        }

        /// <summary>
        /// Puts the name in a growing cell and returns the row, so the caller's buttons line up
        /// after it on the right.
        /// </summary>
        static VisualElement Row(string who, VisualElement into)
        {
            var row = Ui.In(K.Box("d-row"), into);
            Ui.In(SocialActions.Plain(who, "t-14", "t-medium", "grow", "nowrap"), row);
            return row;
        }
    }
}
