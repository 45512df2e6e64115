namespace Selbevan.Client
{
    /// <summary>Where the game session stands: signed out on the start screen, opening the game socket,
    /// in the world, or trying to get back after the connection dropped.</summary>
    public enum SessionPhase
    {
        LoggedOut,
        Connecting,
        Playing,
        Reconnecting,
    }
}
