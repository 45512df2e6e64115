using System;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>The last real login on this device, kept in PlayerPrefs: who it was, on which server, and the
    /// session token that lets the start screen resume it.</summary>
    [Serializable]
    public class RememberedLogin
    {
        /// <summary>Separates the stored slot, so that a test run (".autopilot") leaves the player's own alone.</summary>
        public static string Suffix { get; set; } = "";

        public string server = "";
        public string username = "";
        public string displayName = "";
        public string factionId = "";
        public string factionColor = "";
        public string shipSprite = "";
        public int level;
        public string session = "";

        static string Key { get { return "remembered" + Suffix; } }

        /// <summary>The stored login, or null when there is none.</summary>
        public static RememberedLogin Load()
        {
            string json = PlayerPrefs.GetString(Key, "");
            if (json.Length == 0) return null;
            try
            {
                RememberedLogin login = JsonUtility.FromJson<RememberedLogin>(json);
                if (login == null) return null;
                login.server = login.server ?? "";
                login.username = login.username ?? "";
                login.displayName = login.displayName ?? "";
                login.factionId = login.factionId ?? "";
                login.factionColor = login.factionColor ?? "";
                login.shipSprite = login.shipSprite ?? "";
                login.session = login.session ?? "";
                return login;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Save()
        {
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(this));
            PlayerPrefs.Save();
        }

        /// <summary>Drop only the stored session token; the rest still names the player on the start screen.</summary>
        public static void ForgetSession()
        {
            RememberedLogin login = Load();
            if (login == null) return;
            login.session = "";
            login.Save();
        }
    }
}
