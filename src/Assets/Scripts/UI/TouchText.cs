using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// Text fields on touch screens.
    public static class TouchText
    {
        /// On a touch device, a tap anywhere outside the focused text field under this root takes
        /// the focus from it, which closes the on-screen keyboard.
        public static void Guard(VisualElement root)
        {
            if (!SelbevanApp.Touch)
            {
                return;
            }
            root.RegisterCallback<PointerDownEvent>(e =>
            {
                VisualElement focused = root.focusController?.focusedElement as VisualElement;
                if (focused == null)
                {
                    return;
                }
                for (VisualElement at = e.target as VisualElement; at != null; at = at.parent)
                {
                    if (at == focused || at is TextField && at.Contains(focused))
                    {
                        return;
                    }
                }
                focused.Blur();
            }, TrickleDown.TrickleDown);
        }
    }
}
