using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The base of every deck page: its root element, the session and app it works with, and the
    /// layout helpers the pages share (title bar, tab strip, card strip, balances, swipe).
    /// </summary>
    public abstract class DeckPage : IDeckPage
    {
        /// <summary>The page's own element; the deck shows it while the page is open.</summary>
        public VisualElement Root { get; }
        protected GameSession Session { get; }
        protected SelbevanApp App { get; }

        public abstract string Id { get; }
        public abstract string Icon { get; }
        public abstract string Hotkey { get; }

        /// <summary>Whether the page can be opened now.</summary>
        public virtual bool Available => true;

        /// <summary>Phone layout: one column, the shared title bar, swipes between tabs.</summary>
        protected static bool Narrow => SelbevanApp.Device == DeviceClass.Phone;

        /// <summary>Tablet layout: stacked, with the action bar at the bottom.</summary>
        protected static bool Tall => SelbevanApp.Device == DeviceClass.Tablet;

        string answer;   // the reason of the server's last answer to the page ("" = done); null before any
        float answerUntil;

        /// <summary>Whether the deck shows this page now.</summary>
        protected bool Visible => App.Deck != null && App.Deck.IsOpen && App.Deck.CurrentId == Id;

        protected DeckPage(GameSession session, SelbevanApp app)
        {
            Session = session;
            App = app;
            Root = new VisualElement();
            Root.AddToClassList("d-page");
        }

        /// <summary>Called when the deck enters the page.</summary>
        public virtual void Show() => Refresh();

        /// <summary>Rebuilds the page's content.</summary>
        public abstract void Refresh();

        /// <summary>Keeps the server's answer to the page's last action: it shows for five seconds, as the shop's
        /// notices do, and the open page redraws when it comes and when it expires.</summary>
        protected void Answered(string reason)
        {
            answer = reason;
            answerUntil = Time.unscaledTime + 5f;
            if (!Visible) return;
            Refresh();
            Root.schedule.Execute(() => { if (Visible && Time.unscaledTime >= answerUntil) Refresh(); }).StartingIn(5200);
        }

        /// <summary>The last answer, while it holds, into <paramref name="into"/>.</summary>
        protected void AnswerInto(VisualElement into)
        {
            if (answer != null && Time.unscaledTime < answerUntil) Ui.In(SocialActions.Result(answer), into);
        }

        /// <summary>One step back inside the page; false when there is none, so the deck steps back instead.</summary>
        public virtual bool Back() => false;

        /// <summary>The page title. On phones it titles the deck's shared bar; elsewhere it is a row in
        /// <paramref name="into"/>. Returns the slot after the title: child 0 is the title, child 1 a spacer, so
        /// what a caller places behind child 1 sits right after the title.</summary>
        protected VisualElement Header(string title, VisualElement into)
        {
            var phone = App?.Deck?.Phone;
            if (Narrow && phone != null)
            {
                phone.SyncBalances();
                return phone.SetHeader(title);
            }
            var row = Ui.In(K.Box("d-header", "row", "no-shrink"), into);
            Ui.In(K.Text(title ?? "", "t-24", "t-light", "nowrap"), row);
            Ui.In(K.Spacer(), row);
            return row;
        }

        /// <summary>The fixed action bar at the bottom of <paramref name="into"/>.</summary>
        protected VisualElement ActionBar(VisualElement into) => Ui.In(K.Box("d-actionbar", "no-shrink"), into);

        /// <summary>Reports a horizontal swipe over <paramref name="target"/>: +1 for the next item (finger to
        /// the left), -1 for the previous one.</summary>
        protected void Swipe(VisualElement target, Action<int> onSwipe)
        {
            Vector2 from = Vector2.zero;
            bool down = false;
            target.RegisterCallback<PointerDownEvent>(evt => { from = evt.position; down = true; }, TrickleDown.TrickleDown);
            target.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!down) return;
                down = false;
                Vector2 delta = (Vector2)evt.position - from;
                if (Mathf.Abs(delta.x) >= 60f && Mathf.Abs(delta.x) > 1.5f * Mathf.Abs(delta.y))
                    onSwipe(delta.x < 0 ? 1 : -1);
            }, TrickleDown.TrickleDown);
        }

        /// <summary>The id <paramref name="dir"/> steps from <paramref name="current"/>, held at the ends.</summary>
        protected static string StepId(IReadOnlyList<string> ids, string current, int dir)
        {
            if (ids == null || ids.Count == 0) return current;
            int at = -1;
            for (int i = 0; i < ids.Count; i++)
                if (ids[i] == current) at = i;
            return ids[Mathf.Clamp(at + dir, 0, ids.Count - 1)];
        }

        /// <summary>Puts a tab bar into <paramref name="into"/>; on phones in a strip that scrolls sideways.</summary>
        public static VisualElement TabStrip(KTabs tabs, VisualElement into)
        {
            if (!Narrow) return Ui.In(tabs, into);
            var strip = CardStrip(into, "d-tabstrip");
            Ui.In(tabs, strip);
            return strip;
        }

        /// <summary>A balance chip (credits or premium) for a page's heading.</summary>
        public static VisualElement Balance(string icon, string text, Color color) => Deck.BalanceChip(icon, text, color);

        /// <summary>A row of cards that scrolls sideways, inside <paramref name="into"/>.</summary>
        public static VisualElement CardStrip(VisualElement into, string cls)
        {
            var strip = new ScrollView(ScrollViewMode.Horizontal)
            {
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            strip.AddToClassList(cls);
            return Ui.In<VisualElement>(strip, into);
        }
    }
}
