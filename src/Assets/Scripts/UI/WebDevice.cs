using UnityEngine;

namespace Selbevan.Client
{
    /// What the browser tells a web build about the device. This player is not a web build, so
    /// there is no browser to ask: it answers as a desktop or app player.
    public static class WebDevice
    {
        /// Whether the browser has a touch screen.
        public static bool Touch => false;

        /// The short side of the browser's viewport in CSS pixels; 0 when unknown.
        public static float CssShortSide => 0f;

        /// Whether the page runs as an installed web app.
        public static bool Installed => false;

        /// The part of the screen not covered by notches or bars, in pixels.
        public static Rect SafeArea => Screen.safeArea;

        /// Asks the browser to show a "turn to landscape" prompt with this text.
        public static void Landscape(string prompt)
        {
        }

        /// Takes the focus from the browser's hidden text input, closing its keyboard.
        public static void BlurInput()
        {
        }
    }
}
