using UnityEngine;

namespace Selbevan.Client
{
    public partial class SelbevanApp
    {
        public static string ServerVersion = "", PaymentMode = "";
        public static string VersionLabel
        {
            get
            {
                // The "alpha-" prefix is dropped from both versions; the label names it once.
                string game = Application.version.StartsWith("alpha-") ? Application.version.Substring(6) : Application.version;
                string server = ServerVersion.StartsWith("alpha-") ? ServerVersion.Substring(6) : ServerVersion;
                // The server version appears only when known and different from the game's.
                return "Alpha " + game + (server.Length > 0 && server != game ? "  ·  Server " + server : "");
            }
        }
    }
}
