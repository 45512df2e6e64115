// Part of the stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the events the client listens to.
// An element's SendEvent dispatches one at once (see VisualElement.SendEvent); GetPooled gives a fresh event.
using System;

namespace UnityEngine.UIElements
{
    public abstract class EventBase : IDisposable
    {
        /// <summary>The element the event is for; SendEvent sets it to the sender when unset.</summary>
        public IEventHandler target { get; set; }
        /// <summary>The element whose callbacks run now.</summary>
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }

        internal virtual bool bubbles => true;
        internal virtual bool tricklesDown => true;
        /// <summary>Input events skip disabled elements, as in Unity.</summary>
        internal virtual bool skipsDisabled => false;

        public void StopPropagation() => isPropagationStopped = true;

        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    /// <summary>A pointer (mouse, touch) event; <see cref="localPosition"/> is <see cref="position"/> in the space of
    /// the element whose callbacks run.</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        /// <summary>The position in panel space.</summary>
        public Vector3 position { get; set; }
        public Vector3 localPosition => currentTarget is VisualElement e ? (Vector3)e.WorldToLocal(position) : position;
        internal override bool skipsDisabled => true;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    /// <summary>A click: sent to a Button, it also raises the button's <c>clicked</c>.</summary>
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
        /// <summary>The mouse position in panel space.</summary>
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition => currentTarget is VisualElement e ? e.WorldToLocal(mousePosition) : mousePosition;
        internal override bool skipsDisabled => true;
    }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; set; }
        internal override bool skipsDisabled => true;
    }

    /// <summary>Sent to an element taking the focus (it bubbles).</summary>
    public sealed class FocusInEvent : EventBase<FocusInEvent> { }

    /// <summary>Sent to an element losing the focus (it bubbles).</summary>
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    /// <summary>Sent when an element's rectangle in a panel changes (from an empty one at first).</summary>
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    /// <summary>Sent to each element of a subtree that joins a tree in a panel.</summary>
    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    /// <summary>Sent by a field whose value changes.</summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) =>
            new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }
}
