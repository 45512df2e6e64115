namespace Selbevan.Client
{
    /// <summary>The clan: members, roles and the message of the day. For now the page shows its header; the full page comes later.</summary>
    public class ClanPage : DeckPage
    {
        public override string Id => "clan";
        public override string Icon => "users";
        public override string Hotkey => "C";

        readonly SocialActions social;

        public ClanPage(GameSession session, SelbevanApp app, SocialActions social) : base(session, app)
        {
            this.social = social;
        }

        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.clan"), Root);
        }
    }
}
