using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// A progress bar ("k-bar"): a label and a value text above a track with its fill. Without
    /// a label the bar is only the track.
    public class KBar : VisualElement
    {
        /// What the bar measures; it picks the fill colour.
        public enum Tone { Accent, Hull, Shield, Energy, Cargo }

        readonly VisualElement fill;
        readonly Label text;

        /// `compact` drops the text line even with a label; `size` is 's', 'm' or 'l' (track height).
        public KBar(string label, Tone tone, bool compact = false, char size = 'm')
        {
            AddToClassList("k-bar");
            AddToClassList("k-bar--" + tone.ToString().ToLowerInvariant());
            AddToClassList("k-bar--" + size);
            bool head = !compact && !string.IsNullOrEmpty(label);
            VisualElement top = Ui.In(K.Row("k-bar__head"), this);
            Ui.In(K.Text(label, "k-bar__label", "grow"), top);
            text = Ui.In(K.Text("", "k-bar__text"), top);
            Ui.Show(top, head);
            VisualElement track = Ui.In(K.Box("k-bar__track"), this);
            fill = Ui.In(K.Box("k-bar__fill"), track);
            fill.style.backgroundColor = ToneColor(tone);
            fill.style.width = Length.Percent(0f);
        }

        /// Fills the bar to value/max and shows "value / max".
        public void Set(double value, double max)
        {
            float share = max > 0 ? Mathf.Clamp01((float)(value / max)) : 0f;
            fill.style.width = Length.Percent(share * 100f);
            text.text = I18n.Number((long)System.Math.Round(value)) + " / " + I18n.Number((long)System.Math.Round(max));
        }

        /// Fills the bar to the share (0..1), leaving the text as it is.
        public void Set(float share)
        {
            fill.style.width = Length.Percent(Mathf.Clamp01(share) * 100f);
        }

        /// Replaces the value text.
        public void SetText(string value)
        {
            text.text = value ?? "";
        }

        static Color ToneColor(Tone tone)
        {
            switch (tone)
            {
                case Tone.Hull: return Theme.VitalHull;
                case Tone.Shield: return Theme.VitalShield;
                case Tone.Energy: return Theme.VitalEnergy;
                case Tone.Cargo: return Theme.ValueCargo;
                default: return Theme.Accent;
            }
        }
    }
}
