// Part of the stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the controls the client builds (text,
// buttons, fields, slider, scroll view, image). Their values are kept; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
    }

    public static class INotifyValueChangedExtensions
    {
        /// <summary>Calls <paramref name="callback"/> with a ChangeEvent each time the control's value changes.</summary>
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement element)) return false;
            element.RegisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        public static readonly string ussClassName = "unity-text-element";
        string textValue = "";

        public TextElement() { AddToClassList(ussClassName); }

        public virtual string text { get => textValue; set => textValue = value ?? ""; }
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";

        public Label() : this("") { }
        public Label(string text)
        {
            AddToClassList(ussClassName);
            this.text = text;
        }
    }

    /// <summary>A button: a ClickEvent reaching it (enabled) raises <see cref="clicked"/>, then the click callbacks.</summary>
    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";

        public event Action clicked;

        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
        }

        protected override void HandleEventBubbleUp(EventBase e)
        {
            if (!(e is ClickEvent) || clicked == null) return;
            try { clicked(); }
            catch (Exception x) { Debug.LogException(x); }
        }
    }

    /// <summary>A field holding a value; changing it in a panel sends a ChangeEvent, as in Unity.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        protected TValueType rawValue;

        protected BaseField() { focusable = true; }

        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(rawValue, value)) return;
                TValueType previous = rawValue;
                SetValueWithoutNotify(value);
                if (panel == null || EqualityComparer<TValueType>.Default.Equals(previous, rawValue)) return;
                using var e = ChangeEvent<TValueType>.GetPooled(previous, rawValue);
                e.target = this;
                SendEvent(e);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => rawValue = newValue;
    }

    /// <summary>What a text field shows while empty, and its other editing settings.</summary>
    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public class TextField : BaseField<string>, ITextEdition
    {
        public static readonly string ussClassName = "unity-text-field";

        public TextField()
        {
            AddToClassList(ussClassName);
            rawValue = "";
        }

        public int maxLength { get; set; } = -1;
        public bool isPasswordField { get; set; }
        public ITextEdition textEdition => this;
        string placeholder;
        string ITextEdition.placeholder { get => placeholder; set => placeholder = value; }

        /// <summary>Keeps the text, cut to <see cref="maxLength"/> when one is set.</summary>
        public override void SetValueWithoutNotify(string newValue)
        {
            newValue ??= "";
            if (maxLength >= 0 && newValue.Length > maxLength) newValue = newValue.Substring(0, maxLength);
            rawValue = newValue;
        }
    }

    /// <summary>A slider between <see cref="lowValue"/> and <see cref="highValue"/>; the value is kept in that range.</summary>
    public class Slider : BaseField<float>
    {
        readonly float lowValue, highValue;

        public Slider(float start, float end)
        {
            lowValue = Math.Min(start, end);
            highValue = Math.Max(start, end);
        }

        public override void SetValueWithoutNotify(float newValue) => rawValue = Mathf.Clamp(newValue, lowValue, highValue);
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    /// <summary>A scrolling box: children go into its <see cref="contentContainer"/>.</summary>
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        readonly VisualElement content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            var viewport = new VisualElement { name = "unity-content-viewport" };
            content = new VisualElement { name = "unity-content-container" };
            viewport.Add(content);
            HierarchyInsert(0, viewport);
        }

        public override VisualElement contentContainer => content ?? this;
        public Vector2 scrollOffset { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
    }

    /// <summary>An element showing a texture or sprite.</summary>
    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";

        public Image() { AddToClassList(ussClassName); }

        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
    }
}
