using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The faction choice of a new character. The choice itself comes with the faction pages;
    /// until then the picker stays closed.</summary>
    public class FactionPicker
    {
        readonly GameSession session;

        public VisualElement Root { get; }

        public FactionPicker(GameSession session)
        {
            this.session = session;
            Root = Ui.Layer("dialog-layer");
            Root.name = "faction-picker";
            Ui.Show(Root, false);
        }
    }
}
