using System;
using System.Collections.Generic;
using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// The widget kit: every screen builds its elements from these. Each widget is a plain
    /// UI Toolkit element with the kit's USS classes ("k-…"); the caller's classes come on top.
    /// Texts are passed in already translated.
    public static class K
    {
        /// A button's weight.
        public enum Tone { Primary, Secondary, Ghost, Danger }

        /// A button's size.
        public enum Size { S, M, L }

        /// A badge's colour.
        public enum BadgeTone { Neutral, Accent, Info, Success, Warning, Danger, Premium }

        /// A notice's colour.
        public enum NoticeTone { Info, Success, Warning, Danger }

        /// Icon textures by name, loaded once from Resources/Icons; null when there is no such art.
        static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();

        /// A plain element with the given classes.
        public static VisualElement Box(params string[] classes)
        {
            return Ui.Cls(new VisualElement(), classes);
        }

        /// A horizontal container.
        public static VisualElement Row(params string[] classes)
        {
            return Ui.Cls(Box("row"), classes);
        }

        /// A vertical container.
        public static VisualElement Col(params string[] classes)
        {
            return Ui.Cls(Box("col"), classes);
        }

        /// Takes up the free room in a row or column.
        public static VisualElement Spacer()
        {
            return Box("k-spacer");
        }

        /// A raised panel.
        public static VisualElement Card(params string[] classes)
        {
            return Ui.Cls(Box("k-card"), classes);
        }

        /// A sunken panel.
        public static VisualElement Well(params string[] classes)
        {
            return Ui.Cls(Box("k-well"), classes);
        }

        /// A thin line between groups.
        public static VisualElement Divider()
        {
            return Box("k-divider");
        }

        /// A vertical scroll area; add to its contentContainer.
        public static ScrollView Scroll(params string[] classes)
        {
            return Ui.Cls(new ScrollView(ScrollViewMode.Vertical), "k-scroll").Cls(classes);
        }

        /// A text.
        public static Label Text(string text, params string[] classes)
        {
            return Ui.Cls(new Label(text ?? ""), "k-text").Cls(classes);
        }

        /// A section heading; `first` for the heading at the top of a column.
        public static Label Section(string title, bool first = false)
        {
            Label label = Text(title, "k-section");
            label.EnableInClassList("k-section--first", first);
            return label;
        }

        /// A small heading above a group.
        public static Label Caption(string text)
        {
            return Text(text, "k-caption");
        }

        /// The quiet text shown where a list has nothing.
        public static Label Empty(string text)
        {
            return Text(text, "k-empty");
        }

        /// A small coloured tag.
        public static Label Badge(string text, BadgeTone tone)
        {
            return Text(text, "k-badge", "k-badge--" + tone.ToString().ToLowerInvariant());
        }

        /// A key cap, as a keyboard shortcut is shown.
        public static Label Key(string keycap)
        {
            return Text(keycap, "k-key");
        }

        /// A coloured message box with a title and, when given, a body.
        public static VisualElement Notice(NoticeTone tone, string title, string body = null)
        {
            VisualElement notice = Box("k-notice", "k-notice--" + tone.ToString().ToLowerInvariant());
            Ui.In(Text(title, "k-notice__title"), notice);
            if (!string.IsNullOrEmpty(body))
            {
                Ui.In(Text(body, "k-notice__body"), notice);
            }
            return notice;
        }

        /// A label and its value on one line; the value is the Label of class "k-kv__v".
        public static VisualElement KeyValue(string key, string value)
        {
            VisualElement row = Box("k-kv");
            Ui.In(Text(key, "k-kv__k"), row);
            Ui.In(Text(value, "k-kv__v"), row);
            return row;
        }

        /// A figure with its caption below; `valueClass` styles the figure.
        public static VisualElement Stat(string label, string value, string valueClass = null)
        {
            VisualElement stat = Box("k-stat");
            Ui.In(Text(value, "k-stat__v", valueClass), stat);
            Ui.In(Text(label, "k-stat__k"), stat);
            return stat;
        }

        /// An amount with its currency's icon; red when the player can't afford it.
        public static VisualElement Price(long amount, Currency currency = Currency.Money, bool affordable = true)
        {
            bool premium = currency == Currency.Premium;
            Color color = !affordable ? Theme.Danger : premium ? Theme.ValuePremium : Theme.ValueCredits;
            VisualElement price = Box("k-price");
            price.EnableInClassList("k-price--short", !affordable);
            Ui.In(Icon(premium ? "gem" : "wallet", 14f, color), price);
            Ui.In(Text(I18n.Number(amount), "k-price__v"), price).style.color = color;
            return price;
        }

        /// An icon from Resources/Icons, square, tinted. Without the art it is an empty square.
        public static VisualElement Icon(string name, float size, Color tint)
        {
            VisualElement icon = Box("k-icon");
            icon.pickingMode = PickingMode.Ignore;
            icon.style.width = size;
            icon.style.height = size;
            icon.style.flexShrink = 0f;
            Texture2D art = IconArt(name);
            if (art != null)
            {
                icon.style.backgroundImage = art;
            }
            SetIconTint(icon, tint);
            return icon;
        }

        /// Recolours an icon made by Icon.
        public static void SetIconTint(VisualElement icon, Color tint)
        {
            icon.style.unityBackgroundImageTintColor = tint;
        }

        /// A button with a label and, when given, an icon before it. The label is the Label of
        /// class "k-btn__label"; change it with SetButtonText. `onClick` may be null.
        public static Button Button(string text, Action onClick, Tone tone = Tone.Secondary, Size size = Size.M,
                                    string icon = null)
        {
            Button button = new Button(onClick);
            button.RemoveFromClassList(UnityEngine.UIElements.Button.ussClassName);
            Ui.Cls(button, "k-btn", "k-btn--" + tone.ToString().ToLowerInvariant(),
                   "k-btn--" + size.ToString().ToLowerInvariant());
            if (!string.IsNullOrEmpty(icon))
            {
                float side = size == Size.L ? 20f : size == Size.M ? 16f : 14f;
                Ui.In(Icon(icon, side, tone == Tone.Primary ? Theme.TextInverse : Theme.TextPrimary), button)
                    .AddToClassList("k-btn__icon");
            }
            Ui.In(Text("", "k-btn__label"), button);
            SetButtonText(button, text);
            return button;
        }

        /// Sets the label of a button made by Button; an empty text hides the label.
        public static void SetButtonText(Button button, string text)
        {
            Label label = button.Q<Label>(className: "k-btn__label");
            if (label == null)
            {
                button.text = text;
                return;
            }
            label.text = text ?? "";
            Ui.Show(label, !string.IsNullOrWhiteSpace(text));
        }

        /// A square button showing only an icon, its child [0]; the tooltip names what it does.
        public static Button IconButton(string icon, Action onClick, string tooltip = null)
        {
            Button button = new Button(onClick);
            button.RemoveFromClassList(UnityEngine.UIElements.Button.ussClassName);
            Ui.Cls(button, "k-btn", "k-btn--ghost", "k-btn--icon");
            Ui.In(Icon(icon, 18f, Theme.TextSecondary), button);
            if (tooltip != null)
            {
                button.tooltip = tooltip;
            }
            return button;
        }

        /// A text field with its label above it (and a hint below it when given).
        public static KInput Input(string label = "", bool password = false, int maxLength = -1, string hint = null)
        {
            return new KInput(label, password, maxLength, hint);
        }

        static Texture2D IconArt(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (!icons.TryGetValue(name, out Texture2D art))
            {
                art = Resources.Load<Texture2D>("Icons/" + name);
                icons[name] = art;
            }
            return art;
        }
    }
}
