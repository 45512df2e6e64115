using System;
using Priviria.V1;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>The faction choice of an account that has none: shown in the game until one of the catalogue's
    /// player factions is picked, which <c>POST /api/faction</c> keeps on the account.</summary>
    public class FactionPicker
    {
        readonly GameSession session;
        readonly VisualElement panel;
        Label error;
        bool busy, shown;

        public VisualElement Root { get; }

        public FactionPicker(GameSession session)
        {
            this.session = session;
            Root = Ui.Dialog("faction-picker", out panel);
            session.PlayerStateChanged += Refresh;
            session.PhaseChanged += Refresh;
            Ui.Show(Root, false);
        }

        /// <summary>Shown while a playing account has no faction; built when it shows, the buttons from the catalogue.</summary>
        void Refresh()
        {
            bool open = session.Phase == SessionPhase.Playing && session.Account != null
                && string.IsNullOrEmpty(session.Account.faction_id) && session.Catalogue != null;
            Ui.Show(Root, open);
            if (open == shown) return;
            shown = open;
            if (!open) return;
            panel.Clear();
            Ui.In(K.Text(I18n.T("ui.faction.pickTitle"), "t-18", "t-medium", "mb-8"), panel);
            Ui.In(K.Text(I18n.T("ui.faction.pickText"), "c-2", "wrap", "mb-12"), panel);
            VisualElement choices = Ui.In(K.Box("row"), panel);
            error = Ui.In(K.Text("", "c-danger", "t-12", "wrap", "mt-8"), panel);
            foreach (FactionInfo faction in session.Catalogue.Factions)
            {
                if (faction.Npc) continue;
                string id = faction.Id;
                Ui.In(Ui.Cls(K.Button(I18n.T(faction.NameKey), () => Pick(id), K.Tone.Primary, K.Size.M), "mr-8"), choices);
            }
        }

        async void Pick(string id)
        {
            if (busy) return;
            busy = true;
            try
            {
                // Chosen before (on another device): the server's account says which.
                try { await session.Api.PostJson("/api/faction", JsonUtility.ToJson(new Choice { faction_id = id })); }
                catch (ApiException e) when (e.Code == "FACTION_ALREADY_CHOSEN") { id = (await session.Api.Me())?.faction_id ?? ""; }
                await Awaiters.MainThread;
                session.SetFaction(id);
            }
            catch (ApiException e)
            {
                await Awaiters.MainThread;
                error.text = I18n.ApiError(e.Code);
            }
            busy = false;
            Refresh();
        }

        /// <summary>The body of a faction choice.</summary>
        [Serializable]
        public class Choice
        {
            public string faction_id = "";
        }
    }
}
