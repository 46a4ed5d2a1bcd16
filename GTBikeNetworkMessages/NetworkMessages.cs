// The mod's multiplayer messages. Each is sent as a RageCoop custom event: the hash names the message type and the
// arguments are its fields in a fixed order, which the constructor from CustomEventReceivedArgs reads back.
using System.Linq;
using RageCoop.Core.Scripting;

namespace GTBikeNetworkMessages
{
    /// <summary>
    /// A message sent as a custom event.
    /// </summary>
    public abstract class NetworkMessage
    {
        /// <summary>
        /// The custom event hash: FNV-1a of the type name, the same in every client.
        /// </summary>
        public int GetMessageHash()
        {
            uint hash = 2166136261;
            foreach (char c in GetType().Name)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }

        /// <summary>
        /// The fields, in the order the constructor from CustomEventReceivedArgs reads them.
        /// </summary>
        public abstract object[] ToCustomEventArgs();
    }

    /// <summary>
    /// A rider's figures, sent every second.
    /// </summary>
    public class UserMetricsMessage : NetworkMessage
    {
        /// <summary>Player id, or bot id in a BotSyncMessage.</summary>
        public int CyclistId;
        /// <summary>Watts.</summary>
        public ushort Power;
        /// <summary>Watts.</summary>
        public ushort FTP;
        /// <summary>Revolutions per minute.</summary>
        public byte Cadence;
        /// <summary>Tenths of m/s.</summary>
        public byte Speed;
        /// <summary>Tenths of kg.</summary>
        public ushort Weight;
        /// <summary>Hundreds of metres.</summary>
        public ushort Distance;
        /// <summary>The course's network id; 0 for none.</summary>
        public ushort CourseId;
        /// <summary>Waypoints visited on the course; -1 for none.</summary>
        public int CourseAbsoluteCurrentWaypointIndex;
        /// <summary>BotDifficultyModifiers bits.</summary>
        public byte ConfigFlags;

        public UserMetricsMessage()
        {
        }

        public UserMetricsMessage(CustomEventReceivedArgs args)
        {
            object[] a = args.Args;
            CyclistId = (int)a[0];
            Power = (ushort)a[1];
            FTP = (ushort)a[2];
            Cadence = (byte)a[3];
            Speed = (byte)a[4];
            Weight = (ushort)a[5];
            Distance = (ushort)a[6];
            CourseId = (ushort)a[7];
            CourseAbsoluteCurrentWaypointIndex = (int)a[8];
            ConfigFlags = (byte)a[9];
        }

        public override object[] ToCustomEventArgs()
        {
            return new object[] { CyclistId, Power, FTP, Cadence, Speed, Weight, Distance, CourseId, CourseAbsoluteCurrentWaypointIndex, ConfigFlags };
        }
    }

    /// <summary>
    /// A local bot's figures and position, for the clients that mirror it.
    /// </summary>
    public class BotSyncMessage : UserMetricsMessage
    {
        /// <summary>Energy left, 0..100.</summary>
        public byte EnergyPct;
        public float PositionX;
        public float PositionY;

        public BotSyncMessage()
        {
        }

        public BotSyncMessage(CustomEventReceivedArgs args) : base(args)
        {
            EnergyPct = (byte)args.Args[10];
            PositionX = (float)args.Args[11];
            PositionY = (float)args.Args[12];
        }

        public override object[] ToCustomEventArgs()
        {
            return base.ToCustomEventArgs().Concat(new object[] { EnergyPct, PositionX, PositionY }).ToArray();
        }
    }

    /// <summary>
    /// A bot joining or retiring from a course.
    /// </summary>
    public class BotControlMessage : NetworkMessage
    {
        /// <summary>The bot's id.</summary>
        public int Id;
        public string Name;
        /// <summary>Bot.BotType.</summary>
        public byte Type;
        public ushort CourseId;
        /// <summary>True when the bot leaves the course.</summary>
        public bool Retire;

        public BotControlMessage()
        {
        }

        public BotControlMessage(CustomEventReceivedArgs args)
        {
            object[] a = args.Args;
            Id = (int)a[0];
            Name = (string)a[1];
            Type = (byte)a[2];
            CourseId = (ushort)a[3];
            Retire = (bool)a[4];
        }

        public override object[] ToCustomEventArgs()
        {
            return new object[] { Id, Name, Type, CourseId, Retire };
        }
    }

    /// <summary>
    /// A course's riders in ranking order; a PlayerCount of 0 means the course is empty.
    /// </summary>
    public class CourseRankingMessage : NetworkMessage
    {
        public ushort CourseId;
        /// <summary>Cyclist ids, first first.</summary>
        public int[] Ranking;
        public ushort PlayerCount;

        public CourseRankingMessage()
        {
        }

        public CourseRankingMessage(CustomEventReceivedArgs args)
        {
            object[] a = args.Args;
            CourseId = (ushort)a[0];
            Ranking = (int[])a[1];
            PlayerCount = (ushort)a[2];
        }

        public override object[] ToCustomEventArgs()
        {
            return new object[] { CourseId, Ranking, PlayerCount };
        }
    }

    /// <summary>
    /// A player's money and rank.
    /// </summary>
    public class PlayerStatsMessage : NetworkMessage
    {
        /// <summary>The player's id.</summary>
        public int Id;
        public int Money;
        public ushort Rank;

        public PlayerStatsMessage()
        {
        }

        public PlayerStatsMessage(CustomEventReceivedArgs args)
        {
            object[] a = args.Args;
            Id = (int)a[0];
            Money = (int)a[1];
            Rank = (ushort)a[2];
        }

        public override object[] ToCustomEventArgs()
        {
            return new object[] { Id, Money, Rank };
        }
    }

    /// <summary>
    /// The versions and the player a client announces when it connects.
    /// </summary>
    public class ClientFeaturesMessage : NetworkMessage
    {
        public int SoltaRexVersionMajor;
        public int SoltaRexVersionMinor;
        /// <summary>Version of this library.</summary>
        public int MessagesVersionMajor;
        public int MessagesVersionMinor;
        /// <summary>MD5 hash of the player's id.</summary>
        public string RockstarId;
        public string RockstarName;

        public ClientFeaturesMessage()
        {
        }

        public ClientFeaturesMessage(CustomEventReceivedArgs args)
        {
            object[] a = args.Args;
            SoltaRexVersionMajor = (int)a[0];
            SoltaRexVersionMinor = (int)a[1];
            MessagesVersionMajor = (int)a[2];
            MessagesVersionMinor = (int)a[3];
            RockstarId = (string)a[4];
            RockstarName = (string)a[5];
        }

        public override object[] ToCustomEventArgs()
        {
            return new object[] { SoltaRexVersionMajor, SoltaRexVersionMinor, MessagesVersionMajor, MessagesVersionMinor, RockstarId, RockstarName };
        }
    }
}
