// Stand-in for the game's server: the world event, run on a timer: while it runs its portal stands among its
// sector's landmarks and leads into an instanced sector, whose pilots go back to the portal's sector when it closes.
using System.Text.Json;
using Google.Protobuf;
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        /// <summary>Seconds from the server's start to the event's first run and between runs, and the seconds a run
        /// (and so its instance) lasts, 0 for the catalogue's <c>duration_minutes</c>. A setting:
        /// <c>--event-timing EVERY,LENGTH</c>; a world reads it when it loads.</summary>
        public static (double every, double length) EventTiming { get; set; } = (1800, 0);

        EventInfo worldEvent;
        Sector eventSector, eventInstance;
        Landmark eventPortal;
        bool eventRunning;
        double eventEvery, eventLength, eventNextAt;
        long eventStartsAtMs, eventEndsAtMs;

        /// <summary>The world_event of world.json: the catalogue's event, the sector its portal opens in, and the
        /// portal, whose destination is the instance.</summary>
        void LoadEvent(JsonElement root)
        {
            JsonElement e = root.GetProperty("world_event");
            worldEvent = Catalogue.Events.First(x => x.Id == e.GetProperty("event").GetString());
            eventSector = sectors.First(s => s.Id == e.GetProperty("sector").GetString());
            eventPortal = JsonParser.Default.Parse<Landmark>(e.GetProperty("portal").GetRawText());
            eventInstance = sectors.First(s => s.Id == eventPortal.DestinationSectorId);
            eventEvery = EventTiming.every;
            eventLength = EventTiming.length > 0 ? EventTiming.length : worldEvent.DurationMinutes * 60.0;
            eventNextAt = eventEvery;
        }

        /// <summary>Each tick: the event opens when its time comes and closes its length later.</summary>
        void RunEvent()
        {
            if (worldEvent == null || now < eventNextAt) return;
            eventRunning = !eventRunning;
            eventNextAt = now + (eventRunning ? eventLength : eventEvery);
            if (eventRunning)
            {
                eventStartsAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                eventEndsAtMs = eventStartsAtMs + (long)(eventLength * 1000);
                eventSector.Landmarks.Add(eventPortal);
            }
            else eventSector.Landmarks.Remove(eventPortal);
            foreach (Pilot pilot in PilotsIn(eventSector)) Rewelcome(pilot);
            if (eventRunning) return;

            // The instance closes: its pilots come out at the portal (those offline find themselves there on joining).
            var at = new SpawnPoint { X = eventPortal.X, Y = eventPortal.Y };
            foreach (Pilot pilot in pilots.Values.Where(p => p.Sector == eventInstance).ToList())
            {
                if (pilot.Link != null) Enter(pilot, eventSector, at);
                else pilot.Sector = eventSector;
            }
        }

        /// <summary>The sector's landmarks changed: a new Welcome to a pilot there, its ship where it is.</summary>
        void Rewelcome(Pilot pilot)
        {
            pilot.Known.Clear();
            pilot.TargetId = pilot.CollectId = 0;
            pilot.Firing = false;
            pilot.Link.Send(new ServerMessage { Welcome = WelcomeFor(pilot) });
            SendEvent(pilot);
        }

        /// <summary>The event as the pilot's sector sees it: active in its sector while it runs, else not.</summary>
        void SendEvent(Pilot pilot)
        {
            if (worldEvent == null || pilot.Link == null) return;
            pilot.Link.Send(new ServerMessage
            {
                WorldEventState = new WorldEventState
                {
                    SectorId = eventSector.Id, EventId = worldEvent.Id, InstanceKey = eventInstance.Id, NameKey = worldEvent.NameKey,
                    Active = eventRunning && pilot.Sector == eventSector, StartsAtUnixMs = eventStartsAtMs, EndsAtUnixMs = eventEndsAtMs,
                    Landmark = eventPortal, DestinationNameKey = eventInstance.Id,
                }
            });
        }

        /// <summary>A Welcome into the running instance says when it closes and its name.</summary>
        void Instanced(Welcome welcome, Sector sector)
        {
            if (sector != eventInstance || !eventRunning) return;
            welcome.InstanceClosesAtUnixMs = eventEndsAtMs;
            welcome.InstanceNameKey = sector.Id;
        }
    }
}
