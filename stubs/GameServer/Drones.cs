// Stand-in for the game's server: the drones fitted to a pilot's active ship, flying with it in the sector.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        const double DroneSpread = 60, DroneSpeedFactor = 1.25, DroneStandOff = 0.8;

        /// <summary>
        /// One tick of the pilot's drones: those fitted to the active ship fly as its own entities (launched at the
        /// ship when the fitting changes). Under "attack" they close on the ordered target (else the ship's) and fire
        /// in range; under "return" they come back onto the ship; otherwise they follow beside it.
        /// </summary>
        void Escort(Pilot pilot)
        {
            PlayerState state = pilot.State;
            Body ship = pilot.Ship;
            List<string> fitted = state.FittedDrones.Where(f => f.ShipTypeId == state.ActiveShipId)
                .SelectMany(f => Enumerable.Repeat(f.DroneId, f.Count)).ToList();
            if (!fitted.SequenceEqual(pilot.Drones.Select(d => d.ItemId)))
            {
                Ground(pilot);
                foreach (string id in fitted) Launch(pilot, Catalogue.Drones.First(d => d.Id == id));
            }
            ulong targetId = state.DroneTargetEntityId != 0 ? state.DroneTargetEntityId : pilot.TargetId;
            pilot.Sector.Bodies.TryGetValue(targetId, out Body target);
            bool attack = state.DroneMode == DroneMode.Attack && target?.Kind == EntityKind.Npc;
            for (int i = 0; i < pilot.Drones.Count; i++)
            {
                Body drone = pilot.Drones[i];
                drone.Speed = ship.Speed * DroneSpeedFactor;
                if (!attack)
                {
                    double angle = i * 2 * Math.PI / pilot.Drones.Count, reach = state.DroneMode == DroneMode.Return ? 0 : DroneSpread;
                    drone.TargetX = ship.X + Math.Cos(angle) * reach;
                    drone.TargetY = ship.Y + Math.Sin(angle) * reach;
                    drone.Moving = Distance(drone, drone.TargetX, drone.TargetY) > 1;
                    continue;
                }
                DroneInfo info = Catalogue.Drones.First(d => d.Id == drone.ItemId);
                double distance = Distance(drone, target.X, target.Y);
                drone.TargetX = target.X;
                drone.TargetY = target.Y;
                drone.Moving = distance > info.Range * DroneStandOff;
                if (distance > info.Range || now < drone.FireReadyAt) continue;
                drone.FireReadyAt = now + 1 / info.FireRate;
                Hit(pilot.Sector, drone, target, info.Damage, info.Id);
                if (target.Hull > 0) continue;
                Destroyed(pilot, target, info.Id);
                break;
            }
        }

        void Launch(Pilot pilot, DroneInfo info)
        {
            var drone = new Body
            {
                Id = nextId++, Kind = EntityKind.Drone, Owner = pilot.Ship.Id, ItemId = info.Id,
                X = pilot.Ship.X, Y = pilot.Ship.Y, Hull = info.Hull, MaxHull = info.Hull,
            };
            pilot.Drones.Add(drone);
            pilot.Sector.Bodies[drone.Id] = drone;
        }

        /// <summary>The pilot's drones leave the sector (the ship left it, jumped or was destroyed).</summary>
        static void Ground(Pilot pilot)
        {
            foreach (Body drone in pilot.Drones) pilot.Sector?.Bodies.Remove(drone.Id);
            pilot.Drones.Clear();
        }
    }
}
