// Stand-in for the game's server: what the world does with each client intent.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        static readonly AdminCommandInfo[] AdminCommands =
        {
            new AdminCommandInfo { Name = "players", Description = "List the players online.", Topic = "players", DescriptionKey = "admin.players" },
            new AdminCommandInfo { Name = "teleport", Description = "Move a player to a point, or to you.", Params = "<player> [x y]", Topic = "players", DescriptionKey = "admin.teleport" },
            new AdminCommandInfo { Name = "give_money", Description = "Give a player money.", Params = "<player> <amount>", Topic = "players", DescriptionKey = "admin.giveMoney" },
        };

        /// <summary>Every chat line sent, by its id, so that a report holds the line it names.</summary>
        readonly Dictionary<long, ChatMessage> chatLines = new Dictionary<long, ChatMessage>();
        /// <summary>The chat lines reported, each with the pilot who reported it.</summary>
        readonly List<(Pilot by, ChatMessage line)> reports = new List<(Pilot, ChatMessage)>();

        /// <summary>One client intent, from the socket's reading task.</summary>
        public void Handle(Pilot pilot, Link link, ClientMessage message)
        {
            lock (Gate)
            {
                if (pilot.Link != link) return;
                PlayerState state = pilot.State;
                if (Structures(pilot, message) || HandleProgress(pilot, message) || Social(pilot, message) || HandlePage(pilot, message)) return;
                switch (message.PayloadCase)
                {
                    case ClientMessage.PayloadOneofCase.Ping:
                        link.Send(new ServerMessage { Pong = new Pong { ClientTimeUnixMs = message.Ping.ClientTimeUnixMs } });
                        break;
                    case ClientMessage.PayloadOneofCase.MoveIntent:
                        pilot.Ship.TargetX = Math.Clamp(message.MoveIntent.TargetX, 0, pilot.Sector.Width);
                        pilot.Ship.TargetY = Math.Clamp(message.MoveIntent.TargetY, 0, pilot.Sector.Height);
                        pilot.Ship.Moving = true;
                        pilot.Ship.Throttle = 1;
                        break;
                    case ClientMessage.PayloadOneofCase.HeadingIntent:
                        Steer(pilot, message.HeadingIntent);
                        break;
                    case ClientMessage.PayloadOneofCase.ActivateAbilityIntent:
                        Answer(pilot, new ServerMessage { AbilityActivationResult = new AbilityActivationResult { Reason = ActivateAbility(pilot) } });
                        break;
                    case ClientMessage.PayloadOneofCase.SetTarget:
                        pilot.TargetId = message.SetTarget.TargetEntityId;
                        break;
                    case ClientMessage.PayloadOneofCase.FireIntent:
                        if (!message.FireIntent.WeaponGroup2) pilot.Firing = message.FireIntent.Firing;
                        break;
                    case ClientMessage.PayloadOneofCase.SelectAmmoSlot:
                        if (message.SelectAmmoSlot.Inventory2) state.ActiveAmmoSlot2 = message.SelectAmmoSlot.Index;
                        else state.ActiveAmmoSlot = message.SelectAmmoSlot.Index;
                        pilot.Dirty = true;
                        break;
                    case ClientMessage.PayloadOneofCase.CollectIntent:
                        pilot.CollectId = message.CollectIntent.EntityId;
                        break;
                    case ClientMessage.PayloadOneofCase.BoostIntent:
                        pilot.Boosting = message.BoostIntent.Boosting;
                        break;
                    case ClientMessage.PayloadOneofCase.DroneCommand:
                        state.DroneMode = message.DroneCommand.Mode;
                        state.DroneTargetEntityId = message.DroneCommand.TargetEntityId;
                        pilot.Dirty = true;
                        break;
                    case ClientMessage.PayloadOneofCase.EnterPortal:
                        EnterPortal(pilot, message.EnterPortal.PortalId);
                        break;
                    case ClientMessage.PayloadOneofCase.ShopAction:
                        Shop(pilot, message.ShopAction);
                        break;
                    case ClientMessage.PayloadOneofCase.SendChatMessage:
                        Chat(pilot, message.SendChatMessage);
                        break;
                    case ClientMessage.PayloadOneofCase.ReportChatMessage:
                        if (chatLines.TryGetValue(message.ReportChatMessage.MessageId, out ChatMessage reported)) reports.Add((pilot, reported));
                        break;
                    case ClientMessage.PayloadOneofCase.AcceptQuest:
                        Answer(pilot, new ServerMessage { AcceptQuestResult = new AcceptQuestResult { Reason = AcceptQuest(pilot, message.AcceptQuest.QuestId) } });
                        break;
                    case ClientMessage.PayloadOneofCase.AbandonQuest:
                        int removed = RemoveQuest(state, message.AbandonQuest.QuestId);
                        pilot.Dirty |= removed > 0;
                        Answer(pilot, new ServerMessage { AbandonQuestResult = new AbandonQuestResult { Reason = removed > 0 ? "" : "not_active" } });
                        break;
                    case ClientMessage.PayloadOneofCase.TrackQuest:
                        string tracked = message.TrackQuest.QuestId;
                        bool known = tracked.Length == 0 || state.ActiveQuests.Any(q => q.QuestId == tracked);
                        if (known) foreach (ActiveQuest quest in state.ActiveQuests) quest.Tracked = quest.QuestId == tracked;
                        pilot.Dirty |= known;
                        Answer(pilot, new ServerMessage { TrackQuestResult = new TrackQuestResult { Reason = known ? "" : "not_active" } });
                        break;
                    case ClientMessage.PayloadOneofCase.RequestLogout:
                        if (pilot.Dead) link.Close(LogoutCloseCode);
                        else pilot.LogoutAt = now + LogoutSeconds;
                        break;
                    case ClientMessage.PayloadOneofCase.CancelLogout:
                        pilot.LogoutAt = 0;
                        state.LogoutRemainingMs = 0;
                        pilot.Dirty = true;
                        break;
                    case ClientMessage.PayloadOneofCase.AdminCommand:
                        link.Send(new ServerMessage { AdminCommandResult = Admin(pilot, message.AdminCommand) });
                        break;
                    case ClientMessage.PayloadOneofCase.AdminComplete:
                        var complete = new AdminCompleteResult { Seq = message.AdminComplete.Seq };
                        foreach (Pilot other in pilots.Values.Where(p => p.Link != null && p.Name.StartsWith(message.AdminComplete.Prefix, StringComparison.OrdinalIgnoreCase)))
                            complete.Suggestions.Add(new AdminSuggestion { Value = other.Name, Label = other.Name });
                        link.Send(new ServerMessage { AdminCompleteResult = complete });
                        break;
                    case ClientMessage.PayloadOneofCase.TradeAction:
                        Trade(pilot, message.TradeAction);
                        break;
                    case ClientMessage.PayloadOneofCase.RequestStationMarket:
                        link.Send(new ServerMessage { StationMarketState = Market(pilot) });
                        break;
                }
                if (pilot.Dirty) SendState(pilot);
            }
        }

        /// <summary>Flies the ship along the heading (kept when none is given) towards the sector's edge at the thrust's
        /// share of its speed; no thrust stops it.</summary>
        static void Steer(Pilot pilot, HeadingIntent intent)
        {
            Body ship = pilot.Ship;
            if (intent.HasHeading) ship.Rotation = intent.Heading;
            double reach = pilot.Sector.Width + pilot.Sector.Height;
            ship.TargetX = Math.Clamp(ship.X + Math.Cos(ship.Rotation) * reach, 0, pilot.Sector.Width);
            ship.TargetY = Math.Clamp(ship.Y + Math.Sin(ship.Rotation) * reach, 0, pilot.Sector.Height);
            ship.Throttle = Math.Clamp(intent.Thrust, 0, 1);
            ship.Moving = ship.Throttle > 0;
        }

        /// <summary>Uses the equipped ability as the catalogue gives it: pays its energy, starts its cooldown and duration
        /// and applies its effect by kind (a repair restores its magnitude of hull).
        /// Answers the reason it can't, or "".</summary>
        string ActivateAbility(Pilot pilot)
        {
            PlayerState state = pilot.State;
            AbilityInfo ability = Catalogue.Abilities.FirstOrDefault(a => a.Id == state.EquippedAbilityId);
            if (ability == null) return "no_ability";
            if (state.AbilityCooldownRemaining > 0) return "cooldown";
            if (state.Energy < ability.EnergyCost) return "not_enough_energy";
            state.Energy -= ability.EnergyCost;
            state.AbilityCooldownRemaining = ability.CooldownSeconds;
            state.AbilityEffectRemaining = ability.DurationSeconds;
            if (ability.Kind == "repair") pilot.Ship.Hull = (int)Math.Min(pilot.Ship.MaxHull, pilot.Ship.Hull + ability.Magnitude);
            pilot.Dirty = true;
            return "";
        }

        void EnterPortal(Pilot pilot, string portalId)
        {
            Landmark portal = pilot.Sector.Landmarks.FirstOrDefault(l => l.Kind == LandmarkKind.Portal && l.Id == portalId);
            Sector destination = portal == null ? null : sectors.FirstOrDefault(s => s.Id == portal.DestinationSectorId);
            string reason = pilot.Dead ? "dead"
                : destination == null ? "unknown_portal"
                : Distance(pilot.Ship, portal.X, portal.Y) > portal.Radius ? "too_far" : "";
            pilot.Link.Send(new ServerMessage { EnterPortalResult = new EnterPortalResult { Reason = reason } });
            if (reason.Length > 0) return;
            // Arrive beside the gate that leads back, or at the sector's spawn.
            Landmark back = destination.Landmarks.FirstOrDefault(l => l.Kind == LandmarkKind.Portal && l.DestinationSectorId == pilot.Sector.Id);
            SpawnPoint at = back != null ? new SpawnPoint { X = back.X + back.Radius * 2, Y = back.Y + back.Radius * 2 } : null;
            Enter(pilot, destination, at);
            Progress(pilot, QuestConditionKind.ReachSector, destination.Id, 1);
        }

        void Chat(Pilot pilot, SendChatMessage chat)
        {
            string body = (chat.Body ?? "").Trim();
            IEnumerable<Pilot> to = Enumerable.Empty<Pilot>();
            string reason = "";
            if (body.Length == 0 || body.Length > Catalogue.ChatMaxMessageLength) reason = "invalid_message";
            else if (chat.Channel == ChatChannel.Sector) to = PilotsIn(pilot.Sector);
            else if (chat.Channel == ChatChannel.Faction) to = pilots.Values.Where(p => p.Link != null && p.Account.FactionId == pilot.Account.FactionId);
            else if (chat.Channel == ChatChannel.Direct)
            {
                Pilot recipient = PilotOf(chat.RecipientName);
                if (recipient?.Link == null) reason = "recipient_offline";
                else to = new[] { recipient, pilot }.Distinct();
            }
            else reason = chat.Channel == ChatChannel.Clan ? "not_in_clan" : chat.Channel == ChatChannel.Group ? "not_in_group" : "invalid_channel";
            pilot.Link.Send(new ServerMessage { SendChatMessageResult = new SendChatMessageResult { Reason = reason } });
            if (reason.Length > 0) return;
            var line = new ChatMessage
            {
                MessageId = nextMessageId++, Channel = chat.Channel, Sender = Identity(pilot), Body = body,
                SentAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            chatLines[line.MessageId] = line;
            if (chat.Channel == ChatChannel.Sector) KeepChat(pilot.Sector, line);
            foreach (Pilot other in to) other.Link.Send(new ServerMessage { ChatMessage = line });
        }

        string AcceptQuest(Pilot pilot, string questId)
        {
            QuestInfo quest = Catalogue.Quests.FirstOrDefault(q => q.Id == questId);
            if (quest == null) return "unknown_quest";
            if (pilot.State.ActiveQuests.Any(q => q.QuestId == questId)) return "already_active";
            // A quest done is done for good, or until its repeat interval has passed.
            if (pilot.QuestsDone.TryGetValue(questId, out double doneAt) && (quest.RepeatIntervalHours == 0 || now < doneAt + quest.RepeatIntervalHours * 3600.0))
                return "already_completed";
            if (pilot.State.Level < quest.MinLevel) return "level_too_low";
            pilot.State.ActiveQuests.Add(new ActiveQuest { QuestId = questId });
            pilot.Dirty = true;
            return "";
        }

        static int RemoveQuest(PlayerState state, string questId)
        {
            int removed = 0;
            for (int i = state.ActiveQuests.Count - 1; i >= 0; i--)
            {
                if (state.ActiveQuests[i].QuestId != questId) continue;
                state.ActiveQuests.RemoveAt(i);
                removed++;
            }
            return removed;
        }

        /// <summary>Count toward the active quests of this kind; a quest done pays out and ends.</summary>
        void Progress(Pilot pilot, QuestConditionKind kind, string target, long amount)
        {
            foreach (ActiveQuest active in pilot.State.ActiveQuests.ToList())
            {
                QuestInfo quest = Catalogue.Quests.FirstOrDefault(q => q.Id == active.QuestId);
                if (quest == null || quest.ConditionKind != kind || (quest.ConditionTarget.Length > 0 && quest.ConditionTarget != target)) continue;
                active.Progress += amount;
                pilot.Dirty = true;
                if (active.Progress < quest.ConditionCount) continue;
                RemoveQuest(pilot.State, quest.Id);
                pilot.QuestsDone[quest.Id] = now;
                DailyQuestDone(pilot, quest);
                Reward(pilot, quest.RewardMoney, quest.RewardXp);
                Log(pilot, new LogEntry { Code = "quest_completed", ItemId = quest.Id, Amount = quest.RewardMoney });
            }
        }

        AdminCommandResult Admin(Pilot pilot, AdminCommand command)
        {
            if (!pilot.Account.IsStaff) return new AdminCommandResult { Ok = false, Code = "FORBIDDEN" };
            var args = command.Args;
            Pilot Target(int i) => i < args.Count ? PilotOf(args[i]) : null;
            switch (command.Command)
            {
                case "players":
                    var table = new AdminTable { Caption = "players" };
                    table.Columns.AddRange(new[] { "name", "sector", "x", "y" });
                    foreach (Pilot other in pilots.Values.Where(p => p.Link != null))
                    {
                        var row = new AdminTableRow();
                        row.Cells.AddRange(new[] { other.Name, other.Sector.Id, ((int)other.Ship.X).ToString(), ((int)other.Ship.Y).ToString() });
                        table.Rows.Add(row);
                    }
                    return new AdminCommandResult
                    {
                        Ok = true, Table = table,
                        Message = "players: " + string.Join(", ", table.Rows.Select(r => r.Cells[0] + " (" + r.Cells[1] + " " + r.Cells[2] + "," + r.Cells[3] + ")"))
                    };
                case "teleport":
                    Pilot moved = Target(0);
                    if (moved == null || !moved.InWorld) return new AdminCommandResult { Ok = false, Code = "PLAYER_NOT_FOUND" };
                    double x = args.Count > 2 && double.TryParse(args[1], out double ax) ? ax : pilot.Ship.X;
                    double y = args.Count > 2 && double.TryParse(args[2], out double ay) ? ay : pilot.Ship.Y;
                    moved.Ship.X = moved.Ship.TargetX = x;
                    moved.Ship.Y = moved.Ship.TargetY = y;
                    moved.Ship.Moving = false;
                    return new AdminCommandResult { Ok = true, Message = "teleported " + moved.Name };
                case "give_money":
                    Pilot paid = Target(0);
                    if (paid == null || args.Count < 2 || !long.TryParse(args[1], out long amount)) return new AdminCommandResult { Ok = false, Code = "INVALID_ARGS" };
                    paid.State.Money += amount;
                    SendState(paid);
                    return new AdminCommandResult { Ok = true, Message = "gave " + amount + " to " + paid.Name };
                default:
                    return new AdminCommandResult { Ok = false, Code = "UNKNOWN_COMMAND" };
            }
        }
    }
}
