using System;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// Small helpers for building element trees: add, class, show, layers and time texts.
    /// `In` is a plain static method here (pages call it through `using static Ui`); its chained
    /// form `child.In(parent)` lives in UiExtensions. Cls, Show and Time are extensions, callable either way.
    public static class Ui
    {
        /// Adds the child to the parent and returns the child.
        public static T In<T>(T child, VisualElement parent) where T : VisualElement
        {
            parent.Add(child);
            return child;
        }

        /// Adds the USS classes to the element and returns it.
        public static T Cls<T>(this T el, params string[] classes) where T : VisualElement
        {
            foreach (string cls in classes)
            {
                if (!string.IsNullOrEmpty(cls))
                {
                    el.AddToClassList(cls);
                }
            }
            return el;
        }

        /// Shows or hides the element (display flex or none).
        public static void Show(this VisualElement el, bool visible)
        {
            el.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// A layer over the whole of its parent ("k-layer"); it lets the pointer through to what
        /// lies below where it has no children.
        public static VisualElement Layer(params string[] classes)
        {
            VisualElement layer = Cls(new VisualElement(), "k-layer");
            layer.pickingMode = PickingMode.Ignore;
            layer.style.position = Position.Absolute;
            layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
            return Cls(layer, classes);
        }

        /// A dialog: a "dialog-layer" named `name` (returned) holding a glass panel (`panel`).
        public static VisualElement Dialog(string name, out VisualElement panel)
        {
            VisualElement layer = Layer("dialog-layer");
            layer.name = name;
            panel = In(K.Box("dialog", "glass"), layer);
            return layer;
        }

        /// A time span as a countdown: "m:ss", or "h:mm:ss" from an hour on. Fractions round up.
        /// Declared as an extension so that `using static Ui` does not hide UnityEngine.Time.
        public static string Time(this double seconds)
        {
            long total = (long)Math.Ceiling(Math.Max(0.0, seconds));
            long hours = total / 3600;
            long minutes = total % 3600 / 60;
            long secs = total % 60;
            return hours > 0 ? $"{hours}:{minutes:00}:{secs:00}" : $"{minutes}:{secs:00}";
        }
    }
}
