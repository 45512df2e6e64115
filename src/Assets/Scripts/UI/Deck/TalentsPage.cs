namespace Selbevan.Client
{
    /// <summary>The talent tree: points earned by levels, spent on ranks. For now the page shows its header; the full page comes later.</summary>
    public class TalentsPage : DeckPage
    {
        public override string Id => "talents";
        public override string Icon => "star";
        public override string Hotkey => "N";

        public TalentsPage(GameSession session, SelbevanApp app) : base(session, app)
        {
        }

        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.talents"), Root);
        }
    }
}
