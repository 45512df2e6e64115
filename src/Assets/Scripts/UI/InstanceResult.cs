using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The result screen of an instance (an anomaly run). The screen's content comes with the
    /// instances; until then it stays closed.</summary>
    public class InstanceResult
    {
        readonly GameSession session;
        readonly SelbevanApp app;

        public VisualElement Root { get; }
        public bool IsOpen { get; private set; }

        public InstanceResult(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            Root = Ui.Layer("dialog-layer");
            Root.name = "instance-result";
            Ui.Show(Root, false);
        }

        public void Close()
        {
            IsOpen = false;
            Ui.Show(Root, false);
        }

        public void Update()
        {
            if (IsOpen && session.Phase == SessionPhase.LoggedOut) Close();
        }
    }
}
