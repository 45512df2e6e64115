namespace Selbevan.Client
{
    /// <summary>Set when a press-and-hold fired, so the click that ends the press can be swallowed.</summary>
    public class HoldFlag
    {
        public bool Fired;

        /// <summary>Whether the hold fired; clears the flag.</summary>
        public bool Consume()
        {
            bool fired = Fired;
            Fired = false;
            return fired;
        }
    }
}
