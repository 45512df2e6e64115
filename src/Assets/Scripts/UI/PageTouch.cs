using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// Touch layouts for pages and overlays.
    public static class PageTouch
    {
        /// The layout is for touch (phone or tablet).
        public static bool Touch => SelbevanApp.Touch;

        /// The layout is for a phone.
        public static bool Phone => SelbevanApp.Device == DeviceClass.Phone;

        /// Marks a page root with the touch classes ("pg-touch", "pg-phone"), so its stylesheet
        /// can give touch its larger targets.
        public static void Mark(VisualElement root)
        {
            root.EnableInClassList("pg-touch", Touch);
            root.EnableInClassList("pg-phone", Phone);
        }

        /// Pads the element by the screen's safe area (notches, rounded corners, home bar),
        /// in panel units, plus `extra` on every side.
        public static void SafePadding(VisualElement el, float extra = 0f)
        {
            Rect safe = SelbevanApp.SafeArea;
            float w = Screen.width, h = Screen.height;
            float scale = h > 0f ? SelbevanApp.CanvasHeight / h : 1f;
            el.style.paddingLeft = Mathf.Max(0f, safe.xMin) * scale + extra;
            el.style.paddingRight = Mathf.Max(0f, w - safe.xMax) * scale + extra;
            // Screen coordinates start at the bottom.
            el.style.paddingTop = Mathf.Max(0f, h - safe.yMax) * scale + extra;
            el.style.paddingBottom = Mathf.Max(0f, safe.yMin) * scale + extra;
        }
    }
}
