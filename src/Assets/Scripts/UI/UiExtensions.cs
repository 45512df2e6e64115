using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// The chained form of Ui.In: `K.Text("…").In(parent)`.
    public static class UiExtensions
    {
        /// Adds the child to the parent and returns the child.
        public static T In<T>(this T child, VisualElement parent) where T : VisualElement
        {
            return Ui.In(child, parent);
        }
    }
}
