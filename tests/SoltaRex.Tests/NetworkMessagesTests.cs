// Tests of the multiplayer messages: each comes back from its custom event as it was sent.
using System;
using System.Linq;
using GTBikeNetworkMessages;
using RageCoop.Core.Scripting;
using Xunit;

namespace SoltaRex.Tests
{
    /// <summary>
    /// The test sends every message type once, reads it back and compares it.
    /// </summary>
    public class NetworkMessagesTests
    {
        /// <summary>
        /// The values are non-default and include 65537, which needs more than 16 bits, the
        /// negatives -1 and -2.25f, and an array. A field lost or narrowed on the way therefore
        /// shows up as a mismatch.
        /// </summary>
        private static readonly NetworkMessage[] messages =
        {
            new UserMetricsMessage { CyclistId = 7, Power = 250, FTP = 280, Cadence = 90, Speed = 123, Weight = 855, Distance = 42, CourseId = 0x8003, CourseAbsoluteCurrentWaypointIndex = -1, ConfigFlags = 5 },
            new BotSyncMessage { CyclistId = 65537, Power = 310, FTP = 300, Cadence = 85, Speed = 140, Weight = 700, Distance = 9, CourseId = 3, CourseAbsoluteCurrentWaypointIndex = 12, ConfigFlags = 1, EnergyPct = 80, PositionX = 1.5f, PositionY = -2.25f },
            new BotControlMessage { Id = 65537, Name = "Bot", Type = 2, CourseId = 3, Retire = true },
            new CourseRankingMessage { CourseId = 3, Ranking = new[] { 2, 65537, 7 }, PlayerCount = 3 },
            new PlayerStatsMessage { Id = 7, Money = 1500, Rank = 4 },
            new ClientFeaturesMessage { SoltaRexVersionMajor = 1, SoltaRexVersionMinor = 17, MessagesVersionMajor = 2, MessagesVersionMinor = 3, RockstarId = "d41d8cd9", RockstarName = "Player" },
        };

        [Fact]
        public void EachMessageIsReadBackFromItsCustomEventArgs()
        {
            foreach (NetworkMessage sent in messages)
            {
                // The hash and arguments are built as a received custom event would carry them.
                CustomEventReceivedArgs args = new CustomEventReceivedArgs { Hash = sent.GetMessageHash(), Args = sent.ToCustomEventArgs() };
                // Every message type must have a constructor that takes CustomEventReceivedArgs.
                // CreateInstance finds it from this argument.
                NetworkMessage received = (NetworkMessage)Activator.CreateInstance(sent.GetType(), args);
                Assert.Equal(Fields(sent), Fields(received));
            }
        }

        /// <summary>
        /// Only public fields are compared, in the order GetFields gives them. xUnit compares
        /// arrays such as Ranking element by element.
        /// </summary>
        private static object[] Fields(NetworkMessage m) => m.GetType().GetFields().Select(f => f.GetValue(m)).ToArray();
    }
}
