using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The deck: the full-screen host of the menu pages (shop, ship, map, quests …). One page shows at a
    /// time. On phones the deck also holds the hub (<see cref="PhoneDeck"/>), the grid of pages and session
    /// actions the menu button opens, and the title bar every page shares.
    /// </summary>
    public class Deck
    {
        public readonly VisualElement Root;
        readonly GameSession session;
        readonly List<DeckPage> pages = new List<DeckPage>();
        readonly VisualElement body;
        DeckPage current;
        bool hubOpen;

        /// <summary>The phone's hub and title bar; null on other devices.</summary>
        public PhoneDeck Phone { get; }

        public IEnumerable<IDeckPage> Pages => pages;
        public bool IsOpen => current != null || hubOpen;
        public string CurrentId => current != null ? current.Id : "";
        public bool HubOpen => hubOpen;

        public Deck(GameSession session)
        {
            this.session = session;
            Root = Ui.Layer("deck");
            Ui.Show(Root, false);
            if (SelbevanApp.Device == DeviceClass.Phone)
            {
                Phone = new PhoneDeck(this, session);
                Ui.In(Phone.Bar, Root);
                Ui.In(Phone.Hub, Root);
            }
            body = Ui.In(K.Box("d-body", "grow"), Root);
            if (Phone == null) Ui.In(K.IconButton("x", Close).Cls("d-close"), Root);
        }

        public void Add(DeckPage page)
        {
            pages.Add(page);
            Ui.Show(Ui.In(page.Root, body), false);
        }

        /// <summary>Opens a page by id (an unknown id changes nothing).</summary>
        public void Open(string id)
        {
            var page = pages.Find(p => p.Id == id);
            if (page == null) return;
            if (current != null && current != page) Ui.Show(current.Root, false);
            current = page;
            hubOpen = false;
            session.ReleaseAllFiring();
            Ui.Show(Root, true);
            Ui.Show(body, true);
            if (Phone != null)
            {
                Ui.Show(Phone.Hub, false);
                Ui.Show(Phone.Bar, true);
                Phone.SetHeader(I18n.T("ui.page." + id));
                Phone.SyncBalances();
            }
            Ui.Show(page.Root, true);
            page.Show();
        }

        /// <summary>Opens the page, or closes it when it is the one open.</summary>
        public void Toggle(string id)
        {
            if (current != null && current.Id == id) Close();
            else Open(id);
        }

        /// <summary>One step back: inside the page first, then to the phone's hub, else shut.</summary>
        public void Back()
        {
            if (current != null && current.Back()) return;
            if (Phone != null && current != null) OpenHub();
            else Close();
        }

        public void Close()
        {
            if (current != null) Ui.Show(current.Root, false);
            current = null;
            hubOpen = false;
            Ui.Show(Root, false);
        }

        /// <summary>The phone's hub: the grid of pages and the session actions.</summary>
        public void OpenHub()
        {
            if (Phone == null) return;
            if (current != null) Ui.Show(current.Root, false);
            current = null;
            hubOpen = true;
            session.ReleaseAllFiring();
            Ui.Show(Root, true);
            Ui.Show(body, false);
            Ui.Show(Phone.Bar, false);
            Ui.Show(Phone.Hub, true);
            Phone.BuildHub();
        }

        /// <summary>Per frame: keeps the phone's hub and bar in step with the session.</summary>
        public void Update()
        {
            if (Phone == null || !IsOpen) return;
            bool disarmed = Phone.Tick();
            if (!hubOpen) Phone.SyncBalances();
            else if (disarmed) Phone.BuildHub();
            else Phone.SyncHub();
        }

        /// <summary>A balance chip: icon and amount in the given colour.</summary>
        public static VisualElement BalanceChip(string icon, string text, Color color)
        {
            var chip = K.Box("d-balance", "row", "no-shrink");
            Ui.In(K.Icon(icon, 16, color), chip);
            Ui.In(K.Text(text, "t-medium", "ml-4"), chip).style.color = color;
            return chip;
        }
    }
}
