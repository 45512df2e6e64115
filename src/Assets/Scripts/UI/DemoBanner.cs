/*
 * Shows a demo countdown with a register button while a demo session is playing, and a leave
 * dialog that can log out and open registration. The deadline comes from the welcome message, and
 * each call to Update sets visibility and the remaining time from Time.unscaledTime.
 */
using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The demo's time left, shown while a demo runs, with a way to register, and the
    /// "leave the demo?" question asked before a demo session is thrown away.</summary>
    public class DemoBanner
    {
        readonly SelbevanApp app;
        readonly VisualElement banner;
        readonly Label left;
        readonly Button register;
        readonly VisualElement confirm;
        readonly VisualElement panel;
        /// <summary>
        /// Unscaled time at which the demo ends; -1 when the welcome gave no positive time left,
        /// which shows the plain banner text instead.
        /// </summary>
        float endsAt = -1f;

        public VisualElement Root { get; }
        /// <summary>The leave question is up.</summary>
        public bool IsOpen { get; private set; }

        public DemoBanner(SelbevanApp app)
        {
            this.app = app;
            Root = Ui.Layer("demo-layer");
            Root.name = "demo";
            // The layer, the banner and its label let clicks through to what lies below; the
            // register button keeps its clicks.
            Root.pickingMode = PickingMode.Ignore;
            banner = Ui.In(K.Box("demo-banner", "glass"), Root);
            banner.pickingMode = PickingMode.Ignore;
            left = Ui.In(K.Text("", "t-12", "c-2"), banner);
            left.pickingMode = PickingMode.Ignore;
            register = Ui.In(Ui.Cls(K.Button("", ConfirmLogout, K.Tone.Primary, K.Size.S), "ml-8"), banner);

            confirm = Ui.In(Ui.Layer("dialog-layer"), Root);
            panel = Ui.In(K.Box("dialog", "glass"), confirm);
            Ui.Show(confirm, false);

            app.Session.WelcomeReceived += () =>
            {
                Welcome welcome = app.Session.Welcome;
                // Seconds left become an absolute deadline on the unscaled clock, so slowing game
                // time does not stretch the demo; e.g. 300 seconds at time 12 gives 312.
                endsAt = welcome != null && welcome.IsDemo && welcome.DemoSecondsLeft > 0
                    ? Time.unscaledTime + welcome.DemoSecondsLeft : -1f;
            };
            Ui.Show(Root, false);
        }

        /// <summary>Asks whether to leave the demo, in the current language.</summary>
        public void ConfirmLogout()
        {
            // Rebuilt on each call so the texts follow the current language.
            panel.Clear();
            Ui.In(K.Text(I18n.T("ui.demo.leaveTitle"), "t-18", "t-medium", "mb-8"), panel);
            Ui.In(K.Text(I18n.T("ui.demo.leaveText"), "c-2", "wrap", "mb-12"), panel);
            VisualElement row = Ui.In(K.Box("row"), panel);
            Ui.In(Ui.Cls(K.Button(I18n.T("auth.register"), () =>
            {
                Close();
                app.Session.Logout();
                app.Auth.ShowRegister();
            }, K.Tone.Primary, K.Size.M), "mr-8"), row);
            Ui.In(Ui.Cls(K.Button(I18n.T("ui.demo.leave"), () =>
            {
                Close();
                app.Session.Logout();
            }, K.Tone.Danger, K.Size.M), "mr-8"), row);
            Ui.In(K.Button(I18n.T("ui.demo.stay"), Close, K.Tone.Secondary, K.Size.M), row);
            IsOpen = true;
            Ui.Show(confirm, true);
            // Root is shown too, since Update hides it outside a playing demo.
            Ui.Show(Root, true);
        }

        void Close()
        {
            IsOpen = false;
            Ui.Show(confirm, false);
        }

        public void Update()
        {
            GameSession session = app.Session;
            bool demo = session.IsDemo && session.Phase == SessionPhase.Playing;
            // Once the session leaves a playing demo, an open question is closed, so the layer
            // hides along with the banner.
            if (!demo && IsOpen) Close();
            Ui.Show(banner, demo);
            Ui.Show(Root, demo || IsOpen);
            if (!demo) return;
            K.SetButtonText(register, I18n.T("auth.register"));
            left.text = endsAt < 0f ? I18n.T("ui.demo.banner")
                : I18n.T("ui.demo.timeLeft", ("time", Ui.Time(Mathf.Max(0f, endsAt - Time.unscaledTime))));
        }
    }
}
