using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>The operator's support offer in the options: a line and a button to its page.</summary>
    public class SupportCard
    {
        public VisualElement Root { get; }

        public SupportCard(ApiClient api, SupportOffer offer)
        {
            Root = K.Box("card", "mb-8");
            Ui.In(K.Text(I18n.T("ui.support.text"), "c-2", "wrap", "mb-8"), Root);
            string url = SelbevanApp.LegalUrl("support");
            Ui.In(K.Button(I18n.T("ui.support.open"), () => Application.OpenURL(url), K.Tone.Secondary, K.Size.S), Root);
        }
    }
}
