namespace Selbevan.Client
{
    /// <summary>Friends and requests. For now the page shows its header; the full page comes later.</summary>
    public class FriendsPage : DeckPage
    {
        public override string Id => "friends";
        public override string Icon => "user-plus";
        public override string Hotkey => "R";

        readonly SocialActions social;

        public FriendsPage(GameSession session, SelbevanApp app, SocialActions social) : base(session, app)
        {
            this.social = social;
        }

        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.friends"), Root);
        }
    }
}
