using System;
using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>The actions on other players that several screens share (group invitations), the two-tap
    /// confirmation button for what can't be undone, and the plain name label.</summary>
    public class SocialActions
    {
        const float ArmSeconds = 4f;

        readonly GameSession session;
        string armedKey;
        float armedUntil;

        public SocialActions(GameSession session)
        {
            this.session = session;
        }

        /// <summary>A name as text only: never read as markup.</summary>
        public static Label Plain(string text, params string[] classes)
        {
            Label label = K.Text(text ?? "", classes);
            label.enableRichText = false;
            return label;
        }

        /// <summary>Why the server refused a clan, friend, group or title action, in words.</summary>
        public static string ReasonText(string code)
        {
            string key = "socialResult." + code;
            return I18n.Has(key) ? I18n.T(key) : PriceRules.ReasonText(code, Currency.Money);
        }

        /// <summary>The notice a page shows for the server's answer to its last action: done, or the reason it
        /// was refused.</summary>
        public static VisualElement Result(string reason)
        {
            bool done = string.IsNullOrEmpty(reason);
            return K.Notice(done ? K.NoticeTone.Success : K.NoticeTone.Danger,
                done ? I18n.T("ui.shop.donePlain") : ReasonText(reason)).Cls("mb-12", "no-shrink");
        }

        public void InviteToGroup(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            session.Send(new ClientMessage { GroupAction = new GroupAction { Kind = GroupActionKind.Invite, TargetName = name } });
        }

        bool Armed(string key) => armedKey == key && Time.unscaledTime < armedUntil;

        /// <summary>A button that asks "really?" on the first tap and acts on the second. The armed state
        /// is kept by <paramref name="armKey"/>, so it survives the screen being rebuilt.</summary>
        public Button Confirm(string armKey, string label, Action onConfirm, K.Size size)
        {
            Button button = null;
            button = K.Button(Armed(armKey) ? I18n.T("ui.social.really") : label, () =>
            {
                if (!Armed(armKey))
                {
                    armedKey = armKey;
                    armedUntil = Time.unscaledTime + ArmSeconds;
                    K.SetButtonText(button, I18n.T("ui.social.really"));
                    button.schedule.Execute(() => { if (!Armed(armKey)) K.SetButtonText(button, label); })
                        .StartingIn((long)(ArmSeconds * 1000f) + 100);
                    return;
                }
                armedKey = null;
                onConfirm?.Invoke();
            }, K.Tone.Danger, size);
            return button;
        }
    }
}
