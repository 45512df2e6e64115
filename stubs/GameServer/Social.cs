// Stand-in for the game's server: clans, friends and groups, and each sector's last chat lines, kept in memory while the server runs.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        sealed class Clan
        {
            public string Name = "", Tag = "", Motd = "";
            public readonly Dictionary<Pilot, ClanRole> Members = new Dictionary<Pilot, ClanRole>();
            public readonly List<(Pilot who, Pilot by)> Invites = new List<(Pilot, Pilot)>();
        }

        sealed class Group
        {
            public Pilot Leader;
            public readonly List<Pilot> Members = new List<Pilot>();
        }

        /// <summary>One pilot's friends, friend requests both ways, blocked pilots and group invitations.</summary>
        sealed class Ties
        {
            public readonly List<Pilot> Friends = new List<Pilot>(), Incoming = new List<Pilot>(), Outgoing = new List<Pilot>(),
                Blocked = new List<Pilot>(), GroupInvites = new List<Pilot>();
        }

        const int ChatHistoryLines = 50;
        readonly List<Clan> clans = new List<Clan>();
        readonly List<Group> groups = new List<Group>();
        readonly Dictionary<Pilot, Ties> ties = new Dictionary<Pilot, Ties>();

        Ties TiesOf(Pilot pilot) => ties.TryGetValue(pilot, out Ties t) ? t : ties[pilot] = new Ties();
        Clan ClanOf(Pilot pilot) => clans.FirstOrDefault(c => c.Members.ContainsKey(pilot));
        Group GroupOf(Pilot pilot) => groups.FirstOrDefault(g => g.Members.Contains(pilot));
        static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>A clan, friend or group action: the answer to the actor, then the new states to everyone online; false
        /// for any other message.</summary>
        bool Social(Pilot pilot, ClientMessage message)
        {
            switch (message.PayloadCase)
            {
                case ClientMessage.PayloadOneofCase.ClanAction:
                    Answer(pilot, new ServerMessage { ClanActionResult = new ClanActionResult { Reason = ClanAct(pilot, message.ClanAction) } });
                    break;
                case ClientMessage.PayloadOneofCase.FriendAction:
                    Answer(pilot, new ServerMessage { FriendActionResult = new FriendActionResult { Reason = FriendAct(pilot, message.FriendAction) } });
                    break;
                case ClientMessage.PayloadOneofCase.GroupAction:
                    Answer(pilot, new ServerMessage { GroupActionResult = new GroupActionResult { Reason = GroupAct(pilot, message.GroupAction) } });
                    break;
                default:
                    return false;
            }
            foreach (Pilot other in pilots.Values.Where(p => p.Link != null)) SendSocial(other);
            return true;
        }

        void SendSocial(Pilot pilot)
        {
            pilot.Link.Send(new ServerMessage { ClanState = ClanStateOf(pilot) });
            pilot.Link.Send(new ServerMessage { FriendState = FriendStateOf(pilot) });
            pilot.Link.Send(new ServerMessage { GroupState = GroupStateOf(pilot) });
        }

        string ClanAct(Pilot pilot, ClanAction action)
        {
            Clan clan = ClanOf(pilot);
            ClanRole role = clan != null ? clan.Members[pilot] : ClanRole.Unspecified;
            Pilot target = PilotOf(action.TargetName);
            switch (action.Kind)
            {
                case ClanActionKind.Create:
                    string name = action.Name.Trim(), tag = action.Tag.Trim();
                    if (clan != null) return "already_in_clan";
                    if (name.Length < 3 || name.Length > 24) return "invalid_clan_name";
                    if (tag.Length < 2 || tag.Length > 5) return "invalid_clan_tag";
                    if (clans.Any(c => Same(c.Name, name) || Same(c.Tag, tag))) return "clan_taken";
                    if (pilot.State.Money < Catalogue.ClanCreationCost) return "insufficient_funds";
                    pilot.State.Money -= Catalogue.ClanCreationCost;
                    pilot.Dirty = true;
                    clan = new Clan { Name = name, Tag = tag };
                    clan.Members[pilot] = ClanRole.Founder;
                    clans.Add(clan);
                    foreach (Clan other in clans) other.Invites.RemoveAll(i => i.who == pilot);
                    return "";
                case ClanActionKind.Invite:
                    if (clan == null) return "not_in_clan";
                    if (role == ClanRole.Member) return "not_allowed";
                    if (target == null) return "unknown_player";
                    if (ClanOf(target) != null) return "target_in_clan";
                    if (clan.Members.Count >= Catalogue.ClanMaxMembers) return "clan_full";
                    if (!clan.Invites.Any(i => i.who == target)) clan.Invites.Add((target, pilot));
                    return "";
                case ClanActionKind.AcceptInvite:
                case ClanActionKind.DeclineInvite:
                    Clan inviting = clans.FirstOrDefault(c => Same(c.Tag, action.Tag) && c.Invites.Any(i => i.who == pilot));
                    if (inviting == null) return "no_invite";
                    if (action.Kind == ClanActionKind.AcceptInvite && clan != null) return "already_in_clan";
                    inviting.Invites.RemoveAll(i => i.who == pilot);
                    if (action.Kind == ClanActionKind.AcceptInvite) inviting.Members[pilot] = ClanRole.Member;
                    return "";
                case ClanActionKind.Leave:
                    if (clan == null) return "not_in_clan";
                    clan.Members.Remove(pilot);
                    if (clan.Members.Count == 0) clans.Remove(clan);
                    else if (role == ClanRole.Founder) clan.Members[clan.Members.Keys.First()] = ClanRole.Founder;
                    return "";
                case ClanActionKind.Kick:
                    if (clan == null) return "not_in_clan";
                    if (target == null || !clan.Members.ContainsKey(target)) return "not_member";
                    if (role == ClanRole.Member || clan.Members[target] == ClanRole.Founder || target == pilot) return "not_allowed";
                    clan.Members.Remove(target);
                    return "";
                case ClanActionKind.SetMotd:
                    if (clan == null) return "not_in_clan";
                    if (role == ClanRole.Member) return "not_allowed";
                    if (action.Motd.Length > Catalogue.ClanMotdMaxLength) return "too_long";
                    clan.Motd = action.Motd.Trim();
                    return "";
                default:
                    return "unsupported";
            }
        }

        ClanState ClanStateOf(Pilot pilot)
        {
            var state = new ClanState();
            Clan clan = ClanOf(pilot);
            if (clan != null)
            {
                state.InClan = true;
                state.ClanName = clan.Name;
                state.ClanTag = clan.Tag;
                state.OwnRole = clan.Members[pilot];
                state.Motd = clan.Motd;
                foreach (var (member, role) in clan.Members)
                    state.Members.Add(new ClanMemberInfo
                    {
                        DisplayName = member.Name, Role = role,
                        LastActiveUnixMs = member.Link != null ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0
                    });
            }
            foreach (Clan other in clans)
                foreach (var (who, by) in other.Invites.Where(i => i.who == pilot))
                    state.PendingInvites.Add(new ClanInviteInfo { ClanName = other.Name, ClanTag = other.Tag, InviterName = by.Name });
            return state;
        }

        string FriendAct(Pilot pilot, FriendAction action)
        {
            Pilot target = PilotOf(action.TargetName);
            if (target == null) return "unknown_player";
            if (target == pilot) return "self";
            Ties mine = TiesOf(pilot), theirs = TiesOf(target);
            switch (action.Kind)
            {
                case FriendActionKind.SendRequest:
                    if (mine.Friends.Contains(target)) return "already_friends";
                    if (mine.Outgoing.Contains(target)) return "request_pending";
                    if (mine.Blocked.Contains(target) || theirs.Blocked.Contains(pilot)) return "blocked";
                    if (mine.Friends.Count >= Catalogue.FriendsMax) return "friends_full";
                    if (mine.Incoming.Contains(target)) goto case FriendActionKind.AcceptRequest;
                    mine.Outgoing.Add(target);
                    theirs.Incoming.Add(pilot);
                    return "";
                case FriendActionKind.AcceptRequest:
                    if (!mine.Incoming.Remove(target)) return "no_request";
                    theirs.Outgoing.Remove(pilot);
                    mine.Friends.Add(target);
                    theirs.Friends.Add(pilot);
                    return "";
                case FriendActionKind.DeclineRequest:
                    if (!mine.Incoming.Remove(target)) return "no_request";
                    theirs.Outgoing.Remove(pilot);
                    return "";
                case FriendActionKind.CancelRequest:
                    if (!mine.Outgoing.Remove(target)) return "no_request";
                    theirs.Incoming.Remove(pilot);
                    return "";
                case FriendActionKind.Remove:
                    if (!mine.Friends.Remove(target)) return "not_friends";
                    theirs.Friends.Remove(pilot);
                    return "";
                case FriendActionKind.Block:
                    if (mine.Blocked.Contains(target)) return "already_blocked";
                    foreach (List<Pilot> list in new[] { mine.Friends, mine.Incoming, mine.Outgoing }) list.Remove(target);
                    foreach (List<Pilot> list in new[] { theirs.Friends, theirs.Incoming, theirs.Outgoing }) list.Remove(pilot);
                    mine.Blocked.Add(target);
                    return "";
                case FriendActionKind.Unblock:
                    return mine.Blocked.Remove(target) ? "" : "not_blocked";
                default:
                    return "unsupported";
            }
        }

        FriendState FriendStateOf(Pilot pilot)
        {
            Ties mine = TiesOf(pilot);
            var state = new FriendState();
            foreach (Pilot friend in mine.Friends)
                state.Friends.Add(new FriendInfo
                {
                    DisplayName = friend.Name, Online = friend.Link != null,
                    LastActiveUnixMs = friend.Link != null ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0
                });
            state.IncomingRequests.AddRange(mine.Incoming.Select(p => new FriendNameEntry { DisplayName = p.Name }));
            state.OutgoingRequests.AddRange(mine.Outgoing.Select(p => new FriendNameEntry { DisplayName = p.Name }));
            state.Blocked.AddRange(mine.Blocked.Select(p => new FriendNameEntry { DisplayName = p.Name }));
            return state;
        }

        string GroupAct(Pilot pilot, GroupAction action)
        {
            Group group = GroupOf(pilot);
            Pilot target = PilotOf(action.TargetName);
            switch (action.Kind)
            {
                case GroupActionKind.Invite:
                    if (target == null) return "unknown_player";
                    if (target == pilot) return "self";
                    if (group != null && group.Leader != pilot) return "not_leader";
                    if (GroupOf(target) != null) return "target_in_group";
                    if (group != null && group.Members.Count >= Catalogue.GroupMaxMembers) return "group_full";
                    if (group == null) groups.Add(group = new Group { Leader = pilot, Members = { pilot } });
                    if (!TiesOf(target).GroupInvites.Contains(pilot)) TiesOf(target).GroupInvites.Add(pilot);
                    return "";
                case GroupActionKind.AcceptInvite:
                case GroupActionKind.DeclineInvite:
                    Pilot inviter = PilotOf(action.InviterName);
                    if (inviter == null || !TiesOf(pilot).GroupInvites.Contains(inviter)) return "no_invite";
                    Group theirs = GroupOf(inviter);
                    if (action.Kind == GroupActionKind.AcceptInvite)
                    {
                        if (group != null) return "already_in_group";
                        if (theirs == null) return "no_invite";
                        if (theirs.Members.Count >= Catalogue.GroupMaxMembers) return "group_full";
                        theirs.Members.Add(pilot);
                    }
                    TiesOf(pilot).GroupInvites.Remove(inviter);
                    return "";
                case GroupActionKind.Leave:
                    if (group == null) return "not_in_group";
                    group.Members.Remove(pilot);
                    if (group.Members.Count == 0) groups.Remove(group);
                    else if (group.Leader == pilot) group.Leader = group.Members[0];
                    return "";
                case GroupActionKind.Kick:
                case GroupActionKind.Disband:
                    if (group == null) return "not_in_group";
                    if (group.Leader != pilot) return "not_leader";
                    if (action.Kind == GroupActionKind.Disband) groups.Remove(group);
                    else if (target == null || target == pilot || !group.Members.Remove(target)) return "not_member";
                    return "";
                default:
                    return "unsupported";
            }
        }

        GroupState GroupStateOf(Pilot pilot)
        {
            var state = new GroupState();
            Group group = GroupOf(pilot);
            if (group != null)
            {
                state.InGroup = true;
                foreach (Pilot member in group.Members)
                    state.Members.Add(new GroupMemberInfo
                    {
                        DisplayName = member.Name, IsLeader = member == group.Leader, Online = member.Link != null,
                        X = member.Ship.X, Y = member.Ship.Y, Hull = member.Ship.Hull, MaxHull = member.Ship.MaxHull,
                        Shield = member.Ship.Shield, MaxShield = member.Ship.MaxShield,
                    });
            }
            state.PendingInvites.AddRange(TiesOf(pilot).GroupInvites.Select(p => new GroupInviteInfo { InviterName = p.Name }));
            return state;
        }

        /// <summary>A sector chat line kept among the sector's last lines.</summary>
        static void KeepChat(Sector sector, ChatMessage line)
        {
            sector.Chat.Add(line);
            if (sector.Chat.Count > ChatHistoryLines) sector.Chat.RemoveAt(0);
        }

        /// <summary>The last lines of the pilot's sector, as it joins.</summary>
        static void SendChatHistory(Pilot pilot)
        {
            var history = new ChatHistory { Channel = ChatChannel.Sector };
            history.Messages.AddRange(pilot.Sector.Chat);
            pilot.Link.Send(new ServerMessage { ChatHistory = history });
        }
    }
}
