using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The result of an instance (an anomaly run), shown when the server takes the player out of it:
    /// a Welcome with <c>InstanceClosesAtUnixMs</c> opens the instance, the next one without it ends it.
    /// It says which instance it was, how long the stay lasted and the money and experience it brought.</summary>
    public class InstanceResult
    {
        readonly GameSession session;
        readonly VisualElement panel;
        string instanceKey = "";
        long startMoney, startXp;
        float enteredAt;

        public VisualElement Root { get; }
        public bool IsOpen { get; private set; }

        public InstanceResult(GameSession session, SelbevanApp app)
        {
            this.session = session;
            Root = Ui.Dialog("instance-result", out panel);
            session.WelcomeReceived += OnWelcome;
            Ui.Show(Root, false);
        }

        void OnWelcome()
        {
            Welcome welcome = session.Welcome;
            bool inside = welcome != null && welcome.InstanceClosesAtUnixMs > 0;
            if (inside && instanceKey.Length == 0)
            {
                instanceKey = welcome.InstanceNameKey.Length > 0 ? welcome.InstanceNameKey : welcome.SectorId;
                startMoney = session.Player != null ? session.Player.Money : 0;
                startXp = session.Player != null ? session.Player.Experience : 0;
                enteredAt = Time.unscaledTime;
            }
            else if (!inside && instanceKey.Length > 0)
            {
                PlayerState player = session.Player;
                panel.Clear();
                Ui.In(K.Text(I18n.T("ui.instance.result", ("name", I18n.Def("sectors", instanceKey))), "t-18", "t-medium", "mb-8"), panel);
                Ui.In(K.Text(I18n.T("ui.instance.summary",
                    ("time", Ui.Time(Time.unscaledTime - enteredAt)),
                    ("money", I18n.Number(player != null ? player.Money - startMoney : 0)),
                    ("xp", I18n.Number(player != null ? player.Experience - startXp : 0))), "c-2", "wrap", "mb-12"), panel);
                Ui.In(K.Button(I18n.T("ui.close"), Close, K.Tone.Primary, K.Size.M), panel);
                instanceKey = "";
                IsOpen = true;
                Ui.Show(Root, true);
            }
        }

        public void Close()
        {
            IsOpen = false;
            Ui.Show(Root, false);
        }

        public void Update()
        {
            if (session.Phase != SessionPhase.LoggedOut) return;
            instanceKey = "";
            if (IsOpen) Close();
        }
    }
}
