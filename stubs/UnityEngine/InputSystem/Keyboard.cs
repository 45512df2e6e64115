// Part of the stand-in for the Unity engine: the Input System keyboard, whose keys a caller can press for a frame.
using System;

namespace UnityEngine.InputSystem
{
    /// <summary>The keys, in the Input System's order.</summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash,
        Backslash, LeftBracket, RightBracket, Minus, Equals, A, B, C, D, E,
        F, G, H, I, J, K, L, M, N, O,
        P, Q, R, S, T, U, V, W, X, Y,
        Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        Digit0, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply,
        NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5,
        Numpad6, Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6,
        F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys;

        public Keyboard()
        {
            keys = new KeyControl[Enum.GetValues<Key>().Length];
            for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl { keyCode = (Key)i };
        }

        public static Keyboard current { get; internal set; }
        /// <summary>Down while any key is.</summary>
        public ButtonControl anyKey { get; } = new ButtonControl();
        public KeyControl this[Key key] => keys[(int)key];
        /// <summary>
        /// ctrlKey and shiftKey here follow the left key alone, so holding only the right Ctrl or
        /// Shift leaves them up; in Unity they are synthetic controls that are pressed when either
        /// side is held.
        /// </summary>
        public ButtonControl ctrlKey => leftCtrlKey;
        public ButtonControl shiftKey => leftShiftKey;
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl fKey => this[Key.F];
        public KeyControl kKey => this[Key.K];
        public KeyControl pKey => this[Key.P]; public KeyControl qKey => this[Key.Q];
        public KeyControl eKey => this[Key.E];
        public KeyControl rKey => this[Key.R];

        /// <summary>Holds <paramref name="key"/> down from the next frame on.</summary>
        public void Press(Key key) => Queue(() => Set(key, true));

        /// <summary>Lets <paramref name="key"/> go at the next frame (pressed and released before one frame: a tap).</summary>
        public void Release(Key key) => Queue(() => Set(key, false));

        void Set(Key key, bool down)
        {
            this[key].Set(down);
            anyKey.Set(Array.Exists(keys, k => k.isPressed));
        }

        internal override void EndFrame()
        {
            foreach (var k in keys) k.EndFrame();
            anyKey.EndFrame();
        }
    }
}
