// Part of the stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the element tree, with names, USS classes,
// inline styles, enabled state, focus, event callbacks and scheduling. No layout engine and no drawing: an element's
// rectangle comes from its style's left/top/width/height.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>Something events are sent to.</summary>
    public interface IEventHandler
    {
    }

    /// <summary>An element that can take the keyboard focus.</summary>
    public abstract class Focusable : IEventHandler
    {
        public virtual bool focusable { get; set; }
        public abstract FocusController focusController { get; }
        public abstract void SendEvent(EventBase e);

        /// <summary>Takes the focus, if this element can and is in a panel.</summary>
        public virtual void Focus() => focusController?.Focus(this);

        /// <summary>Gives the focus up, if this element has it.</summary>
        public virtual void Blur()
        {
            if (focusController?.focusedElement == this) focusController.Focus(null);
        }
    }

    public class VisualElement : Focusable
    {
        public static readonly string disabledUssClassName = "unity-disabled";

        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly List<(Type type, Delegate callback, TrickleDown phase)> callbacks = new List<(Type, Delegate, TrickleDown)>();
        internal readonly InlineStyle inline = new InlineStyle();
        ResolvedStyle resolved;
        Scheduler scheduler;
        internal Panel ownPanel;
        internal Rect sentLayout;

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => inline;
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => default;

        /// <summary>Called with a mesh context when the element is drawn (the stand-in never draws; it is kept).</summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public VisualElement parent { get; private set; }

        /// <summary>Where Add puts children; a ScrollView puts them into its content element.</summary>
        public virtual VisualElement contentContainer => this;

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.parent != null) e = e.parent;
                return e.ownPanel != null && e.ownPanel.alive ? e.ownPanel : null;
            }
        }

        /// <summary>Is this element in the tree of a panel that is gone (its document dropped)?</summary>
        internal bool orphaned
        {
            get
            {
                var e = this;
                while (e.parent != null) e = e.parent;
                return e.ownPanel != null && !e.ownPanel.alive;
            }
        }

        public override FocusController focusController => (panel as Panel)?.focusController;

        // ---- hierarchy ----

        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? children[index] : contentContainer[index];

        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (contentContainer != this) contentContainer.Insert(index, child);
            else HierarchyInsert(index, child);
        }

        /// <summary>Puts <paramref name="child"/> among this element's own children (not its content container's).</summary>
        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child.parent == this && children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            children.Insert(index, child);
            child.parent = this;
            if (child.panel == null) return;
            Walk(child, e =>
            {
                if (e.HasCallbacks(typeof(AttachToPanelEvent)))
                {
                    using var evt = AttachToPanelEvent.GetPooled();
                    e.SendEvent(evt);
                }
                return true;
            });
        }

        public void RemoveAt(int index) => this[index].RemoveFromHierarchy();

        public void Clear()
        {
            if (contentContainer != this) { contentContainer.Clear(); return; }
            foreach (var child in children.ToArray()) child.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            var fc = focusController;
            if (fc?.focusedElement is VisualElement f && (f == this || f.IsChildOf(this))) fc.Focus(null);
            parent.children.Remove(this);
            parent = null;
            ForgetLayout();
        }

        void ForgetLayout()
        {
            sentLayout = default;
            foreach (var child in children) child.ForgetLayout();
        }

        /// <summary>Is <paramref name="child"/> a child of this element, at any depth?</summary>
        public bool Contains(VisualElement child) => child != null && child.IsChildOf(this);

        internal bool IsChildOf(VisualElement ancestor)
        {
            for (var e = parent; e != null; e = e.parent) if (e == ancestor) return true;
            return false;
        }

        internal IEnumerable<VisualElement> PhysicalChildren => children;

        /// <summary>Moves this element just before its sibling <paramref name="sibling"/>.</summary>
        public void PlaceBehind(VisualElement sibling)
        {
            if (sibling == null || parent == null || sibling.parent != parent) throw new ArgumentException("VisualElements are not siblings");
            parent.children.Remove(this);
            parent.children.Insert(parent.children.IndexOf(sibling), this);
        }

        // ---- classes ----

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => classes.Contains(cls);

        // ---- state ----

        bool enabledSelf = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            enabledSelf = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        /// <summary>The resolved visibility: the nearest set value up the tree, else visible.</summary>
        public bool visible
        {
            get
            {
                for (var e = this; e != null; e = e.parent)
                {
                    Visibility? v = e.inline.Enum<Visibility>("visibility");
                    if (v.HasValue) return v.Value == Visibility.Visible;
                }
                return true;
            }
        }

        public IVisualElementScheduler schedule => scheduler ??= new Scheduler(this);

        /// <summary>Kept only for the caller's sake: nothing is drawn.</summary>
        public void MarkDirtyRepaint() { }

        // ---- geometry (from the style alone) ----

        /// <summary>The rectangle in the parent's space: style left/top (or right/bottom) and the resolved size.</summary>
        public Rect layout
        {
            get
            {
                float w = resolvedStyle.width, h = resolvedStyle.height;
                float pw = parent?.resolvedStyle.width ?? 0f, ph = parent?.resolvedStyle.height ?? 0f;
                Length? l = inline.Len("left"), t = inline.Len("top"), r = inline.Len("right"), b = inline.Len("bottom");
                float x = l.HasValue ? l.Value.Pixels(pw) : r.HasValue ? pw - w - r.Value.Pixels(pw) : 0f;
                float y = t.HasValue ? t.Value.Pixels(ph) : b.HasValue ? ph - h - b.Value.Pixels(ph) : 0f;
                return new Rect(x, y, w, h);
            }
        }

        public Rect worldBound
        {
            get
            {
                Rect own = layout;
                if (parent == null) return own;
                Rect p = parent.worldBound;
                return new Rect(p.x + own.x, p.y + own.y, own.width, own.height);
            }
        }

        public Rect contentRect => new Rect(0f, 0f, resolvedStyle.width, resolvedStyle.height);

        public Vector2 WorldToLocal(Vector2 p)
        {
            Rect w = worldBound;
            return new Vector2(p.x - w.x, p.y - w.y);
        }

        // ---- queries ----

        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            T found = null;
            Walk(this, e =>
            {
                if (found == null && e is T t && Matches(e, name, className)) found = t;
                return found == null;
            });
            return found;
        }

        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(this, name, new[] { className });

        internal static bool Matches(VisualElement e, string name, params string[] classNames)
        {
            if (name != null && e.name != name) return false;
            foreach (string c in classNames ?? Array.Empty<string>()) if (c != null && !e.ClassListContains(c)) return false;
            return true;
        }

        /// <summary>Visits <paramref name="e"/> and its descendants in order while <paramref name="visit"/> says go on.</summary>
        internal static bool Walk(VisualElement e, Func<VisualElement, bool> visit)
        {
            if (!visit(e)) return false;
            foreach (var child in e.children.ToArray()) if (!Walk(child, visit)) return false;
            return true;
        }

        // ---- events ----

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            foreach (var c in callbacks) if (c.type == typeof(TEventType) && c.callback.Equals(callback) && c.phase == useTrickleDown) return;
            callbacks.Add((typeof(TEventType), callback, useTrickleDown));
            if (typeof(TEventType) == typeof(GeometryChangedEvent)) UIRuntime.Watch(this);
        }

        internal bool HasCallbacks(Type type) => callbacks.Exists(c => c.type == type);

        /// <summary>Dispatches <paramref name="e"/> at once: trickling down from the root to its target, at the target,
        /// then bubbling up the parents, until a callback stops its propagation.</summary>
        public override void SendEvent(EventBase e)
        {
            if (e == null) return;
            if (e.target == null) e.target = this;
            var target = e.target as VisualElement ?? this;
            var path = new List<VisualElement>();
            for (var p = target; p != null; p = p.parent) path.Add(p);
            if (e.tricklesDown)
            {
                for (int i = path.Count - 1; i >= 1 && !e.isPropagationStopped; i--) path[i].Invoke(e, TrickleDown.TrickleDown);
            }
            if (e.isPropagationStopped) return;
            target.Invoke(e, TrickleDown.TrickleDown);
            target.Invoke(e, TrickleDown.NoTrickleDown);
            if (!e.bubbles) return;
            for (int i = 1; i < path.Count && !e.isPropagationStopped; i++) path[i].Invoke(e, TrickleDown.NoTrickleDown);
        }

        /// <summary>Runs this element's callbacks for <paramref name="e"/> in one phase; a disabled element gets no
        /// input events, and an exception in a callback is logged, as in Unity.</summary>
        void Invoke(EventBase e, TrickleDown phase)
        {
            if (e.skipsDisabled && !enabledInHierarchy) return;
            e.currentTarget = this;
            if (phase == TrickleDown.NoTrickleDown) HandleEventBubbleUp(e);
            foreach (var c in callbacks.ToArray())
            {
                if (c.phase != phase || c.type != e.GetType()) continue;
                try { c.callback.DynamicInvoke(e); }
                catch (System.Reflection.TargetInvocationException x) { Debug.LogException(x.InnerException ?? x); }
            }
        }

        /// <summary>The element's own reaction to an event passing it on the way up (a Button's click).</summary>
        protected virtual void HandleEventBubbleUp(EventBase e) { }
    }

    /// <summary>The style sheets of an element: the stand-in applies none, so adding one does nothing.</summary>
    public struct VisualElementStyleSheetSet
    {
        public void Add(StyleSheet styleSheet) { }
    }

    /// <summary>The result of a Query: the matching elements, in tree order.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name;
        readonly string[] classes;

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            this.root = root;
            this.name = name;
            this.classes = classes;
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            string n = name;
            string[] c = classes;
            VisualElement.Walk(root, e =>
            {
                if (e is T t && VisualElement.Matches(e, n, c)) list.Add(t);
                return true;
            });
            return list;
        }
    }
}
