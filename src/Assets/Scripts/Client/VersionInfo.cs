using System;

namespace Selbevan.Client
{
    /// <summary>What the server says about itself at <c>/api/version</c> (JSON, snake_case fields).</summary>
    [Serializable]
    public class VersionInfo
    {
        public string version = "";
        public string channel = "";
        public string environment = "";
        public string commit_hash = "";
        public string payment_mode = "";
        /// <summary>The server plays no demo sessions without a code.</summary>
        public bool demo_off;
    }
}
