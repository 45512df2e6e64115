namespace Selbevan.Client
{
    /// <summary>How far a talent can be taken now.</summary>
    public enum TalentNodeState
    {
        /// <summary>Prerequisites or level not met.</summary>
        Locked,
        /// <summary>Reachable, but no point can be spent on it now.</summary>
        Open,
        /// <summary>A point can be spent now.</summary>
        Ready,
        /// <summary>At its highest rank.</summary>
        Maxed,
    }
}
