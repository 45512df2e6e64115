using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// A labelled text field, made by K.Input: label ("k-input__label"), the field
    /// ("k-input__field"), an optional hint and an error line shown by SetError.
    public class KInput : VisualElement
    {
        readonly Label label;
        readonly Label hint;
        readonly Label error;

        /// The text field itself.
        public TextField Field { get; }

        /// The text typed in.
        public string Value
        {
            get => Field.value;
            set => Field.value = value ?? "";
        }

        public KInput(string label, bool password, int maxLength, string hint)
        {
            AddToClassList("k-input");
            this.label = Ui.In(K.Text(label, "k-input__label"), this);
            Ui.Show(this.label, !string.IsNullOrEmpty(label));
            Field = Ui.In(new TextField { isPasswordField = password, maxLength = maxLength }, this);
            Field.AddToClassList("k-input__field");
            this.hint = Ui.In(K.Text(hint, "k-input__hint", "wrap"), this);
            Ui.Show(this.hint, !string.IsNullOrEmpty(hint));
            error = Ui.In(K.Text("", "k-input__error", "wrap"), this);
            Ui.Show(error, false);
        }

        /// Shows the message under the field and marks the field; null clears it.
        public void SetError(string message)
        {
            bool on = !string.IsNullOrEmpty(message);
            error.text = on ? message : "";
            Ui.Show(error, on);
            Field.EnableInClassList("k-input--error", on);
        }

        /// Runs the action when Enter is pressed in the field.
        public KInput OnSubmit(Action onEnter)
        {
            Field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    e.StopPropagation();
                    onEnter();
                }
            }, TrickleDown.TrickleDown);
            return this;
        }

        /// The compact form: no label above; the label becomes the placeholder.
        public KInput Small()
        {
            AddToClassList("k-input--small");
            if (label.text.Length > 0 && string.IsNullOrEmpty(Field.textEdition.placeholder))
            {
                Placeholder(label.text);
            }
            Ui.Show(label, false);
            return this;
        }

        /// The grey text shown while the field is empty.
        public KInput Placeholder(string text)
        {
            Field.textEdition.placeholder = text ?? "";
            return this;
        }
    }
}
