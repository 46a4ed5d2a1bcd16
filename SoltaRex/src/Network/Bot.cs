/*
 * Drives one AI cyclist along a course by turning a chosen power into a speed through a
 * VirtualTrainer, and that speed into a game driving task. Each frame, Update takes one of two
 * paths. A local bot reads terrain and wind, picks its power from its type and its distance to the
 * player, spends stamina and burst energy, and is teleported when it seems stuck. A remote bot
 * replays the power and speed that SetParametersFromMessage stored. Both paths end in ApplyPower
 * and DrawBotName. The constructor makes the ped, bicycle, blip and name, and Delete removes the
 * ped, bicycle and blip together.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using SoltaRex.Workouts;

namespace SoltaRex.Network
{
    class Bot : Cyclist
    {
        protected Vehicle _botVehicle;

        /// <summary>
        /// One generator is shared by every bot; it picks FTP, names, colours and power
        /// fluctuations.
        /// </summary>
        protected static Random random = new Random();
        public enum BotType
        {
            BOT_RANDOM = 0,
            BOT_COMPANION = 1,
            BOT_CLIMBER = 2,
            BOT_SPRINTER = 3,
            BOT_TIMETRIALER = 4,
            /// <summary>
            /// ParseBotConfig accepts only values below this one, so BOT_WORKOUT and BOT_RUN_PACER,
            /// which sit above it, cannot come from a config string.
            /// </summary>
            BOT_TYPE_COUNT = 5,
            BOT_WORKOUT = 6,
            BOT_RUN_PACER = 20,
        }

        /// <summary>
        /// Passed as pedModelHash, this makes the constructor use a random ped instead of a given
        /// model.
        /// </summary>
        public const int RANDOM_PED_MODEL_HASH = 0;

        public bool IsLocal = true;

        //Very hacky way of forcing speed internally to the GTA bot to a certain speed
        public bool ConstantSpeed;
        /// <summary>
        /// The speed ApplyPower uses while ConstantSpeed is set; SetParametersFromMessage fills it
        /// from the message and nudges it to close position gaps.
        /// </summary>
        public float ConstantSpeedValue;
        public bool ShowName = true;

        public Workout Workout;
        internal override ushort FTP { get; }
        internal override float Weight { get; }
        /// <summary>
        /// Id source for bots made while offline: it counts down from 0, so their ids never meet the
        /// positive ids of players and networked peds.
        /// </summary>
        internal static int StaticId;
        /// <summary>
        /// A local bot whose figures are sent to the other clients.
        /// </summary>
        internal bool IsNetworkSync { get; set; }


        protected Config.Bicycle _bicycle;

        protected BotType _botType;
        private Blip _blip;
        /// <summary>
        /// Counts frames the bicycle has been in the air; ApplyPower uses it to grow the downward
        /// force and resets it on landing.
        /// </summary>
        private int _airTime;
        /// <summary>
        /// Counts attempts to load navmesh for the current drive task; after three, ApplyPower
        /// issues the task anyway.
        /// </summary>
        private int _navmeshFails ;

        private TextElement _nameTag;
        private string _name;
        /// <summary>
        /// Meters ridden, summed each local update from the last speed times the elapsed seconds.
        /// </summary>
        private float _distance;
        private VirtualTrainer _virtualTrainer;
        /// <summary>
        /// Remaining stamina in joules; it drains by power times seconds and never goes below zero.
        /// </summary>
        protected long _energy;
        /// <summary>
        /// With this set to one, full stamina is what the bot spends riding at FTP for one hour.
        /// </summary>
        protected readonly int STAMINA_HOURS  = 1;

        protected long _maxEnergy;

        /// <summary>
        /// A fraction added to the chosen power as (1 + _fluctuation); it is negative when a bot
        /// eases off.
        /// </summary>
        private float _fluctuation;
        /// <summary>
        /// The slope after smoothing by fetchTerrainParameters, in the unit that method computes
        /// (half the rise over run); the climber and sprinter read it.
        /// </summary>
        protected float _smoothedSlope;

        /// <summary>
        /// The waypoint the current drive task was issued for; a difference from the course's
        /// current waypoint starts a new leg.
        /// </summary>
        protected Vector3 _lastWayPoint;
        private long _lastPowerUpdateTime;
        /// <summary>
        /// Milliseconds between scheduled power recalculations.
        /// </summary>
        private readonly int UPDATE_POWER_INTERVAL  = 2000;
        protected ushort _currentPower;
        protected long _lastUpdateTime;
        protected float _lastBotSpeed;

        private bool _bursting;
        private bool _burstReady;
        /// <summary>
        /// Burst energy is a second pool, also in joules, that lets climbers and sprinters ride
        /// above their caps until it empties.
        /// </summary>
        private long _burstEnergy = 0;
        private long _maxBurstEnergy = 0;
        private readonly int BURST_LENGTH_SECONDS = 60;

        /// <summary>
        /// Set while a bot works to reach or wait for the player. Stuck detection acts only while
        /// it is set.
        /// </summary>
        private bool _catchingUp;

        /// <summary>
        /// Travel distance to the current waypoint, measured when the leg began; it is the baseline
        /// for stuck detection.
        /// </summary>
        private float _distanceToDestination;
        private float _distanceTraveledSinceDestinationChange;

        private static string[] BotNamesMale = {"Josh", "Will", "James", "Ben", "Andy", "Todd", "Tony", "Vinnie", "Oliver", "Mason", "Alex", "Mike", "Jack", "Owen", "Matt", "John", "Carter", "Luke", "Leo", "Charlie", "Ryan", "Jeremy", "Miles", "Adam"};

        private static string[] BotNamesFemale = { "Oli", "Emma", "Mia", "Liz", "Luna", "Grace", "Angela", "Lilian", "Zoe", "Leah", "Lucy", "Claire", "Annie", "Kristin", "Ari", "Sarah", "Tanya", "Lydia", "Maddie", "Julia", "Piper", "Erin", "Hope", "Julie", "Laura" };

        private static Dictionary<BotType, string[]> BotLastNames = new Dictionary<BotType, string[]>()
        {
            {BotType.BOT_COMPANION, new string[] { "Buddy", "Lapdawg", "Ensemble", "Pack", "Stickler", "Surrounder" } },
            {BotType.BOT_CLIMBER, new string[] { "Upward", "Hightower", "Hilltop", "Steepstone", "Goat" } },
            {BotType.BOT_SPRINTER, new string[] { "Tinyfuse", "Sparkler", "Cheetah", "Blastings", "Blazer", "Thighmore" } },
            {BotType.BOT_TIMETRIALER, new string[] { "Longmile", "Diesel", "Hound", "Longhaul", "Farshight" } },
            {BotType.BOT_RUN_PACER, new string[] { "Followme", "Thisway", "Pacer", "Pacemaker"} },
            {BotType.BOT_WORKOUT, new string[] { "Workout", "Structured" } },
        };
        private static Dictionary<BotType, BlipColor> BotBlipColors = new Dictionary<BotType, BlipColor>()
        {
            {BotType.BOT_RANDOM, BlipColor.White},
            {BotType.BOT_COMPANION, BlipColor.BlueLight},
            {BotType.BOT_CLIMBER, BlipColor.OrangeLight},
            {BotType.BOT_SPRINTER, BlipColor.PurpleLight},
            {BotType.BOT_TIMETRIALER, BlipColor.Brown},
            {BotType.BOT_RUN_PACER, BlipColor.White},
            {BotType.BOT_WORKOUT, BlipColor.Azure},
        };
        private static Dictionary<BotType, System.Drawing.Color> BotNameColors = new Dictionary<BotType, System.Drawing.Color>()
        {
            {BotType.BOT_RANDOM, System.Drawing.Color.White},
            {BotType.BOT_COMPANION, System.Drawing.Color.LightBlue},
            {BotType.BOT_CLIMBER, System.Drawing.Color.Orange},
            {BotType.BOT_SPRINTER, System.Drawing.Color.MediumPurple},
            {BotType.BOT_TIMETRIALER, System.Drawing.Color.SaddleBrown},
            {BotType.BOT_RUN_PACER, System.Drawing.Color.White},
            {BotType.BOT_WORKOUT, System.Drawing.Color.BlueViolet},
        };

        /// <summary>
        /// Cast to byte after scaling, so it truncates; for example 450000 of 900000 joules gives
        /// 50.
        /// </summary>
        internal override byte EnergyPct { get { return (byte)((float)_energy / (float)_maxEnergy * 100.0f); } }

        /// <summary>
        /// Uses the trainer's current power, so a retired bot, whose trainer power is zeroed,
        /// reports zero.
        /// </summary>
        internal override float WattPerKg { get { return _virtualTrainer.Power / Weight; } }
        internal override float Speed { get { return _botVehicle.Speed; } }
        internal override string Name => _name;
        internal override ushort Power => _virtualTrainer.Power;
        /// <summary>
        /// Meters ridden since the bot was made.
        /// </summary>
        internal override float Distance => _distance;
        internal override System.Drawing.Color Color => GetColor();
        internal override byte Cadence { 
            get { if (_virtualTrainer != null) 
                        return _virtualTrainer.Cadence;
                    return 0;
            } 
        }

        public BotType Type { get { return _botType; } }

        /// <summary>
        /// An ftp of zero makes the constructor pick a random FTP. IsLocal is set before the ped
        /// and bicycle are made because createPedAndBicycle reads it.
        /// </summary>
        public Bot(int id, Config.Bicycle bike, int pedModelHash, Vector3 position, float Heading, float weight, Courses.Course course, BotType type = BotType.BOT_COMPANION, bool local = true, ushort ftp = 0) : base(id, course)
        {
            _virtualTrainer = new VirtualTrainer(new VirtualGearBox(""));
            if (ftp == 0)
            {
                // Next with an exclusive upper bound gives 100 to 399 W.
                FTP = (ushort)random.Next(100, 400);
            }
            else
            {
                FTP = ftp;
            }
            IsLocal = local;
            // For example, FTP 250 gives 250 * 3600 = 900000 joules of stamina.
            _maxEnergy = FTP * 3600 * STAMINA_HOURS;
            _energy = _maxEnergy;
            Weight = weight;
            _bicycle = bike;
            _botType = type;
            _lastUpdateTime = Timer.MillisSinceStartup();
            // The vehicle must exist before the heading is set on the next line, so creation comes
            // first.
            createPedAndBicycle(pedModelHash == RANDOM_PED_MODEL_HASH ? null : new Model(pedModelHash), _bicycle.Model, position);
            _botVehicle.Heading = Heading;
            Retired = false;
            _navmeshFails = 0;

            // Name is only set for local bots at this point, so a remote bot's tag falls back to
            // an empty string until ChangeName is called.
            _nameTag = new TextElement(Name ?? "", new PointF(0, 0), 1.0f, BotNameColors[_botType], Config.NameTagFont, Alignment.Center, false, true);
            // Burst energy is sixty seconds of work at FTP; for example, FTP 250 gives 15000
            // joules.
            _maxBurstEnergy = FTP * BURST_LENGTH_SECONDS;
            _burstEnergy = _maxBurstEnergy;
            _lastPowerUpdateTime = 0;
            _virtualTrainer.SetUserSettings(Weight, bike.Mass);
        }

        /// <summary>
        /// Removes the ped, bicycle and blip in one call, releasing each to the game before
        /// deleting it.
        /// </summary>
        public void Delete()
        {
            Ped.MarkAsNoLongerNeeded();
            Ped.Delete();

            _botVehicle.MarkAsNoLongerNeeded();
            _botVehicle.Delete();
            _blip.Delete();
        }

        /// <summary>
        /// userWpKg and userCadence are the player's current figures; a retired bot skips all of
        /// this, so it stops being steered and drawn.
        /// </summary>
        public void Update(float userWpKg, byte userCadence, Ped player)
        {
            if (!Retired)
            {
               
                // Updated before any new power is set, so the trainer works on the values from the
                // previous frame.
                _virtualTrainer.Update(false);
                // Brings back a ped that has left its bicycle: it stops both, settles the bike on
                // the ground and seats the ped as driver again.
                if (!Ped.IsInVehicle(_botVehicle))
                {
                    _botVehicle.Speed = 0;
                    Ped.Speed = 0;
                    _botVehicle.PlaceOnGround();
                    Ped.SetIntoVehicle(_botVehicle, VehicleSeat.Driver);
                }


                if (IsLocal)
                {
                    bool powerChanged = false;
                    fetchTerrainParameters();
                    fetchWindParameters();

                    // Only the local bot advances its waypoint count; a remote bot gets its count
                    // from SetParametersFromMessage.
                    if (_course.IsCloseToWaypoint(courseWaypointIndex, _botVehicle.Position, _lastBotSpeed))
                    {
                        NextWaypointIndex();
                    }
                    Vector3 currentWaypoint = _course.GetWaypointAt(courseWaypointIndex);
                    // A new waypoint starts a new leg, so the stuck-detection baseline is measured
                    // again from the current position.
                    if (currentWaypoint != _lastWayPoint)
                    {
                        _distanceTraveledSinceDestinationChange = 0;
                        _distanceToDestination = World.CalculateTravelDistance(Position, currentWaypoint);

                    }
                    // Positive when this bot is behind the player along the course and negative
                    // when it is ahead, so each threshold below reads in that sense.
                    float dist = DistanceToPosition(player.Position, player.Heading);

                    // Beyond 1500 m of course distance the bot retires for good, since nothing
                    // here sets Retired back to false.
                    if (dist > 1500)
                    {
                        retire();
                    }
                    else if (dist < 10 && _catchingUp)
                    {
                        _catchingUp = false;
                        powerChanged = true;
                    }

                    // Every two seconds power is recalculated from FTP; between recalculations the
                    // previous _currentPower is held as it is.
                    if (Timer.MillisSinceStartup() - _lastPowerUpdateTime > UPDATE_POWER_INTERVAL)
                    {
                        powerChanged = true;
                        _currentPower = FTP; 
                        _lastPowerUpdateTime = Timer.MillisSinceStartup();
                    }

                    // A player producing no power stops the bot. Fluctuation and stamina scaling
                    // only scale an existing value, so they leave zero unchanged.
                    if (userWpKg == 0)
                    {
                        _currentPower = 0;
                    }
                    else if (powerChanged)
                    {
                        // More than 500 m behind, every type rides at FTP plus a 60 to 99 percent
                        // boost to close the gap.
                        if (dist > 500)
                        {
                            _currentPower = FTP;
                            _fluctuation = random.Next(60, 100) / 100.0f;
                            _catchingUp = true;
                        }
                        else
                        { 

                            switch (_botType)
                            {
                                // Companions match the player's watts scaled to the bot's weight.
                                // For example, 70 kg at 3.0 W/kg gives 210 W, and at 30 m behind
                                // with a fluctuation of 0.75 this becomes about 367 W.
                                case BotType.BOT_COMPANION:
                                    _currentPower = (ushort)(Weight * userWpKg);
                                    if (dist > 50)
                                    {
                                        _currentPower = FTP;
                                        _fluctuation = random.Next(60, 100) / 100.0f;
                                        _catchingUp = true;
                                    }
                                    else if (dist > 10)
                                    {
                                        _fluctuation = random.Next(60, 100) / 100.0f;
                                        _catchingUp = true;
                                    }
                                    else if (dist < -10)
                                    {
                                        // Next(30, 50) gives 30 to 49, so a companion more than 10
                                        // m ahead eases off by 30 to 49 percent.
                                        _fluctuation = random.Next(30, 50) * -1 / 100.0f;
                                        _catchingUp = true;
                                    }
                                    break;
                                case BotType.BOT_CLIMBER:
                                    // Climbers rise above 0.8 FTP with slope; for example, a
                                    // smoothed slope of 0.03 gives 0.8 + 0.3 = 1.1 FTP.
                                    _currentPower = (ushort)(FTP * 0.8f);
                                    if (_smoothedSlope > 0.0f)
                                    {
                                        _currentPower = (ushort)(FTP * (0.8f + _smoothedSlope * 10));
                                    }
                                    else if (_smoothedSlope < -0.4f)
                                    {
                                        _currentPower = (ushort)(FTP * 0.5f);
                                        _bursting = false;
                                    }
                                    else
                                    {
                                        _bursting = false;
                                    }

                                    // Caps the climber at 1.5 FTP; above 1.2 FTP it holds the
                                    // higher power only when burst energy is full or a burst is
                                    // already running.
                                    if (_currentPower > (ushort)(FTP * 1.5f))
                                    {
                                        _currentPower = (ushort)(FTP * 1.5f);
                                    }

                                    if (_currentPower > (ushort)(FTP * 1.2f))
                                    {
                                        if (_burstReady)
                                        {
                                            _bursting = true;
                                        }
                                        else if (!_bursting)
                                        {
                                            _currentPower = (ushort)(FTP * 1.2f);
                                        }
                                    }
                                    break;
                                case BotType.BOT_SPRINTER:
                                    // Sprinters push hardest on flats and descents. A slope of 0
                                    // gives 1.2 FTP, -0.02 gives 1.4 FTP and 0.02 gives 1.0 FTP,
                                    // and any slope above 0.02 leaves 0.85 FTP.
                                    _currentPower = (ushort)(FTP * 0.85f);
                                    if (_smoothedSlope <= 0.02f)
                                    {
                                        _currentPower = (ushort)(FTP * (1.2f - _smoothedSlope * 10));
                                    }
                                    else
                                    {
                                        _bursting = false;
                                    }

                                    if (_currentPower > (ushort)(FTP * 1.5f))
                                    {
                                        _currentPower = (ushort)(FTP * 1.5f);
                                    }

                                    // Sprinters may exceed 1.1 FTP only while a burst is ready or
                                    // running, which is a lower limit than the climber's 1.2.
                                    if (_currentPower > (ushort)(FTP * 1.1f))
                                    {
                                        if (_burstReady)
                                        {
                                            _bursting = true;
                                        }
                                        else if (!_bursting)
                                        {
                                            _currentPower = (ushort)(FTP * 1.1f);
                                        }
                                    }

                                    break;
                                case BotType.BOT_TIMETRIALER:
                                    _currentPower = FTP;
                                    break;
                                // Workout bots follow the workout's target, or the player's watts
                                // when there is none. Outside ±10 m, the distance bands replace
                                // that with scaled player power; for example, 200 W at 60 m behind
                                // gives 260 W.
                                case BotType.BOT_WORKOUT:
                                    ushort userPower = (ushort)(Weight * userWpKg);
                                    if (Workout != null)
                                    {
                                        if (Workout.CurrentTarget.NoTarget)
                                        {
                                            _currentPower = userPower;
                                        } 
                                        else
                                        {
                                            _currentPower = (ushort)Workout.CurrentTarget.Power;
                                        }
                                    }
                                    else
                                    {
                                        _currentPower = userPower;
                                    }
                                    // Setting _catchingUp skips the random fluctuation below and
                                    // keeps stuck detection active for workout bots.
                                    _fluctuation = 0.0f;
                                    _catchingUp = true;
                                    if (dist > 50)
                                    {
                                        _currentPower = (ushort)(userPower * 1.3f);
                                    }
                                    else if (dist > 10)
                                    {
                                        _currentPower = (ushort)(userPower * 1.15f);
                                    }
                                    else if (dist < -10)
                                    {
                                        _currentPower = (ushort)(userPower * 0.7f);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        if (!_catchingUp)
                        {
                            // Next(0, 10) - 5 ranges from -5 to 4, giving a jitter of -5 to +4
                            // percent when the bot is not chasing.
                            _fluctuation = (random.Next(0, 10) - 5) / 100.0f;
                        }
                        // Below a quarter of full stamina, random changes to power stop.
                        if (_energy < (_maxEnergy * 0.25f))
                        {
                            _fluctuation = 0;
                        }
                        // This scaling and the stamina scaling below run only on a recalculation,
                        // so they are not applied again each frame to the held power.
                        _currentPower = (ushort)(_currentPower * (1.0f + _fluctuation));
                    }

                    // The elapsed time since the last update turns watts into joules, so energy
                    // use does not depend on frame rate.
                    long timeDelta = Timer.MillisSinceStartup() - _lastUpdateTime;

                    long energyUsed = (long)(_currentPower * (timeDelta / 1000.0f));
                    _energy -= energyUsed;
                    if (_energy < 0)
                    {
                        _energy = 0;
                    }
                    
                    if(_bursting)
                    {
                        // A burst drains its pool by the full power, not only the part above FTP.
                        // For example, 375 W empties 15000 J in about 40 seconds, and the burst
                        // then stays unavailable until the pool refills.
                        _burstEnergy -= energyUsed;
                        if (_burstEnergy <= 0)
                        {
                            _bursting = false;
                            _burstReady = false;
                        }
                    } 
                    else if (_burstEnergy >= _maxBurstEnergy)
                    {
                        _burstReady = true;
                    }
                    else
                    {
                        // The pool refills by the margin below FTP; above FTP while not bursting,
                        // this margin is negative, so the pool drains instead.
                        long burstEnergyRegain = (long)((FTP - _currentPower) * (timeDelta / 1000.0f));
                        _burstEnergy += burstEnergyRegain;
                        if(_burstEnergy > _maxBurstEnergy)
                        {
                            _burstEnergy = _maxBurstEnergy;
                        }
                    }

                    
                    _lastUpdateTime = Timer.MillisSinceStartup();

                    // Stamina scaling uses _energy after this frame's drain. For example, a bot at
                    // 5 percent stamina that chose 300 W rides at 180 W.
                    if (powerChanged)
                    {
                        // NPC attenuation by stamina
                        if (_energy == 0) // NO STAMINA?
                        {
                            // NO STAMINA RECOVERY - 40% OF PL POWER MAX
                            _currentPower = (ushort)(_currentPower * 0.4f);
                        }
                        else if (_energy < _maxEnergy * 0.1f)
                        {
                            // CRITICAL STAMINA RECOVERY - 60% OF PL POWER MAX
                            _currentPower = (ushort)(_currentPower * 0.6f);
                        }
                        else if (_energy < _maxEnergy * 0.25f)
                        {
                            // LOW STAMINA RECOVERY - 80% OF PL POWER MAX
                            _currentPower = (ushort)(_currentPower * 0.8f);
                        }
                    }

                    ApplyPower(_currentPower, userCadence);

                    // Uses the speed ApplyPower has just set, times the time since the previous
                    // update.
                    _distanceTraveledSinceDestinationChange += _lastBotSpeed * (timeDelta/1000.0f);
                    _distance += _lastBotSpeed * (timeDelta/1000.0f);

                    // The allowance is whichever is larger: 20 percent over the leg length, or the
                    // leg plus ten seconds at the current speed. For example, a 100 m leg at 8 m/s
                    // allows 180 m.
                    float maxDistanceToDestination = Math.Max(_distanceToDestination * 1.2f, _distanceToDestination + _lastBotSpeed * 10);

                    if (_catchingUp && _distanceTraveledSinceDestinationChange > maxDistanceToDestination)
                    {
                        Log.Error(String.Format("Bot {0} is stuck, traveled {1:F1}, original distance was {2:F1} spd={3:F1}. Teleporting", Id, _distanceTraveledSinceDestinationChange, _distanceToDestination, _lastBotSpeed));
                        // Moves the bicycle to the nearest street point to the waypoint and resets
                        // the baseline and slope, so the jump in height does not distort the next
                        // slope reading.
                        _botVehicle.Position = World.GetNextPositionOnStreet(currentWaypoint);

                        _distanceTraveledSinceDestinationChange = 0;
                        _catchingUp = false;
                        _smoothedSlope = 0;
                    }

                    DrawBotName(player.Position);
                }
                else
                {
                    // Remote bots do no power, energy or waypoint-advance work here. They replay
                    // the stored power, with speed taken from ConstantSpeedValue, which
                    // SetParametersFromMessage enables.
                    var currentWaypoint = _course.GetWaypointAt(courseWaypointIndex);
                    if (currentWaypoint != _lastWayPoint)
                    {
                        _distanceTraveledSinceDestinationChange = 0;
                        _distanceToDestination = World.CalculateTravelDistance(Position, currentWaypoint);

                    }
                    ApplyPower(_currentPower, _virtualTrainer.Cadence);
                    DrawBotName(player.Position);

                    _lastUpdateTime = Timer.MillisSinceStartup();
                }
            }
            
        }

        /// <summary>
        /// The same method drives both local and remote bots; ConstantSpeed chooses between the
        /// trainer's speed and the synced speed.
        /// </summary>
        protected void ApplyPower(ushort power, byte cadence)
        {
            float botSpeed = 0;
            _virtualTrainer.Power = power;
            _virtualTrainer.Cadence = cadence;
            if(ConstantSpeed)
            {
                botSpeed = ConstantSpeedValue;
            } 
            else
            {
                botSpeed = _virtualTrainer.GetSpeed();
            }

            var currentWaypoint = _course.GetWaypointAt(courseWaypointIndex);
            // The drive task is issued again only on a new waypoint or when the ped's
            // vehicle-control subtask has stopped, so a running route is not cleared every frame.
            if (currentWaypoint != _lastWayPoint || !SubTaskUtils.IsSubTaskActive(Ped, SubTaskUtils.SubTask.CTaskControlVehicle))
            {
                VehicleDrivingFlags drivingStyle = Utils.CustomDrivingStyle;
                if (_course.IsWaypointRoutedAt(courseWaypointIndex) == false)
                {
                    // Waypoints the course does not route at get the off-road driving flag, so the
                    // ped may leave the roads to reach them.
                    drivingStyle |= (VehicleDrivingFlags)(1 << 24); // GoOffRoad
                }

                bool loadingNavmesh = false;
                // Don't try to navigate if current waypoint is not reachable
                if (!Function.Call<bool>(Hash.IS_NAVMESH_LOADED_IN_AREA, _botVehicle.Position.X, _botVehicle.Position.Y, _botVehicle.Position.Z, 
                currentWaypoint.X, currentWaypoint.Y, currentWaypoint.Z))
                {
                    // Requests navmesh for the area and skips the task for up to three frames. On
                    // the fourth failed check the counter is at 3, so the task is issued anyway
                    // and the counter resets.
                    if (_navmeshFails++ < 3)
                    {
                        Function.Call<bool>(Hash.ADD_NAVMESH_REQUIRED_REGION, _botVehicle.Position.X, _botVehicle.Position.Y, World.GetDistance(_botVehicle.Position, currentWaypoint));
                        Log.Error(string.Format("Bot {0} Navmesh not loaded, loading region", _virtualTrainer.GetHashCode()));
                        loadingNavmesh = true;
                    }
                }

                if (!loadingNavmesh)
                {
                    Ped.Task.ClearAll();
                    // The ped counts the waypoint as reached within half the course's waypoint
                    // radius.
                    Ped.Task.DriveTo(_botVehicle, currentWaypoint, botSpeed, drivingStyle, _course.WaypointRadius / 2);
                    _lastWayPoint = currentWaypoint;
                    _navmeshFails = 0;
                }
            }

            // A stopped bike that should be moving gets a forward push along its heading, since
            // setting Speed alone may not start it from rest.
            if(_botVehicle.Speed == 0 && _virtualTrainer.Power != 0 && !_botVehicle.IsInAir)
            {
                _botVehicle.ForwardSpeed = botSpeed;
            }
            _botVehicle.Speed = botSpeed;
            Ped.DrivingSpeed = botSpeed;
            _lastBotSpeed = botSpeed;

            if (_botVehicle.IsInAir)
            {
                float fallSpeed = -1;
                // For the first ten airborne frames the downward force is 1; after that it grows
                // with air time. For example, 30 frames gives a force of 3.
                if (_airTime > 10)
                {
                    fallSpeed = -1 * (_airTime / 10.0f);
                }
                Function.Call(Hash.APPLY_FORCE_TO_ENTITY_CENTER_OF_MASS, _botVehicle, 1, 0.0f, 0.0f, fallSpeed, false, false, true, false);
                _airTime++;

            }
            else
            {
                _airTime = 0;
            }
        }

        /// <summary>
        /// Draws only within 20 m of the given position and when ShowName is set; the draw origin
        /// is cleared afterwards so later drawing is not offset.
        /// </summary>
        protected void DrawBotName(Vector3 position)
        {
            if (Ped.IsInRange(position, 20.0f) && ShowName)
            {
                // Adding one frame of velocity places the tag where the head will be when the
                // frame is shown, 0.5 m above it.
                var tagPos = Ped.Bones[Bone.IKHead].Position + new Vector3(0, 0, 0.5f) + Ped.Velocity / Game.FPS;
                Function.Call(Hash.SET_DRAW_ORIGIN, tagPos.X, tagPos.Y, tagPos.Z, 0);

                // Shrinks with camera distance; for example, 10 m gives a scale of 0.3 and 40 m
                // gives zero.
                _nameTag.Scale = 0.4f - GameplayCamera.Position.DistanceTo(Position) * 0.01f;
                _nameTag.Draw();

                Function.Call(Hash.CLEAR_DRAW_ORIGIN);
            }
        }

        /// <summary>
        /// Does nothing unless the model is a valid bicycle, leaving _botVehicle unset. Each model
        /// is requested with a 250 ms wait, then the script yields until it is loaded.
        /// </summary>
        private void createPedAndBicycle(Model pedModel, Model bikeModel, Vector3 position)
        {
            
            if (bikeModel.IsInCdImage && bikeModel.IsValid && bikeModel.IsBicycle)
            {
                bikeModel.Request(250);
                while (!bikeModel.IsLoaded) Script.Yield();

                _botVehicle = World.CreateVehicle(bikeModel, position);

                

                
                _botVehicle.Mods.CustomPrimaryColor = System.Drawing.Color.FromArgb(random.Next(255), random.Next(255), random.Next(255));
                _botVehicle.PlaceOnGround();

                // Local bots, and remote bots with no model given, get a random ped; a remote bot
                // with a model gets that model.
                if (IsLocal || pedModel == null)
                {
                    Ped = _botVehicle.CreateRandomPedOnSeat(VehicleSeat.Driver);
                }
                else
                {
                    pedModel.Request(250);
                    while (!pedModel.IsLoaded) Script.Yield();
                    Ped = _botVehicle.CreatePedOnSeat(VehicleSeat.Driver, pedModel);
                    pedModel.MarkAsNoLongerNeeded();
                }

                // Only local bots pick a name, matched to the ped's gender, with a last name
                // chosen by bot type.
                if (IsLocal)
                {
                    if (Ped.Gender == Gender.Female)
                    {
                        _name = BotNamesFemale[random.Next(BotNamesFemale.Length)];
                    }
                    else
                    {
                        _name = BotNamesMale[random.Next(BotNamesMale.Length)];
                    }

                    _name += " " + BotLastNames[_botType][random.Next(BotLastNames[_botType].Length)];
                }
                _blip = _botVehicle.AddBlip();
                _blip.Name = "Bot: " + Name;
                _blip.Color = BotBlipColors[_botType];
                // Invincible so collisions and falls cannot kill the ped and end the ride; the
                // ceiling caps how fast the game lets it drive.
                Ped.IsInvincible = true;
                Ped.MaxDrivingSpeed = 25.0f;
            }
        }
        public void ChangeName(string newName)
        {
            _name = newName;
            _blip.Name = "Bot: " + Name;
            // The tag is rebuilt because its text is fixed when it is created.
            _nameTag = new TextElement(Name ?? "", new PointF(0, 0), 1.0f, BotNameColors[_botType], Config.NameTagFont, Alignment.Center, false, true);
        }
        public void SetClothes(Dictionary<byte, short> clothes)
        {
            foreach(var cloth in clothes)
            {
                // Each key is a component slot and each value a drawable; the texture and palette
                // are always 0.
                Function.Call(Hash.SET_PED_COMPONENT_VARIATION, Ped.Handle, cloth.Key, cloth.Value, 0, 0);
            }
        }

        /// <summary>
        /// Zeroes the trainer's power and cadence, so Power, WattPerKg and Cadence read zero from
        /// here on.
        /// </summary>
        protected void retire()
        {
            Retired = true;

            _currentPower = 0;
            _virtualTrainer.Power = _currentPower;
            _virtualTrainer.Cadence = 0;

            Log.Error(String.Format("Bot {0} Navmesh failed to load multiple times. Retiring Bot", Id));
        }

        /// <summary>
        /// Applies a network update to a remote bot: it sets the waypoint count, stamina, power and
        /// cadence, and switches the bot to the sent speed, which the message carries scaled by
        /// ten.
        /// </summary>
        public void SetParametersFromMessage(GTBikeNetworkMessages.BotSyncMessage botm)
        {
            AbsoluteVisitedWaypointCount = botm.CourseAbsoluteCurrentWaypointIndex;

            _energy = (long)((botm.EnergyPct/100.0f) * _maxEnergy);
            _currentPower = botm.Power;
            ConstantSpeed = true;
            ConstantSpeedValue = botm.Speed / 10f;
            _virtualTrainer.Cadence = botm.Cadence;
            
            Vector3 pos = new Vector3();
            pos.X = botm.PositionX;
            pos.Y = botm.PositionY;
            // Only X and Y are synced; height comes from the local ground, looked up from above
            // the highest terrain.
            pos.Z = 1000f;
            // Only X and Y are synced; the height comes from the local ground, probed from 1000 m.
            World.GetGroundHeight(pos, out pos.Z, GetGroundHeightMode.Normal);

            // The bot's own heading is passed, so the heading tie-break in DistanceToPosition
            // judges from its direction. The result is the signed course distance from the bot to
            // the sent position.
            float dist = DistanceToPosition(pos, _botVehicle.Heading);
            // More than 15 m either way teleports the bot. Between 5 and 15 m, speed is corrected
            // by 10 percent; for example, 12 m behind turns 8.0 into 8.8.
            if (Math.Abs(dist) > 15)
            {
                _botVehicle.Position = pos;
            }
            else if (dist > 5)
            {
                ConstantSpeedValue *= 1.1f;
            }
            else if (dist < -5)
            {
                ConstantSpeedValue *= 0.9f;
            }
        }

        /// <summary>
        /// Hands a bot over to the local model; stored power, energy and waypoint count carry over
        /// as the starting point.
        /// </summary>
        public void RemoteToLocal()
        {
            ConstantSpeed = false;
            IsLocal = true;
        }

        /// <summary>
        /// Casts a ray 20 m down from the bot against the map. On a miss it returns early and
        /// leaves the trainer's previous terrain settings in place.
        /// </summary>
        protected void fetchTerrainParameters()
        {
            Vector3 pos = Position;
            Vector3 pos2 = pos;
            pos2.Z -= 20;
            float friction;
            float tyreTraction;
            RaycastResult raycastResult = World.Raycast(pos, pos2, IntersectFlags.Map, Ped);
            if (raycastResult.DidHit)
            {
                friction = Material.GetMaterialFriction(raycastResult.MaterialHash);
                tyreTraction = Material.GetMaterialTraction(raycastResult.MaterialHash);
            }
            else
            {
                return;
            }

            // Read ground height and calculate slope
            Vector3 pos3 = Position + Ped.ForwardVector * 1;
            // Ground heights 1 m and 3 m ahead give a rise over a 2 m run. For example, a 0.1 m
            // rise gives a grade of 0.05, which is halved to 0.025.
            Vector3 pos4 = Position + Ped.ForwardVector * 3;
            float groundZ;
            World.GetGroundHeight(pos3, out groundZ);
            float groundZ2;
            World.GetGroundHeight(pos4, out groundZ2);

            // Fetch slope percentage
            float slope = ((groundZ2 - groundZ) / 2.0f) * 0.5f;

            // Sanity check for when crossing on bridges, stairs, and other points that deviate abruptly
            if (Math.Abs(slope - _smoothedSlope) > 0.15f)
            {
                // A change of more than 0.15 from the smoothed slope is treated as a jump, not
                // terrain, and is ignored.
                slope = _smoothedSlope;
            }

            // A 2 percent moving average per call, so the slope follows terrain over many frames
            // and single bumps have little effect.
            _smoothedSlope = _smoothedSlope * (1.0f - 0.02f) + slope * 0.02f;
            
            // Apply slope resistance with coefficient consistent with the surface friction
            _virtualTrainer.SetTerrainResistance(_smoothedSlope * 100, friction);
            // GripFactor + TyreTraction are in the -1 to 1 range.
            _virtualTrainer.SetTransferenceCoefficient(_bicycle.GripFactor + tyreTraction);
        }

        /// <summary>
        /// Halves the wind resistance coefficient for bots; the wind speed is truncated to a signed
        /// byte.
        /// </summary>
        protected void fetchWindParameters()
        {
            DataTransceiver.Atmosphere atmosphere = DataTransceiver.AtmosphericCalculation(Position.Z);

            // Wind Cw is the windResCoeff, real wind speed changes the amount of experienced wind
            _virtualTrainer.SetWindResistance((atmosphere.windResCoeff) * 0.5f, (sbyte)atmosphere.realWindSpeed_kmh, 1.0f);
        }

        /// <summary>
        /// An empty string gives null. Otherwise each comma-separated item maps to a type: text
        /// that is not a number gives 0, and values of 5 or more give BOT_RANDOM. For example, "1,
        /// 3,x,9" gives Companion, Sprinter, Random, Random.
        /// </summary>
        public static BotType[] ParseBotConfig(string botString)
        {
            if(botString == "")
            {
                return null;
            }
            string[] splitBots = botString.Split(',');
            List<BotType> parsedConfig = new List<BotType>();
            foreach(string botNum in splitBots)
            {
                byte b;
                if (!Byte.TryParse(botNum.Trim(), out b))
                    b = 0;
                if (b < (byte)BotType.BOT_TYPE_COUNT)
                {
                    parsedConfig.Add((BotType)b);
                }
                else
                    parsedConfig.Add(BotType.BOT_RANDOM);
            }

            return parsedConfig.ToArray();
        }
        public System.Drawing.Color GetColor()
        {
            return BotNameColors[_botType];
        }
        public static System.Drawing.Color GetColorForType(BotType type)
        {
            return BotNameColors[type];
        }
        public static BlipColor GetBlipColorForType(BotType type)
        {
            return BotBlipColors[type];
        }

        /// <summary>
        /// Signed distance to the player along the course; positive means behind.
        /// </summary>
        internal override float DistanceToPlayer()
        {
            // Measures against the game's player character, using its heading for the close-range
            // tie-break.
            return DistanceToPosition(Game.Player.Character.Position, Game.Player.Character.Heading);
        }

        /// <summary>
        /// The name tag is drawn by Update(userWpKg, userCadence, player), so nothing is drawn here.
        /// </summary>
        internal override void Update(Vector3 playerPosition)
        {
        }
        
    }
}
