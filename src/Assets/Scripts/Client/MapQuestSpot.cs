namespace Selbevan.Client
{
    /// <summary>Where an active quest points on the sector map.</summary>
    public class MapQuestSpot
    {
        public string QuestId = "";
        public string Name = "";
        public string Place = "";
        public double X;
        public double Y;
        public bool Tracked;
    }
}
