// Part of the stand-in for Unity's UI Toolkit (UnityEngine.UIElements): UIDocument, its panel (picking, focus),
// PanelSettings, StyleSheet and the screen-to-panel helpers.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        /// <summary>The topmost pickable element under <paramref name="point"/> (panel space), or null.</summary>
        VisualElement Pick(Vector2 point);
    }

    /// <summary>The panel of one UIDocument; its root is the document's rootVisualElement. It lives as long as its
    /// document does (a new host start drops it).</summary>
    internal sealed class Panel : IPanel
    {
        readonly UIDocument document;

        public Panel(UIDocument document, VisualElement root)
        {
            this.document = document;
            visualTree = root;
            root.ownPanel = this;
            UIRuntime.Hook();
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        internal bool alive => document && Host.behaviours.Contains(document);

        /// <summary>The panel's size: the PanelSettings' reference resolution when set, else the screen's.</summary>
        internal Vector2 size
        {
            get
            {
                var settings = document.panelSettings;
                if (settings != null && settings.referenceResolution.x > 0 && settings.referenceResolution.y > 0)
                    return settings.referenceResolution;
                return new Vector2(Screen.width, Screen.height);
            }
        }

        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.inline.Enum<DisplayStyle>("display") == DisplayStyle.None) return null;
            var children = new List<VisualElement>(e.PhysicalChildren);
            for (int i = children.Count - 1; i >= 0; i--)
            {
                var hit = Pick(children[i], point);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && e.visible && e.worldBound.Contains(point) ? e : null;
        }
    }

    /// <summary>Which element of a panel has the keyboard focus.</summary>
    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        /// <summary>As in Unity, an element that is not displayed (itself or an ancestor) can't take the focus.</summary>
        static bool Displayed(VisualElement v)
        {
            for (; v != null; v = v.parent)
                if (v.style.display == DisplayStyle.None) return false;
            return true;
        }

        /// <summary>Moves the focus to <paramref name="element"/> (null: nowhere); the one losing it gets a FocusOutEvent,
        /// the one taking it a FocusInEvent.</summary>
        internal void Focus(Focusable element)
        {
            if (element is VisualElement v && (!v.focusable || !v.enabledInHierarchy || v.focusController != this || !Displayed(v))) return;
            if (element == focusedElement) return;
            var old = focusedElement;
            focusedElement = element;
            if (old is VisualElement o)
            {
                using var e = FocusOutEvent.GetPooled();
                e.target = o;
                o.SendEvent(e);
            }
            if (element is VisualElement n)
            {
                using var e = FocusInEvent.GetPooled();
                e.target = n;
                n.SendEvent(e);
            }
        }
    }

    /// <summary>Shows a tree of elements on the screen: <see cref="rootVisualElement"/> is the root of its panel.</summary>
    public class UIDocument : MonoBehaviour
    {
        VisualElement root;

        public PanelSettings panelSettings { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new VisualElement { name = gameObject.name + "-container" };
                    new Panel(this, root);
                }
                return root;
            }
        }
    }

    public class PanelSettings : ScriptableObject
    {
        /// <summary>The panel's size in points; zero: the screen's size.</summary>
        public Vector2Int referenceResolution { get; set; }
    }

    /// <summary>A USS style sheet (kept, not applied).</summary>
    public class StyleSheet : ScriptableObject { }

    public static class RuntimePanelUtils
    {
        /// <summary>A screen position (origin top left) in the panel's space: the screen is scaled to the panel's size.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            if (!(panel is Panel p) || Screen.width <= 0 || Screen.height <= 0) return screenPosition;
            Vector2 size = p.size;
            return new Vector2(screenPosition.x * size.x / Screen.width, screenPosition.y * size.y / Screen.height);
        }

        /// <summary>A world position seen by <paramref name="camera"/>, in the panel's space.</summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            return ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        }
    }

    /// <summary>Pointer capture: which element gets a pointer's events while it is held.</summary>
    public static class PointerCaptureHelper
    {
        static readonly Dictionary<int, IEventHandler> captured = new Dictionary<int, IEventHandler>();

        public static void CapturePointer(this IEventHandler handler, int pointerId) => captured[pointerId] = handler;

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            captured.TryGetValue(pointerId, out var h) && h == handler;

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId)) captured.Remove(pointerId);
        }
    }
}
