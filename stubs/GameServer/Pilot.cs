// Stand-in for the game's server: one account's game state, kept while the server runs.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed class Pilot
    {
        public Account Account;
        /// <summary>Money, holdings, ships and quests: the state the client is sent.</summary>
        public PlayerState State;
        public Link Link;
        public Sector Sector;
        /// <summary>The ship's body; the same id for the whole session, through deaths and jumps.</summary>
        public Body Ship;
        /// <summary>The fitted drones flying with the ship, in the order they are fitted.</summary>
        public readonly List<Body> Drones = new List<Body>();
        public ulong TargetId, CollectId;
        public bool Firing, Boosting, Dead;
        public double DeadUntil, LogoutAt, DemoEndsAt, StateSentAt;
        /// <summary>The state changed and is sent at the end of the tick.</summary>
        public bool Dirty;
        /// <summary>The entities this client was last told about.</summary>
        public HashSet<ulong> Known = new HashSet<ulong>();
        /// <summary>The quests completed, with the world time each was completed at.</summary>
        public readonly Dictionary<string, double> QuestsDone = new Dictionary<string, double>();
        /// <summary>The day of the last login, the days logged in a row up to it, and whether this login paid the day's reward.</summary>
        public DateTime LoginDay;
        public int Streak;
        public bool RewardedToday;
        /// <summary>The daily quests completed, with the day each was completed on.</summary>
        public readonly Dictionary<string, DateTime> DailyDone = new Dictionary<string, DateTime>();

        public string Name => string.IsNullOrEmpty(Account.DisplayName) ? Account.Username : Account.DisplayName;
        public bool InWorld => Link != null && !Dead && Sector != null && Sector.Bodies.ContainsKey(Ship.Id);
    }
}
