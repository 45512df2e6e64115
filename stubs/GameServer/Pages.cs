// Stand-in for the game's server: what the client's map, leaderboard and season pages ask for: the map
// markers, the faction standings, the sector overview (/api/sectors), the leaderboards and the season.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        const int SeasonDays = 30;
        /// <summary>Season points per NPC destroyed; one a resource unit collected.</summary>
        const long PointsPerKill = 10;

        /// <summary>Each account's own markers, with the sector each lies in.</summary>
        readonly Dictionary<long, List<(string sector, MapMarker marker)>> markers = new Dictionary<long, List<(string, MapMarker)>>();
        /// <summary>What the boards count per account: NPCs destroyed and resource units collected.</summary>
        readonly Dictionary<long, (long kills, long collected)> tallies = new Dictionary<long, (long, long)>();
        readonly long seasonEndsAt = DateTimeOffset.UtcNow.AddDays(SeasonDays).ToUnixTimeMilliseconds();
        long nextMarkerId = 1;

        /// <summary>The pages' intents; false for any other.</summary>
        bool HandlePage(Pilot pilot, ClientMessage message)
        {
            switch (message.PayloadCase)
            {
                case ClientMessage.PayloadOneofCase.SetMapMarker:
                    MarkerDone(pilot, PlaceMarker(pilot, message.SetMapMarker));
                    return true;
                case ClientMessage.PayloadOneofCase.DeleteMapMarker:
                    int removed = Markers(pilot).RemoveAll(m => m.marker.Id == message.DeleteMapMarker.Id);
                    MarkerDone(pilot, removed > 0 ? "" : "unknown_marker");
                    return true;
                case ClientMessage.PayloadOneofCase.ShareMapMarker:
                    MarkerDone(pilot, ShareMarker(pilot, message.ShareMapMarker.Id));
                    return true;
                case ClientMessage.PayloadOneofCase.RequestFactionStandings:
                    pilot.Link.Send(new ServerMessage { FactionSectorStandings = Standings(pilot.Sector) });
                    return true;
                case ClientMessage.PayloadOneofCase.RequestLeaderboard:
                    pilot.Link.Send(new ServerMessage { LeaderboardResult = Leaderboard(pilot, message.RequestLeaderboard) });
                    return true;
                case ClientMessage.PayloadOneofCase.RequestSeasonStatus:
                    pilot.Link.Send(new ServerMessage { SeasonStatus = Season(pilot) });
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A result after the state it changed, so that the client reads the new state with it.</summary>
        void Answer(Pilot pilot, ServerMessage result)
        {
            if (pilot.Dirty) SendState(pilot);
            pilot.Link?.Send(result);
        }

        List<(string sector, MapMarker marker)> Markers(Pilot pilot)
        {
            if (!markers.TryGetValue(pilot.Account.Id, out var list)) markers[pilot.Account.Id] = list = new List<(string, MapMarker)>();
            return list;
        }

        string PlaceMarker(Pilot pilot, SetMapMarker place)
        {
            string name = (place.Name ?? "").Trim();
            var list = Markers(pilot);
            if (name.Length == 0 || name.Length > Catalogue.MapMarkerNameMaxLength) return "invalid_marker_name";
            if (place.X < 0 || place.Y < 0 || place.X > pilot.Sector.Width || place.Y > pilot.Sector.Height) return "out_of_bounds";
            if (list.Count(m => m.sector == pilot.Sector.Id) >= pilot.State.MapMarkerLimit) return "marker_limit";
            list.Add((pilot.Sector.Id, new MapMarker { Id = "m" + nextMarkerId++, Name = name, X = place.X, Y = place.Y }));
            return "";
        }

        /// <summary>Shares one of the pilot's markers with the group mates in the same sector.</summary>
        string ShareMarker(Pilot pilot, string id)
        {
            MapMarker marker = Markers(pilot).FirstOrDefault(m => m.marker.Id == id).marker;
            if (marker == null) return "unknown_marker";
            List<Pilot> mates = (GroupOf(pilot)?.Members ?? new List<Pilot>()).Where(p => p != pilot && p.Link != null && p.Sector == pilot.Sector).ToList();
            if (mates.Count == 0) return "not_in_group";
            foreach (Pilot mate in mates)
                mate.Link.Send(new ServerMessage { SharedMapMarker = new SharedMapMarker { SenderName = pilot.Name, Marker = marker } });
            return "";
        }

        void MarkerDone(Pilot pilot, string reason)
        {
            pilot.Link.Send(new ServerMessage { MapMarkerActionResult = new MapMarkerActionResult { Reason = reason } });
            if (reason.Length == 0) SendMarkers(pilot);
        }

        /// <summary>The pilot's markers of the sector it is in (after each Welcome and each change).</summary>
        void SendMarkers(Pilot pilot)
        {
            var update = new MapMarkersUpdate();
            update.Markers.AddRange(Markers(pilot).Where(m => m.sector == pilot.Sector.Id).Select(m => m.marker));
            pilot.Link?.Send(new ServerMessage { MapMarkersUpdate = update });
        }

        /// <summary>Counts a logged deed toward the boards and the season.</summary>
        void Tally(Pilot pilot, LogEntry entry)
        {
            tallies.TryGetValue(pilot.Account.Id, out var tally);
            if (entry.Code == "npc_destroyed") tally.kills++;
            else if (entry.Code == "collected") tally.collected += entry.Amount;
            else return;
            tallies[pilot.Account.Id] = tally;
        }

        long SeasonPoints(Pilot pilot)
        {
            tallies.TryGetValue(pilot.Account.Id, out var tally);
            return tally.kills * PointsPerKill + tally.collected;
        }

        /// <summary>This sector's faction points (season points of its faction's pilots here) and the week's end.</summary>
        FactionSectorStandings Standings(Sector sector)
        {
            var standings = new FactionSectorStandings { SectorId = sector.Id, WeekEndsAtUnixMs = WeekEnd() };
            foreach (FactionInfo faction in Catalogue.Factions.Where(f => !f.Npc))
            {
                long points = PilotsIn(sector).Where(p => p.Account.FactionId == faction.Id).Sum(SeasonPoints);
                standings.Standings.Add(new FactionStanding { FactionId = faction.Id, Points = points });
            }
            FactionStanding lead = standings.Standings.OrderByDescending(s => s.Points).FirstOrDefault();
            standings.ControllingFactionId = lead != null && lead.Points > 0 ? lead.FactionId : "";
            return standings;
        }

        /// <summary>Next Monday, 00:00 UTC: when the week's standings close.</summary>
        static long WeekEnd()
        {
            DateTime today = DateTime.UtcNow.Date;
            int days = ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7;
            return new DateTimeOffset(today.AddDays(days == 0 ? 7 : days), TimeSpan.Zero).ToUnixTimeMilliseconds();
        }

        /// <summary>The answer of <c>GET /api/sectors</c>: every sector (but the event's instance) with its demand, standings and portals.</summary>
        public object Overview()
        {
            lock (Gate)
            {
                return new
                {
                    sectors = sectors.Where(s => s != eventInstance).Select(s =>
                    {
                        FactionSectorStandings standings = Standings(s);
                        return new
                        {
                            // A percent of the catalogue's prices, which every station here pays as they are.
                            id = s.Id, name_key = s.Id, price_index = 100.0,
                            pvp_enabled = !s.SafeSector,
                            demand = s.Landmarks.Where(l => l.Kind == LandmarkKind.Station).SelectMany(l => l.DemandResourceIds).Distinct().ToArray(),
                            faction_standings = standings.Standings.Select(f => new { faction_id = f.FactionId, points = f.Points }).ToArray(),
                            controlling_faction_id = standings.ControllingFactionId,
                            portals = s.Landmarks.Where(l => l.Kind == LandmarkKind.Portal)
                                .Select(l => new { name_key = l.NameKey, destination_sector_id = l.DestinationSectorId }).ToArray(),
                        };
                    }).ToArray()
                };
            }
        }

        /// <summary>One board: the top ten pilots by the kind's value, or clans by the sum of their members' values
        /// (the stand-in keeps one month, so both periods count the same).</summary>
        LeaderboardResult Leaderboard(Pilot pilot, RequestLeaderboard request)
        {
            var result = new LeaderboardResult { Kind = request.Kind, Period = request.Period };
            Func<Pilot, long> value = request.Kind switch
            {
                LeaderboardKind.Prestige or LeaderboardKind.Experience or LeaderboardKind.ClanTotal => p => p.State.Experience,
                LeaderboardKind.EnemiesDestroyed => p => tallies.GetValueOrDefault(p.Account.Id).kills,
                LeaderboardKind.ResourcesCollected => p => tallies.GetValueOrDefault(p.Account.Id).collected,
                LeaderboardKind.SeasonPlayer or LeaderboardKind.SeasonClan => SeasonPoints,
                LeaderboardKind.PlayerKills => p => 0,
                _ => null,
            };
            if (value == null) return result;
            var board = request.Kind == LeaderboardKind.ClanTotal || request.Kind == LeaderboardKind.SeasonClan
                ? clans.Select(c => (name: c.Name, value: c.Members.Keys.Sum(value), own: c.Members.ContainsKey(pilot),
                    held: request.Kind == LeaderboardKind.SeasonClan ? TerritoriesHeld(c.Tag) : 0))
                : pilots.Values.Select(p => (name: p.Name, value: value(p), own: p == pilot, held: 0));
            int position = 0;
            foreach (var (name, total, own, held) in board.OrderByDescending(e => e.value).ThenBy(e => e.name))
            {
                var entry = new LeaderboardEntry { Name = name, Value = total, RankPosition = ++position, TerritoriesHeld = held };
                if (position <= 10) result.Top.Add(entry);
                if (!own) continue;
                result.OwnEntry = entry;
                result.OwnEntryPresent = true;
            }
            return result;
        }

        /// <summary>The running season: its end, the pilot's rank and points, the territories his clan holds, and the placement
        /// rewards.</summary>
        SeasonStatus Season(Pilot pilot)
        {
            long points = SeasonPoints(pilot);
            var status = new SeasonStatus
            {
                Active = true, NameKey = "season_1", EndsAtUnixMs = seasonEndsAt, OwnPoints = points,
                OwnRank = points > 0 ? 1 + pilots.Values.Count(p => SeasonPoints(p) > points) : 0,
                OwnTerritoriesHeld = ClanOf(pilot) is Clan clan ? TerritoriesHeld(clan.Tag) : 0,
            };
            status.PlacementRewards.Add(new SeasonPlacementReward { MinRank = 1, MaxRank = 1, Money = 5000, Premium = 100 });
            status.PlacementRewards.Add(new SeasonPlacementReward { MinRank = 2, MaxRank = 3, Money = 2500, Premium = 50 });
            status.PlacementRewards.Add(new SeasonPlacementReward { MinRank = 4, MaxRank = 10, Money = 1000 });
            return status;
        }
    }
}
