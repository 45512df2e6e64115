using UnityEngine;

namespace Selbevan.Client
{
    /// The player's privacy choice: whether crash reports and usage statistics may be sent.
    /// Both are off until the player turns them on; the choice is kept in PlayerPrefs.
    public static class Telemetry
    {
        const string CrashKey = "privacy.crash";
        const string StatsKey = "privacy.stats";

        /// Crash reports allowed.
        public static bool Crash => PlayerPrefs.GetInt(CrashKey, 0) == 1;

        /// Usage statistics allowed.
        public static bool Stats => PlayerPrefs.GetInt(StatsKey, 0) == 1;

        /// Stores the choice.
        public static void Set(bool crash, bool stats)
        {
            PlayerPrefs.SetInt(CrashKey, crash ? 1 : 0);
            PlayerPrefs.SetInt(StatsKey, stats ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}
