namespace Selbevan.Client
{
    public partial class SelbevanApp
    {
        /// <summary>Opens the quest tracking: the quests page, where quests are tracked and their waypoints set.</summary>
        public void OpenTracking()
        {
            Launcher.Close();
            Hud.CloseChat();
            Deck.Open("quests");
        }
    }
}
