namespace Selbevan.Client
{
    /// <summary>What the deck, the launcher and the options page read of a page: its key, icon,
    /// hotkey and whether it can be opened now.</summary>
    public interface IDeckPage
    {
        string Id { get; }
        string Icon { get; }
        string Hotkey { get; }
        bool Available { get; }
    }
}
