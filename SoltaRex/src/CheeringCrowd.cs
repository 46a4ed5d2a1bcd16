/*
 * Spawns roadside spectators around the player while they ride up a steep enough slope, then moves
 * and animates them each frame. Update reads a comma-separated setting once and adds at most one
 * ped per call while the slope is over the limit, the crowd is under its cap and the player's
 * vehicle is moving. It then moves each tracked fan from running to its spot, to cheering or
 * photographing while facing the player, to backing off when the player comes near. The static
 * fans list is shared with Deinitialize, which deletes each fan's ped and empties the list.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SoltaRex
{
    internal static class CheeringCrowd
    {
        /// <summary>
        /// Gives each float an 8-byte slot, 24 bytes in all, so the spawn and road-side natives can
        /// write a vector through a pointer to a local of this type; the operator copies the three
        /// floats into a Vector3.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        internal struct NativeVector3
        {
            [FieldOffset(0x0)]
            internal float X;

            [FieldOffset(0x8)]
            internal float Y;

            [FieldOffset(0x10)]
            internal float Z;

            public static implicit operator Vector3(NativeVector3 value)
            {
                return new Vector3(value.X, value.Y, value.Z);
            }
        }

        const int MAX_FAN_COUNT = 100;
        static int cheeringCrowdsSlope;
        static bool cheeringCrowdsEnabled;
        static int cheeringCrowdsAmount;

        static List<Fan> fans = new List<Fan>();
        static string[] config;
        /// <summary>
        /// Random peds spawned since the last paparazzo; once it passes half the crowd size, the
        /// next spawn is a paparazzo and the counter goes back to zero.
        /// </summary>
        static int nonPaparazziCount = 0;

        public static unsafe void Update(float slope, Ped playerPed)
        {
            if (config == null)
            {
                // Parsed only once, as enabled, slope and amount separated by commas; config stays
                // non-null even when parsing fails, so a bad value keeps the crowd off for the
                // session.
                config = Config.CheeringCrowds.Split(',');
                if (!bool.TryParse(config[0], out cheeringCrowdsEnabled) || !int.TryParse(config[1], out cheeringCrowdsSlope) || !int.TryParse(config[2], out cheeringCrowdsAmount))
                {
                    cheeringCrowdsEnabled = false;
                }
                else
                {
                    // Slope is kept in 0..20 and read as a percentage below, so 8 means a slope
                    // over 0.08; amount is kept in 0..MAX_FAN_COUNT.
                    cheeringCrowdsSlope = System.Math.Min(cheeringCrowdsSlope, 20);
                    cheeringCrowdsSlope = System.Math.Max(cheeringCrowdsSlope, 0);
                    cheeringCrowdsAmount = System.Math.Min(cheeringCrowdsAmount, MAX_FAN_COUNT);
                    cheeringCrowdsAmount = System.Math.Max(cheeringCrowdsAmount, 0);
                }
            }
            
            if (!cheeringCrowdsEnabled) return;

            if (slope > cheeringCrowdsSlope / 100f)
            {
                if (fans.Count < cheeringCrowdsAmount)
                {
                    if (playerPed.CurrentVehicle?.Speed > 0)
                    {
                        Vector3 startPoint = playerPed.Position;
                        Vector3 endPoint = startPoint + (playerPed.ForwardVector * 2);
                        endPoint = Game.Player.Character.ForwardVector;
                        NativeVector3 resultL;
                        NativeVector3 resultR;
                        NativeVector3 resultLSurface;
                        NativeVector3 resultRSurface;
                        // Both searches start at the player. The point from the 100 search, moved
                        // to the road side, becomes the spawn point. The point from the 65 search,
                        // moved to the road side, becomes the spot the fan runs to.
                        Function.Call(Hash.FIND_SPAWN_POINT_IN_DIRECTION, startPoint.X, startPoint.Y, startPoint.Z, endPoint.X, endPoint.Y, endPoint.Z, 100f, (void*)&resultL);
                        Function.Call(Hash.FIND_SPAWN_POINT_IN_DIRECTION, startPoint.X, startPoint.Y, startPoint.Z, endPoint.X, endPoint.Y, endPoint.Z, 65f, (void*)&resultR);
                        Function.Call(Hash.GET_POINT_ON_ROAD_SIDE, resultL.X, resultL.Y, resultL.Z, -1, (void*)&resultLSurface);
                        Function.Call(Hash.GET_POINT_ON_ROAD_SIDE, resultR.X, resultR.Y, resultR.Z, -1, (void*)&resultRSurface);
                        Vector3 result;
                        Vector3 resultSurface;
                        result = resultLSurface;
                        resultSurface = resultRSurface;
                        // A zero vector is taken as no spawn point found, so nothing is spawned
                        // this call.
                        if (result != Vector3.Zero)
                        {
                            // With amount 10 the limit is 10 / 2 = 5, so six random peds are
                            // spawned, then one paparazzo. The counter resets even if the model
                            // can't be used, so that turn spawns no one.
                            if(nonPaparazziCount > (cheeringCrowdsAmount / 2))
                            { 
                                var paparazziModel = new Model("a_m_m_paparazzi_01");
                                paparazziModel.Request();
                                // Only a model that exists and is valid is waited for; the wait
                                // yields to the game each tick until loading finishes.
                                if (paparazziModel.IsInCdImage && paparazziModel.IsValid)
                                {
                                    while (!paparazziModel.IsLoaded) Script.Yield();

                                    Ped ped = World.CreatePed(paparazziModel, result);
                                    paparazziModel.MarkAsNoLongerNeeded();
                                    fans.Add(new Fan(ped, true, resultSurface));
                                }

                                nonPaparazziCount = 0;
                            } 
                            else
                            {
                                
                                Ped ped = World.CreateRandomPed(result);
                                fans.Add(new Fan(ped, false, resultSurface));
                                nonPaparazziCount++;
                            }
                        }
                    }
                }
            }
            

            // Iterates over a copy so fans can be removed from the list inside the loop.
            foreach (var fan in fans.ToArray())
            {
                if (fan.ThePed != null)
                {
                    if (!fan.AtDestination)
                    {
                        // Orders are only issued while the ped isn't running. A ped that stopped
                        // more than 2 m short is sent again, and one within 2 m is marked arrived
                        // and starts its scenario once.
                        if (!fan.ThePed.IsRunning)
                        {
                            if (World.GetDistance(fan.ThePed.Position, fan.Destination) > 2)
                            {
                                fan.ThePed.Task.ClearAll();
                                fan.ThePed.Task.RunTo(fan.Destination);
                            }
                            else
                            {
                                fan.AtDestination = true;
                                if (fan.IsPaparazzi)
                                {
                                    fan.ThePed.Task.ClearAll();
                                    fan.ThePed.Task.StartScenarioInPlace("WORLD_HUMAN_PAPARAZZI", 0, true);

                                } else
                                {
                                  fan.ThePed.Task.ClearAll();
                                  fan.ThePed.Task.StartScenarioInPlace("WORLD_HUMAN_CHEERING", 0, true);
                                  fan.ThePed.PlayAmbientSpeech("GENERIC_CHEER");
                                }
                                
                                fan.ThePed.Heading = (playerPed.Position - fan.ThePed.Position).ToHeading();
                            }
                        }
                    }
                    else
                    {
                        // The reach grows with the player's speed. At 10 m/s, any fan within 20 m
                        // is sent to the point 5 m from the player on the fan's side. On foot the
                        // reach is 0, so fans just keep turning to face the player.
                        if (World.GetDistance(fan.ThePed.Position, playerPed.Position) < (playerPed.CurrentVehicle?.Speed ?? 0) * 2)
                        {
                            fan.ThePed.Task.ClearAll();
                            Vector3 newPosition = playerPed.Position + (fan.ThePed.Position - playerPed.Position).Normalized * 5;
                            fan.AtDestination = false;
                            fan.Destination = newPosition;
                            fan.ThePed.Task.RunTo(fan.Destination);
                        }
                        else
                        {
                            fan.ThePed.Heading = (playerPed.Position - fan.ThePed.Position).ToHeading();
                        }
                    }

                    // Fans farther than 150 m from the player, or ones that turned enemy, are
                    // deleted and dropped from the list.
                    if (fan.ThePed.Position.DistanceTo(Game.Player.Character.Position) > 150 || Utils.IsEnemy(fan.ThePed))
                    {
                        fan.ThePed.Delete();
                        fans.Remove(fan);
                    }
                }
                else
                {
                    fans.Remove(fan);
                }

            }
        }

        public static void Deinitialize()
        {
            foreach (var fan in fans)
            {
                fan.ThePed.Delete();
            }
            fans.Clear();
        }

        private class Fan
        {
            public Ped ThePed;
            public bool IsPaparazzi;
            public Vector3 Destination;
            public bool AtDestination;

            public Fan(Ped ped, bool isPaparazzi, Vector3 destination)
            {
                ThePed = ped;
                IsPaparazzi = isPaparazzi;
                Destination = destination;
            }
        }
    }
}
