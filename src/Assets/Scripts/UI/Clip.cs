using UnityEngine;

namespace Selbevan.Client
{
    /// The clipboard.
    public static class Clip
    {
        /// Puts the text on the system clipboard.
        public static void Copy(string text)
        {
            GUIUtility.systemCopyBuffer = text ?? "";
        }
    }
}
