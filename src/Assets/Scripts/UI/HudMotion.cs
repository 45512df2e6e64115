using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// The HUD's motion: panels that slide or fade in and out, numbers that pop, values that
    /// ease. With motion turned off in the options (Gfx.Motion) everything happens at once.
    /// A revealing element carries "m-rev" (plus its direction class, e.g. "m-rev--right"); shown,
    /// it also carries "m-rev--in", and the stylesheet's transitions do the rest.
    public static class HudMotion
    {
        /// How long the stylesheet's reveal transition lasts, in milliseconds.
        const long RevealMs = 220;

        /// Whether the HUD animates.
        public static bool On => Gfx.Motion;

        /// Makes the element a revealing one, hidden at first, and returns it.
        public static T Reveals<T>(this T el, string cls = null) where T : VisualElement
        {
            el.AddToClassList("m-rev");
            if (!string.IsNullOrEmpty(cls))
            {
                el.AddToClassList(cls);
            }
            el.style.display = DisplayStyle.None;
            return el;
        }

        /// Whether the element is shown (or on its way in).
        public static bool Shown(VisualElement el)
        {
            return el.ClassListContains("m-rev--in");
        }

        /// Brings the element in or takes it out, animated when motion is on.
        public static void Present(VisualElement el, bool show)
        {
            if (show == Shown(el))
            {
                return;
            }
            if (show)
            {
                el.style.display = DisplayStyle.Flex;
                el.AddToClassList("m-rev--in");
                return;
            }
            el.RemoveFromClassList("m-rev--in");
            if (!On)
            {
                el.style.display = DisplayStyle.None;
                return;
            }
            // Hidden for good once the transition is over, unless it came back meanwhile.
            el.schedule.Execute(() =>
            {
                if (!Shown(el))
                {
                    el.style.display = DisplayStyle.None;
                }
            }).StartingIn(RevealMs);
        }

        /// Takes the element out at once, without a transition.
        public static void Hide(VisualElement el)
        {
            el.RemoveFromClassList("m-rev--in");
            el.style.display = DisplayStyle.None;
        }

        /// Adds the class for a moment (a pop or a dip of a number).
        public static void Pulse(VisualElement el, string cls, int ms)
        {
            if (!On)
            {
                return;
            }
            el.AddToClassList(cls);
            el.schedule.Execute(() => el.RemoveFromClassList(cls)).StartingIn(ms);
        }

        /// Moves `current` toward `target`, a share `rate` per second (exponential ease).
        public static float Approach(float current, float target, float rate, float dt)
        {
            if (!On)
            {
                return target;
            }
            return Mathf.Lerp(current, target, 1f - (float)System.Math.Exp(-rate * dt));
        }
    }
}
