using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>One ammo slot button of the cockpit and the count it shows.</summary>
    public class SlotView
    {
        public Button Root;
        public Label Count;
        public string AmmoId;
        public bool Infinite;
        public int Index;
        /// <summary>The count last shown; <see cref="long.MinValue"/> before the first.</summary>
        public long Shown = long.MinValue;
    }
}
