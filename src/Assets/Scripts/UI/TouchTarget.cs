using System;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>One button of the HUD's touch cluster and the finger on it.</summary>
    public class TouchTarget
    {
        public VisualElement El;
        public Action Down, Tap, Hold, Released;
        public int Finger = Hud.NoFinger;
        public float DownAt;
        public bool HoldFired;
    }
}
