/*
 * Builds URLs for the server's legal pages and holds the desktop support offer. LoadLegalPaths,
 * started from BuildScreens, fetches path overrides and the offer. Until it finishes, LegalUrl
 * falls back to /legal/<page>, e.g. "/legal/terms?lang=" followed by the locale.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selbevan.Client
{
    public partial class SelbevanApp
    {
        static Dictionary<string, string> legalPaths;
        public static bool DemoOff;
        public static SupportOffer Support;

        /// Where the server's legal pages live.
        public static string LegalUrl(string page)
        {
            string path = legalPaths != null && legalPaths.TryGetValue(page, out string given) ? given : "/legal/" + page;
            // Uses the live API address first, then the page origin on the web, then
            // DefaultServer.
            string server = Instance != null && Instance.Api != null ? Instance.Api.BaseUrl : IsWeb ? WebOrigin() : DefaultServer;
            return server + path + "?lang=" + I18n.Locale;
        }

        /// Only desktop offers the operator's support page; web and phones never do.
        public static bool SupportOpen => !Application.isMobilePlatform && !Touch && Support != null;

        /// <summary>
        /// A null answer keeps the defaults. Support is fetched only under the same conditions
        /// SupportOpen checks.
        /// </summary>
        async void LoadLegalPaths()
        {
            var paths = await Api.LegalPaths();
            if (paths != null) legalPaths = paths;
            if (!Application.isMobilePlatform && !Touch) Support = await Api.Support();
        }
    }
}
