namespace Selbevan.Client
{
    /// <summary>The group: members and invitations. For now the page shows its header; the full page comes later.</summary>
    public class GroupPage : DeckPage
    {
        public override string Id => "group";
        public override string Icon => "user-check";
        public override string Hotkey => "G";

        readonly SocialActions social;

        public GroupPage(GameSession session, SelbevanApp app, SocialActions social) : base(session, app)
        {
            this.social = social;
        }

        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.group"), Root);
        }
    }
}
