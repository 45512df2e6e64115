namespace Selbevan.Client
{
    /// <summary>The player's structures and what they hold. For now the page shows its header; the full page comes later.</summary>
    public class StructuresPage : DeckPage
    {
        public override string Id => "structures";
        public override string Icon => "box";
        public override string Hotkey => "U";

        public StructuresPage(GameSession session, SelbevanApp app) : base(session, app)
        {
        }

        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.structures"), Root);
        }
    }
}
