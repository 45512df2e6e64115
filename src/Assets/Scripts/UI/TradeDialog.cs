using Priviria.V1;
using UnityEngine.UIElements;

namespace Selbevan.Client.UI
{
    /// <summary>Player-to-player trade: proposes a trade to the target and follows the server's
    /// <c>TradeState</c> until the trade ends. Editing the offers comes with the trade page.</summary>
    public class TradeDialog
    {
        readonly GameSession session;
        readonly SelbevanApp app;
        readonly Label title;
        readonly Label status;
        readonly Button accept;
        readonly Button confirm;
        TradeState state;

        public VisualElement Root { get; }
        public bool IsOpen => state != null;

        public TradeDialog(GameSession session, SelbevanApp app)
        {
            this.session = session;
            this.app = app;
            Root = Ui.Layer("dialog-layer");
            Root.name = "trade";
            VisualElement panel = Ui.In(K.Box("dialog", "glass"), Root);
            title = Ui.In(K.Text("", "t-18", "t-medium", "mb-8"), panel);
            status = Ui.In(K.Text("", "c-2", "wrap", "mb-12"), panel);
            VisualElement row = Ui.In(K.Box("row"), panel);
            accept = Ui.In(Ui.Cls(K.Button(I18n.T("ui.trade.accept"), () => Act(TradeActionKind.Accept), K.Tone.Primary, K.Size.M), "mr-8"), row);
            confirm = Ui.In(Ui.Cls(K.Button(I18n.T("ui.trade.confirm"), () => Act(TradeActionKind.Confirm), K.Tone.Primary, K.Size.M), "mr-8"), row);
            Ui.In(K.Button(I18n.T("ui.trade.cancel"), () => Act(TradeActionKind.Cancel), K.Tone.Secondary, K.Size.M), row);
            session.MessageReceived += OnMessage;
            session.PhaseChanged += () => { if (session.Phase == SessionPhase.LoggedOut) state = null; };
            Ui.Show(Root, false);
        }

        /// <summary>Proposes a trade to the player flying the entity <paramref name="targetEntityId"/>.</summary>
        public void Request(ulong targetEntityId)
        {
            if (targetEntityId == 0 || !session.Identities.TryGetValue(targetEntityId, out PlayerIdentity identity))
            {
                session.Notify(I18n.T("ui.trade.noPlayer"), true);
                return;
            }
            session.Send(new ClientMessage { TradeAction = new TradeAction { Kind = TradeActionKind.Propose, PartnerName = identity.Name } });
        }

        void Act(TradeActionKind kind)
        {
            if (state == null) return;
            session.Send(new ClientMessage { TradeAction = new TradeAction { Kind = kind, SessionId = state.SessionId } });
        }

        void OnMessage(ServerMessage message)
        {
            switch (message.PayloadCase)
            {
                case ServerMessage.PayloadOneofCase.TradeState:
                    state = message.TradeState;
                    break;
                case ServerMessage.PayloadOneofCase.TradeEnded:
                    if (state != null && state.SessionId == message.TradeEnded.SessionId) state = null;
                    break;
                case ServerMessage.PayloadOneofCase.TradeActionResult:
                    if (message.TradeActionResult.Reason.Length > 0)
                        session.Notify(I18n.ApiError(message.TradeActionResult.Reason), true);
                    break;
            }
        }

        public void Update()
        {
            Ui.Show(Root, state != null);
            if (state == null) return;
            string partner = state.YouAreInitiator ? state.PartnerName : state.InitiatorName;
            title.text = I18n.T("ui.trade.with", ("name", partner));
            bool pending = state.Status == TradeStatus.Pending;
            bool mine = state.YouAreInitiator ? state.InitiatorConfirmed : state.PartnerConfirmed;
            status.text = I18n.T(pending ? (state.YouAreInitiator ? "ui.trade.waiting" : "ui.trade.invited")
                : mine ? "ui.trade.confirmed" : "ui.trade.open");
            Ui.Show(accept, pending && !state.YouAreInitiator);
            Ui.Show(confirm, !pending && !mine);
        }
    }
}
