namespace Selbevan.Client
{
    /// <summary>Achievements and the titles they unlock. For now the page shows its header; the full page comes later.</summary>
    public class AchievementsPage : DeckPage
    {
        public override string Id => "achievements";
        public override string Icon => "award";
        public override string Hotkey => "Y";

        public AchievementsPage(GameSession session, SelbevanApp app) : base(session, app)
        {
        }

        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.achievements"), Root);
        }
    }
}
