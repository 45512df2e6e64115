using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The entrance: the game's name over the void for a moment, then out of the way.
    /// A click skips it.</summary>
    public class Splash
    {
        const float Seconds = 1.5f;
        readonly float shownAt;

        public VisualElement Root { get; }
        public bool Done { get; private set; }

        public Splash()
        {
            shownAt = Time.unscaledTime;
            Root = Ui.Layer("splash");
            Root.name = "splash";
            Ui.In(K.Text(I18n.T("ui.splash.title"), "t-24", "t-light"), Root);
            Root.RegisterCallback<ClickEvent>(_ => Finish());
        }

        public void Update()
        {
            if (!Done && Time.unscaledTime - shownAt >= Seconds) Finish();
        }

        void Finish()
        {
            Done = true;
            Ui.Show(Root, false);
        }
    }
}
