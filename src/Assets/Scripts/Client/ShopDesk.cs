using System;
using System.Collections.Generic;
using Priviria.V1;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>The shop counter of a session: one shop action at a time, the server's answer handed to
    /// whoever asked, and a change notice on each state push. A request the server never answers lapses
    /// after a while.</summary>
    public class ShopDesk
    {
        const float Timeout = 6f;
        static readonly Dictionary<GameSession, ShopDesk> desks = new Dictionary<GameSession, ShopDesk>();

        /// <summary>Who asked, for what, paid how.</summary>
        public class Ticket
        {
            public string Owner = "";
            public string Name = "";
            public Currency Currency = Currency.Money;
            public float SentAt;
        }

        readonly GameSession session;
        Ticket pending;

        public event Action<Ticket, ShopResult> Answered;
        public event Action Changed;

        public bool Busy => pending != null;
        public long ServerNowUnixSeconds => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        ShopDesk(GameSession session)
        {
            this.session = session;
            session.ShopResultReceived += OnResult;
            // A push changes what the counter offers (money, holdings): the pages redraw.
            session.PlayerStateChanged += () => Changed?.Invoke();
            session.PhaseChanged += () => { if (pending != null && session.Phase != SessionPhase.Playing) { pending = null; Changed?.Invoke(); } };
        }

        public static ShopDesk For(GameSession session)
        {
            if (!desks.TryGetValue(session, out ShopDesk desk)) desks[session] = desk = new ShopDesk(session);
            return desk;
        }

        public static bool IsOk(ShopResult result) => result != null && string.IsNullOrEmpty(result.Reason);

        /// <summary>Sends the action; false when one is still pending or the level is too low.</summary>
        public bool Send(ShopAction action, string owner, string name, Currency currency = Currency.Money, int minLevel = 0)
        {
            if (Busy) return false;
            if (minLevel > 0 && (session.Player == null || session.Player.Level < minLevel)) return false;
            pending = new Ticket { Owner = owner ?? "", Name = name ?? "", Currency = currency, SentAt = Time.unscaledTime };
            session.Shop(action);
            Changed?.Invoke();
            return true;
        }

        /// <summary>Drops a request that stayed unanswered too long.</summary>
        public void Expire()
        {
            if (pending == null || Time.unscaledTime - pending.SentAt < Timeout - 0.5f) return;
            pending = null;
            Changed?.Invoke();
        }

        void OnResult(ShopResult result)
        {
            if (pending == null) return;
            Ticket ticket = pending;
            pending = null;
            Answered?.Invoke(ticket, result);
            Changed?.Invoke();
        }
    }
}
