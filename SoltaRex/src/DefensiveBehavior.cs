/*
 * Each call gathers hostile peds near the player according to Config.DefensiveLevel and deals with
 * them. On-foot ones are killed. When the given power is in zone 4 or above, the vehicles of
 * mounted ones are queued and exploded about a second later. The pendingToExplode queue persists
 * between calls, so each vehicle is queued once and handled on a later call.
 */
using GTA;
using SoltaRex;
using SoltaRex.Workouts;
using System.Collections.Generic;
using System.Linq;

namespace SoltaRex
{
    internal static class DefensiveBehavior
    {
        /// <summary>
        /// Maps each queued vehicle to the startup-relative millisecond time it was queued.
        /// </summary>
        private static Dictionary<Vehicle, long> pendingToExplode = new Dictionary<Vehicle, long>();
        

        public static void Update(int power)
        {
            if (Config.DefensiveLevel == 0) return;

            List<Ped> hostiles = new List<Ped>();
            if (Config.DefensiveLevel >= 1)
            {
                foreach (Ped ped in World.GetNearbyPeds(Game.Player.Character, 50))
                {
                    if (Utils.IsEnemy(ped))
                        hostiles.Add(ped);
                }
            }
            // Level 2 also counts any ped within 5 m who is in a vehicle other than a bicycle,
            // enemy or not.
            if (Config.DefensiveLevel >= 2)
            {
                foreach (Ped ped in World.GetNearbyPeds(Game.Player.Character, 5))
                {
                    if (!hostiles.Contains(ped) && ped.IsInVehicle() && !ped.CurrentVehicle.IsBicycle)
                        hostiles.Add(ped);
                }
            }

            if (hostiles.Count > 0)
            {
                foreach (Ped hostile in hostiles)
                {
                    // Below zone 4, a hostile in a vehicle is left alone.
                    if (hostile.IsInVehicle() && Workout.GetPowerZoneFromPower(power) >= 4)
                    {
                        if (!pendingToExplode.ContainsKey(hostile.CurrentVehicle))
                        {
                            pendingToExplode.Add(hostile.CurrentVehicle, Timer.MillisSinceStartup());
                            hostile.MarkAsNoLongerNeeded();
                        }
                    }
                    else if (hostile.IsOnFoot)
                    {
                        hostile.Kill();
                        hostile.MarkAsNoLongerNeeded();
                    }
                }
            }

            // Loops over a copy of the keys so entries can be removed; a vehicle queued at 5000 ms
            // explodes on the first call after 6000 ms.
            foreach (Vehicle targetVehicle in pendingToExplode.Keys.ToList())
            {
                if (Timer.MillisSinceStartup() > pendingToExplode[targetVehicle] + 1000)
                {
                    targetVehicle.Explode();
                    targetVehicle.MarkAsNoLongerNeeded();
                    pendingToExplode.Remove(targetVehicle);
                }
            }
        }
    }
}
