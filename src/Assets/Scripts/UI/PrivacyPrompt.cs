using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>Asks once whether crash reports and usage statistics may be sent; the answer is kept
    /// through <see cref="Telemetry"/> and can be changed later in the options.</summary>
    public class PrivacyPrompt
    {
        const string AnsweredKey = "privacy.answered";

        public VisualElement Root { get; }
        public bool IsOpen { get; private set; }

        public PrivacyPrompt()
        {
            Root = Ui.Dialog("privacy-prompt", out VisualElement panel);
            Ui.In(K.Text(I18n.T("ui.privacy.promptTitle"), "t-18", "t-medium", "mb-8"), panel);
            Ui.In(K.Text(I18n.T("ui.privacy.promptText"), "c-2", "wrap", "mb-12"), panel);
            VisualElement row = Ui.In(K.Box("row"), panel);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.privacy.allow"), () => Answer(true), K.Tone.Primary, K.Size.M), "mr-8"), row);
            Ui.In(K.Button(I18n.T("ui.privacy.deny"), () => Answer(false), K.Tone.Secondary, K.Size.M), row);
            // A client run by the autopilot or a probe has nobody to ask.
            IsOpen = PlayerPrefs.GetInt(AnsweredKey, 0) == 0
                && !SelbevanApp.HasArg("-autopilot") && !SelbevanApp.HasArg("-probe");
            Ui.Show(Root, IsOpen);
        }

        void Answer(bool allow)
        {
            Telemetry.Set(allow, allow);
            PlayerPrefs.SetInt(AnsweredKey, 1);
            PlayerPrefs.Save();
            IsOpen = false;
            Ui.Show(Root, false);
        }
    }
}
