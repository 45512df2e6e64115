/*
 * Lists the player's own structures and the structure types that can be built, and sends the
 * actions on them. The data comes from a structure store for this session and from the session's
 * player state and catalogue. Answers to loading come through the store's result event, and
 * answers to removal through the server message; both are kept by Answered. Changes to labels,
 * markers or the player state redraw the page while it is open. Building hands off to the HUD
 * instead of sending a message from here.
 */
using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client
{
    /// <summary>
    /// The player's structures and what they hold, and what can be built. Building starts the HUD's placement
    /// (the deck closes on the build panel, aimed at that type); an own structure is loaded with ammunition
    /// (<c>LoadStructureAmmo</c>) or removed (<c>RemoveStructure</c>). The answers show above.
    /// </summary>
    public class StructuresPage : DeckPage
    {
        public override string Id => "structures";
        public override string Icon => "box";
        public override string Hotkey => "U";

        readonly StructureStore store;

        public StructuresPage(GameSession session, SelbevanApp app) : base(session, app)
        {
            store = StructureStore.Get(session);
            // Every action result the store reports is shown at the top of the page, whichever
            // page sent it.
            store.ActionResult += r => Answered(r.Reason);
            session.MessageReceived += msg =>
            {
                // Removal answers are kept even while the page is hidden; label and marker updates
                // redraw only the open page.
                if (msg.PayloadCase == ServerMessage.PayloadOneofCase.RemoveStructureResult) Answered(msg.RemoveStructureResult.Reason);
                else if ((msg.PayloadCase == ServerMessage.PayloadOneofCase.StructureLabels
                    || msg.PayloadCase == ServerMessage.PayloadOneofCase.StructureMarkers) && Visible) Refresh();
            };
            // Player changes matter here because money and level set the price colour and the
            // build buttons.
            session.PlayerStateChanged += () => { if (Visible) Refresh(); };
        }

        void Build(string structureId)
        {
            // The deck closes before the HUD opens placement, so the map is free for placing the
            // chosen type.
            App.Deck.Close();
            App.Hud.OpenBuild(structureId);
        }

        public override void Refresh()
        {
            Root.Clear();
            PlayerState player = Session.Player;
            // Without player state or catalogue the root stays empty, with no header either, until
            // a later redraw.
            if (player == null || Session.Catalogue == null) return;
            Header(I18n.T("ui.page.structures"), Root);
            AnswerInto(Root);
            // Phones stack the own list above the build list; other devices set them side by side.
            var body = Ui.In(K.Box(Narrow ? "d-col" : "d-cols"), Root);
            var own = Ui.In(K.Scroll("d-col"), body).contentContainer;
            var types = Ui.In(K.Scroll(Narrow ? "d-col" : "d-side"), body).contentContainer;

            Ui.In(K.Section(I18n.T("ui.struct.yours"), true), own);
            int count = 0;
            foreach (StructureMarker marker in store.Markers)
            {
                // A marker counts only when its label is known and marks the structure as the
                // player's own; the rest are skipped.
                if (!store.TryLabel(marker.EntityId, out StructureLabel label) || store.RelationOf(label) != StructureStore.Relation.Own) continue;
                count++;
                Own(marker, label, own);
            }
            if (count == 0) Ui.In(K.Empty(I18n.T("ui.struct.none")), own);

            Ui.In(K.Section(I18n.T("ui.struct.build"), true), types);
            // Building is allowed when there is no welcome yet or when the instance has no closing
            // time.
            bool canBuild = Session.Welcome == null || Session.Welcome.InstanceClosesAtUnixMs == 0;
            foreach (StructureInfo info in Session.Catalogue.Structures)
            {
                var card = Ui.In(K.Card("mb-8"), types);
                var head = Ui.In(K.Row(), card);
                Ui.In(K.Text(store.TypeName(info.Id), "t-16", "t-medium", "grow", "nowrap"), head);
                // The last argument tells whether the player's money covers the price; the build
                // button itself does not check money.
                Ui.In(K.Price(info.Price, Currency.Money, player.Money >= info.Price), head);
                Hud.StructureFacts(card, info, store);
                string id = info.Id;
                // Below the required level, the button shows that level with a lock icon. It is
                // enabled only when the player has the level and building is allowed.
                bool level = player.Level >= info.MinLevel;
                Ui.In(K.Button(level ? I18n.T("ui.struct.place") : I18n.T("shop.needsLevel", ("level", info.MinLevel)), () => Build(id),
                    K.Tone.Primary, K.Size.S, level ? "plus" : "lock").Cls("mt-8"), card).SetEnabled(level && canBuild);
            }
        }

        /// <summary>One own structure: its name and type, where it is, its magazine and store, and its actions.</summary>
        void Own(StructureMarker marker, StructureLabel label, VisualElement into)
        {
            ulong id = marker.EntityId;
            var card = Ui.In(K.Card("mb-8"), into);
            var head = Ui.In(K.Row(), card);
            Ui.In(SocialActions.Plain(label.Name, "t-16", "t-medium", "grow", "nowrap"), head);
            // A decaying structure shows only the decaying badge, even when its upkeep is also
            // overdue.
            if (StructureStore.IsDecaying(label)) Ui.In(K.Badge(I18n.T("structureState.decaying"), K.BadgeTone.Danger), head);
            else if (store.IsOverdue(label)) Ui.In(K.Badge(I18n.T("ui.struct.upkeepDueShort", ("amount", I18n.Number(label.UpkeepDueMoney))), K.BadgeTone.Warning), head);
            Ui.In(K.Text(store.TypeName(label.StructureId) + "  ·  " + MapPage.Coords(marker.X, marker.Y), "c-muted", "t-12", "mt-4"), card);
            // Ammunition and store rows appear only for structures with that capacity.
            if (label.AmmoCapacity > 0)
                Ui.In(K.KeyValue(Session.NameOf(label.AmmoId), I18n.Number(label.AmmoCount) + " / " + I18n.Number(label.AmmoCapacity)), card);
            if (label.StoreCapacity > 0)
                Ui.In(K.KeyValue(I18n.T("ui.struct.fact.store"), I18n.Number(label.StoreUnits) + " / " + I18n.Number(label.StoreCapacity)), card);

            var actions = Ui.In(K.Row("mt-8"), card);
            Ui.In(K.Spacer(), actions);
            // The amount comes from the store and is narrowed to int for the message; with nothing
            // loadable the button is disabled.
            long loadable = store.LoadableAmmo(label);
            if (label.AmmoCapacity > 0)
                Ui.In(K.Button(I18n.T("ui.struct.loadAmmo"), () => Session.Send(new ClientMessage
                {
                    LoadStructureAmmo = new LoadStructureAmmo { EntityId = id, Count = (int)loadable }
                }), K.Tone.Secondary, K.Size.S).Cls("mr-8"), actions).SetEnabled(loadable > 0);
            // The confirmation key carries the entity id, so every structure's remove button has
            // its own key.
            Ui.In(App.Social.Confirm("structures.remove." + id, I18n.T("ui.struct.remove"),
                () => Session.Send(new ClientMessage { RemoveStructure = new RemoveStructure { EntityId = id } }), K.Size.S), actions);
        }
    }
}
