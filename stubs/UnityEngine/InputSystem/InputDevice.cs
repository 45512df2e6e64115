// Part of the stand-in for the Unity engine: Input System devices and controls, set by callers for the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
        readonly List<Action> pending = new List<Action>();

        /// <summary>Queues a state change for the start of the next frame (callers may be on any thread).</summary>
        protected void Queue(Action change)
        {
            lock (pending) pending.Add(change);
        }

        internal void Apply()
        {
            Action[] now;
            lock (pending)
            {
                now = pending.ToArray();
                pending.Clear();
            }
            foreach (var change in now) change();
        }

        internal abstract void EndFrame();
    }

    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool down)
        {
            if (down && !isPressed) wasPressedThisFrame = true;
            if (!down && isPressed) wasReleasedThisFrame = true;
            isPressed = down;
        }

        internal void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    /// <summary>The pointer last used: here always the mouse.</summary>
    public class Pointer : InputDevice
    {
        public static Pointer current => Mouse.current;
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();

        internal override void EndFrame() => press.EndFrame();
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; internal set; }
        public ButtonControl leftButton => press;
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control scroll { get; } = new Vector2Control();

        /// <summary>Clicks (presses and releases) at <paramref name="screen"/> in the next frame.</summary>
        public void Click(Vector2 screen, bool right = false)
        {
            var button = right ? rightButton : leftButton;
            Queue(() =>
            {
                position.value = screen;
                button.Set(true);
                button.Set(false);
            });
        }

        internal override void EndFrame()
        {
            base.EndFrame();
            rightButton.EndFrame();
            scroll.value = Vector2.zero;
        }
    }
}
