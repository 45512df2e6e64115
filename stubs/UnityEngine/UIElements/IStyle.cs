// Part of the stand-in for Unity's UI Toolkit (UnityEngine.UIElements): an element's inline style, whose values
// are stored and read back, and its resolved style, worked out from them (no layout engine: sizes come from the
// style alone).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>The inline style of an element.</summary>
    public interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleLength top { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    /// <summary>The style values set on one element; an unset value reads back with the keyword Null.</summary>
    internal sealed class InlineStyle : IStyle
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        T Get<T>(string name, T unset) => values.TryGetValue(name, out object v) ? (T)v : unset;

        void Set(string name, object value, StyleKeyword keyword)
        {
            if (keyword == StyleKeyword.Null) values.Remove(name);
            else values[name] = value;
        }

        /// <summary>The length set in pixels or percent, or null when unset or a keyword.</summary>
        internal Length? Len(string name) =>
            values.TryGetValue(name, out object v) && v is StyleLength l && l.keyword == StyleKeyword.Undefined ? l.value : (Length?)null;

        /// <summary>The enum value set, or null when unset or a keyword.</summary>
        internal T? Enum<T>(string name) where T : struct, System.IConvertible =>
            values.TryGetValue(name, out object v) && v is StyleEnum<T> e && e.keyword == StyleKeyword.Undefined ? e.value : (T?)null;

        static readonly StyleLength L = StyleKeyword.Null;
        static readonly StyleFloat F = StyleKeyword.Null;
        static readonly StyleColor C = StyleKeyword.Null;

        public StyleEnum<Align> alignItems { get => Get(nameof(alignItems), new StyleEnum<Align>(StyleKeyword.Null)); set => Set(nameof(alignItems), value, value.keyword); }
        public StyleEnum<Align> alignSelf { get => Get(nameof(alignSelf), new StyleEnum<Align>(StyleKeyword.Null)); set => Set(nameof(alignSelf), value, value.keyword); }
        public StyleColor backgroundColor { get => Get(nameof(backgroundColor), C); set => Set(nameof(backgroundColor), value, value.keyword); }
        public StyleBackground backgroundImage { get => Get(nameof(backgroundImage), new StyleBackground(StyleKeyword.Null)); set => Set(nameof(backgroundImage), value, value.keyword); }
        public StyleColor borderBottomColor { get => Get(nameof(borderBottomColor), C); set => Set(nameof(borderBottomColor), value, value.keyword); }
        public StyleLength borderBottomLeftRadius { get => Get(nameof(borderBottomLeftRadius), L); set => Set(nameof(borderBottomLeftRadius), value, value.keyword); }
        public StyleLength borderBottomRightRadius { get => Get(nameof(borderBottomRightRadius), L); set => Set(nameof(borderBottomRightRadius), value, value.keyword); }
        public StyleFloat borderBottomWidth { get => Get(nameof(borderBottomWidth), F); set => Set(nameof(borderBottomWidth), value, value.keyword); }
        public StyleColor borderLeftColor { get => Get(nameof(borderLeftColor), C); set => Set(nameof(borderLeftColor), value, value.keyword); }
        public StyleFloat borderLeftWidth { get => Get(nameof(borderLeftWidth), F); set => Set(nameof(borderLeftWidth), value, value.keyword); }
        public StyleColor borderRightColor { get => Get(nameof(borderRightColor), C); set => Set(nameof(borderRightColor), value, value.keyword); }
        public StyleFloat borderRightWidth { get => Get(nameof(borderRightWidth), F); set => Set(nameof(borderRightWidth), value, value.keyword); }
        public StyleColor borderTopColor { get => Get(nameof(borderTopColor), C); set => Set(nameof(borderTopColor), value, value.keyword); }
        public StyleLength borderTopLeftRadius { get => Get(nameof(borderTopLeftRadius), L); set => Set(nameof(borderTopLeftRadius), value, value.keyword); }
        public StyleLength borderTopRightRadius { get => Get(nameof(borderTopRightRadius), L); set => Set(nameof(borderTopRightRadius), value, value.keyword); }
        public StyleFloat borderTopWidth { get => Get(nameof(borderTopWidth), F); set => Set(nameof(borderTopWidth), value, value.keyword); }
        public StyleLength bottom { get => Get(nameof(bottom), L); set => Set(nameof(bottom), value, value.keyword); }
        public StyleColor color { get => Get(nameof(color), C); set => Set(nameof(color), value, value.keyword); }
        public StyleEnum<DisplayStyle> display { get => Get(nameof(display), new StyleEnum<DisplayStyle>(StyleKeyword.Null)); set => Set(nameof(display), value, value.keyword); }
        public StyleLength flexBasis { get => Get(nameof(flexBasis), L); set => Set(nameof(flexBasis), value, value.keyword); }
        public StyleFloat flexGrow { get => Get(nameof(flexGrow), F); set => Set(nameof(flexGrow), value, value.keyword); }
        public StyleFloat flexShrink { get => Get(nameof(flexShrink), F); set => Set(nameof(flexShrink), value, value.keyword); }
        public StyleEnum<Wrap> flexWrap { get => Get(nameof(flexWrap), new StyleEnum<Wrap>(StyleKeyword.Null)); set => Set(nameof(flexWrap), value, value.keyword); }
        public StyleLength fontSize { get => Get(nameof(fontSize), L); set => Set(nameof(fontSize), value, value.keyword); }
        public StyleLength height { get => Get(nameof(height), L); set => Set(nameof(height), value, value.keyword); }
        public StyleEnum<Justify> justifyContent { get => Get(nameof(justifyContent), new StyleEnum<Justify>(StyleKeyword.Null)); set => Set(nameof(justifyContent), value, value.keyword); }
        public StyleLength left { get => Get(nameof(left), L); set => Set(nameof(left), value, value.keyword); }
        public StyleLength letterSpacing { get => Get(nameof(letterSpacing), L); set => Set(nameof(letterSpacing), value, value.keyword); }
        public StyleLength marginBottom { get => Get(nameof(marginBottom), L); set => Set(nameof(marginBottom), value, value.keyword); }
        public StyleLength marginLeft { get => Get(nameof(marginLeft), L); set => Set(nameof(marginLeft), value, value.keyword); }
        public StyleLength marginRight { get => Get(nameof(marginRight), L); set => Set(nameof(marginRight), value, value.keyword); }
        public StyleLength marginTop { get => Get(nameof(marginTop), L); set => Set(nameof(marginTop), value, value.keyword); }
        public StyleLength maxWidth { get => Get(nameof(maxWidth), L); set => Set(nameof(maxWidth), value, value.keyword); }
        public StyleLength minHeight { get => Get(nameof(minHeight), L); set => Set(nameof(minHeight), value, value.keyword); }
        public StyleLength minWidth { get => Get(nameof(minWidth), L); set => Set(nameof(minWidth), value, value.keyword); }
        public StyleFloat opacity { get => Get(nameof(opacity), F); set => Set(nameof(opacity), value, value.keyword); }
        public StyleEnum<Overflow> overflow { get => Get(nameof(overflow), new StyleEnum<Overflow>(StyleKeyword.Null)); set => Set(nameof(overflow), value, value.keyword); }
        public StyleLength paddingBottom { get => Get(nameof(paddingBottom), L); set => Set(nameof(paddingBottom), value, value.keyword); }
        public StyleLength paddingLeft { get => Get(nameof(paddingLeft), L); set => Set(nameof(paddingLeft), value, value.keyword); }
        public StyleLength paddingRight { get => Get(nameof(paddingRight), L); set => Set(nameof(paddingRight), value, value.keyword); }
        public StyleLength paddingTop { get => Get(nameof(paddingTop), L); set => Set(nameof(paddingTop), value, value.keyword); }
        public StyleEnum<Position> position { get => Get(nameof(position), new StyleEnum<Position>(StyleKeyword.Null)); set => Set(nameof(position), value, value.keyword); }
        public StyleLength right { get => Get(nameof(right), L); set => Set(nameof(right), value, value.keyword); }
        public StyleRotate rotate { get => Get(nameof(rotate), new StyleRotate(StyleKeyword.Null)); set => Set(nameof(rotate), value, value.keyword); }
        public StyleScale scale { get => Get(nameof(scale), new StyleScale(StyleKeyword.Null)); set => Set(nameof(scale), value, value.keyword); }
        public StyleLength top { get => Get(nameof(top), L); set => Set(nameof(top), value, value.keyword); }
        public StyleTransformOrigin transformOrigin { get => Get(nameof(transformOrigin), new StyleTransformOrigin(StyleKeyword.Null)); set => Set(nameof(transformOrigin), value, value.keyword); }
        public StyleTranslate translate { get => Get(nameof(translate), new StyleTranslate(StyleKeyword.Null)); set => Set(nameof(translate), value, value.keyword); }
        public StyleColor unityBackgroundImageTintColor { get => Get(nameof(unityBackgroundImageTintColor), C); set => Set(nameof(unityBackgroundImageTintColor), value, value.keyword); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get(nameof(unityTextAlign), new StyleEnum<TextAnchor>(StyleKeyword.Null)); set => Set(nameof(unityTextAlign), value, value.keyword); }
        public StyleEnum<Visibility> visibility { get => Get(nameof(visibility), new StyleEnum<Visibility>(StyleKeyword.Null)); set => Set(nameof(visibility), value, value.keyword); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get(nameof(whiteSpace), new StyleEnum<WhiteSpace>(StyleKeyword.Null)); set => Set(nameof(whiteSpace), value, value.keyword); }
        public StyleLength width { get => Get(nameof(width), L); set => Set(nameof(width), value, value.keyword); }
    }

    /// <summary>The computed style of an element (what the client reads back).</summary>
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
    }

    /// <summary>Sizes from the element's own style (pixels, or percent of the parent); unset gives 0, except the
    /// panel's root, which has the panel's size, and an absolute element pinned to both sides, which spans them.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement element;
        public ResolvedStyle(VisualElement element) { this.element = element; }

        /// <summary>
        /// Each read works the size out afresh from the inline style, so a change of width shows at
        /// once; Unity's resolved style only reflects the last layout pass, so a change shows there
        /// after the next layout.
        /// </summary>
        public float width => Size(true);
        public float height => Size(false);

        float Size(bool horizontal)
        {
            var e = element;
            if (e.parent == null && e.panel is Panel root && root.visualTree == e)
                return horizontal ? root.size.x : root.size.y;
            // An element with no parent that is not the panel's root resolves against 0 but still
            // returns a pixel width set on it; in Unity an element not laid out yet reports NaN.
            float whole = e.parent == null ? 0f
                : horizontal ? e.parent.resolvedStyle.width : e.parent.resolvedStyle.height;
            // Only inline values count: stylesheet rules, minWidth, maxWidth, flexGrow, flexBasis,
            // padding and borders never change the result, while Unity's resolved size comes from
            // a layout that uses all of them.
            Length? own = e.inline.Len(horizontal ? "width" : "height");
            if (own.HasValue) return own.Value.Pixels(whole);
            Length? a = e.inline.Len(horizontal ? "left" : "top"), b = e.inline.Len(horizontal ? "right" : "bottom");
            if (e.inline.Enum<Position>("position") == Position.Absolute && a.HasValue && b.HasValue)
                return System.Math.Max(0f, whole - a.Value.Pixels(whole) - b.Value.Pixels(whole));
            // An unset size, or one set to a keyword such as Auto, gives 0 here; in Unity a child
            // of a column container stretches to its parent's width by default, and its height
            // follows its content.
            return 0f;
        }
    }
}
