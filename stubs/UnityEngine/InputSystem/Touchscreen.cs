// Part of the stand-in for the Unity engine: the Input System touchscreen, whose fingers a caller can press, move and release.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class IntegerControl
    {
        internal int value;
        public int ReadValue() => value;
    }

    /// <summary>One finger slot: its id, where it is and whether it is down.</summary>
    public class TouchControl
    {
        public IntegerControl touchId { get; } = new IntegerControl();
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();
    }

    public class Touchscreen : InputDevice
    {
        /// <summary>
        /// This touchscreen has five finger slots, where Unity's has ten.
        /// </summary>
        readonly TouchControl[] slots = { new TouchControl(), new TouchControl(), new TouchControl(), new TouchControl(), new TouchControl() };

        public static Touchscreen current { get; internal set; }
        public IReadOnlyList<TouchControl> touches => slots;

        /// <summary>Puts finger <paramref name="finger"/> (from 1) down at <paramref name="screen"/> in the next frame.</summary>
        public void Press(int finger, Vector2 screen) => Queue(() =>
        {
            var slot = Array.Find(slots, s => !s.press.isPressed);
            slot.touchId.value = finger;
            slot.position.value = screen;
            slot.press.Set(true);
        });

        /// <summary>Moves a finger that is down to <paramref name="screen"/> in the next frame.</summary>
        public void Move(int finger, Vector2 screen) => Queue(() => Down(finger).position.value = screen);

        /// <summary>Lifts a finger in the next frame (pressed and lifted before one frame: a tap).</summary>
        public void Release(int finger) => Queue(() => Down(finger).press.Set(false));

        TouchControl Down(int finger) => Array.Find(slots, s => s.press.isPressed && s.touchId.value == finger);

        internal override void EndFrame()
        {
            foreach (var slot in slots) slot.press.EndFrame();
        }
    }
}
