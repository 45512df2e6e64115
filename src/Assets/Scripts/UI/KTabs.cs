using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// A row of tabs ("k-tabs"), one selected ("k-tab--on"). The pill form ("k-tabs--pill") is a
    /// segmented control whose tabs share the width.
    public class KTabs : VisualElement
    {
        readonly Action<string> onSelect;
        readonly Dictionary<string, Button> tabs = new Dictionary<string, Button>();

        public KTabs(Action<string> onSelect, bool pill = false)
        {
            this.onSelect = onSelect;
            AddToClassList("k-tabs");
            EnableInClassList("k-tabs--pill", pill);
        }

        /// Adds a tab; `badge` is a small count or mark beside its label.
        public KTabs Add(string id, string label, string badge = null)
        {
            Button tab = new Button(() => Select(id, true));
            tab.RemoveFromClassList(Button.ussClassName);
            Ui.Cls(tab, "k-tab");
            Ui.In(K.Text(label, "k-tab__label"), tab);
            if (!string.IsNullOrEmpty(badge))
            {
                Ui.In(K.Text(badge, "k-tab__badge"), tab);
            }
            tabs[id] = tab;
            Add(tab);
            return this;
        }

        /// Marks the tab as selected; with `notify` the owner hears of it.
        public void Select(string id, bool notify)
        {
            foreach (KeyValuePair<string, Button> tab in tabs)
            {
                tab.Value.EnableInClassList("k-tab--on", tab.Key == id);
            }
            if (notify)
            {
                onSelect?.Invoke(id);
            }
        }
    }
}
