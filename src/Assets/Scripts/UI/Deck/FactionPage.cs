namespace Selbevan.Client
{
    /// <summary>The faction and its standing in the sectors. For now the page shows its header; the full page comes later.</summary>
    public class FactionPage : DeckPage
    {
        public override string Id => "faction";
        public override string Icon => "flag";
        public override string Hotkey => "H";

        readonly MapStore maps;

        public FactionPage(GameSession session, SelbevanApp app, MapStore maps) : base(session, app)
        {
            this.maps = maps;
        }

        public override void Refresh()
        {
            Root.Clear();
            Header(I18n.T("ui.page.faction"), Root);
        }
    }
}
