/*
 * Represents one remote rider, either a RageCoop player or a bot, as a Cyclist. Its data arrives
 * through setters: Metrics for a player's messages, BotSync for a bot's metrics and position, and
 * BotControl for a bot's name and type. Whether the rider is a player depends on whether
 * Multiplayer.GetPlayer finds a player for Id. Name, Position and Color read from RageCoop for a
 * player and from the stored bot data otherwise. The stored metrics are scaled into the units the
 * base class expects.
 */
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.UI;
using GTBikeNetworkMessages;
using SoltaRex;
using RageCoop.Client;
using static SoltaRex.Network.Bot;
using SoltaRex.Network.Types;

namespace SoltaRex.Network
{
    internal class RemoteCyclist : Cyclist
    {
        private string _name;
        private byte _energyPct;
        private BotType _botType;
        /// <summary>
        /// Starting with an empty message lets the metric getters read values before the first
        /// message has arrived.
        /// </summary>
        private UserMetricsMessage _metrics = new UserMetricsMessage();

        private Sprite workoutSprite = new Sprite(
            "mpmissmarkers128",
            "arm_wrestling_icon",
            new SizeF(32, 32),      // Icon size
            new PointF(-16, -32));  // Offset that will place it on top of a player's head

        internal RemoteCyclist(int id)
        {
            Id = id;
        }

        internal UserMetricsMessage Metrics { 
            get {
                return _metrics;
            } 
            // Copying the waypoint index here keeps the ranking's first sort key in step with
            // every received message.
            set { 
                _metrics = value;
                AbsoluteVisitedWaypointCount = _metrics.CourseAbsoluteCurrentWaypointIndex;
            }
        }

        internal BotSyncMessage BotSync { 
            set
            {
                BotSyncMessage botSync = value;
                if (botSync == null)
                {
                    return;
                }
                // The bot message is stored as the rider's metrics, so the scaling in the getters
                // applies to bots as well.
                Metrics = botSync;
                _energyPct = botSync.EnergyPct;
                // The stored X/Y position, with Z set to 0, is only used while no ped exists,
                // because base.Position prefers a ped that is not at the origin.
                if (Ped == null)
                {
                    Position = new Vector3(botSync.PositionX, botSync.PositionY, 0);
                }
            }
        }

        internal BotControlMessage BotControl
        {
            set
            {
                BotControlMessage botSetup = value;
                if (botSetup == null)
                {
                    return;
                }
                _name = botSetup.Name;
                _botType = (BotType)botSetup.Type;
            }
        }

        internal override Vector3 Position
        {
            get
            {
                if (IsPlayer)
                {
                    // A player's ped is looked up again on every read. A bot's ped is looked up
                    // only until one is found.
                    Ped = RemoteCOOPPlayer.Character?.MainPed;
                    if (Ped == null)
                    {
                        // RageCoop doesn't know where the player is before entering the vehicle
                        return RemoteCOOPPlayer.Position;
                    }
                }
                else if (Ped == null)
                {
                    Ped = Multiplayer.GetPedById(Id);
                }
                return base.Position;
            }
        }

        internal override string Name
        {
            get
            {
                if (IsPlayer)
                {
                    return RemoteCOOPPlayer.Username;
                }
                else
                {
                    return _name;
                }
            }
        }

        internal override byte EnergyPct => _energyPct;
        private bool IsPlayer => RemoteCOOPPlayer != null;
        private RageCoop.Client.Player RemoteCOOPPlayer => Multiplayer.GetPlayer(Id);
        internal override float WattPerKg
        {
            get
            {
                // Power is a ushort, so the cast turns 65535 back into -1. A weight of 0 also
                // returns 0, so no division happens. Example: Power 250 and Metrics.Weight 700
                // give 250 / 70.0 ≈ 3.57.
                if ((short)Power == -1 || Weight == 0)
                {
                    return 0;
                }
                return Power / Weight;
            }
        }
        /// <summary>
        /// Metrics carry scaled integers. A Speed of 85 becomes 8.5 m/s, and a Distance of 12
        /// becomes 1200 m.
        /// </summary>
        internal override float Speed => Metrics.Speed / 10f;
        internal override byte Cadence => Metrics.Cadence;
        internal override float Distance => Metrics.Distance * 100;
        internal override ushort Power => Metrics.Power;
        internal override float Weight => Metrics.Weight / 10f;
        internal override ushort FTP => Metrics.FTP;
        /// <summary>
        /// True only when the Workout bit is set in ConfigFlags.
        /// </summary>
        internal bool IsWorkingOut => (Metrics.ConfigFlags & (byte)BotDifficultyModifiers.Workout) == (byte)BotDifficultyModifiers.Workout;
        internal override Color Color
        {
            get
            {
                if (IsPlayer)
                {
                    return Color.White;
                }
                return GetColorForType(_botType);
            }
        }

        internal override float DistanceToPlayer()
        {
            // Uses the local character's position and heading, so the base class can resolve
            // near-ties by direction.
            return DistanceToPosition(Game.Player.Character.Position, Game.Player.Character.Heading);
        }

        internal override void Update(Vector3 playerPosition)
        {
            // GFX indicator if a cyclist is working out
            if (Ped != null && IsWorkingOut && Ped.IsInRange(playerPosition, 20))
            {
                // Adding one frame of velocity keeps the icon above the head of a moving rider.
                Vector3 spritePos = Ped.Bones[Bone.IKHead].Position + new Vector3(0, 0, 0.5f) + Ped.Velocity / Game.FPS; // Offset from a player's head
                workoutSprite.WorldScaledDraw(spritePos);
            }
        }
    }
}
