using System;

namespace Selbevan.Client
{
    /// <summary>The signed-in account as the server's <c>/api/me</c> describes it (JSON, snake_case fields).</summary>
    [Serializable]
    public class AccountInfo
    {
        public long id;
        public string username = "";
        public string display_name = "";
        public string faction_id = "";
        public bool is_demo;
        public bool onboarding_dismissed;
    }
}
