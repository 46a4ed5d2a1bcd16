// Tests of the bots: the local bots made from the bot definition when a course starts, and the mirror of
// another client's bot that follows its syncs.
using System.Linq;
using GTA;
using GTA.Math;
using GTBikeNetworkMessages;
using SoltaRex.Courses;
using SoltaRex.Network;
using Xunit;

namespace SoltaRex.Tests
{
    using Course = SoltaRex.Courses.Course;

    /// <summary>
    /// BotGang and RemotePlayers are static, so each test builds its own course around the player
    /// and, in finally, removes all bots, clears the remote players and deinitializes the course,
    /// even when an assertion fails.
    /// </summary>
    public class BotTests
    {
        [Fact]
        public void TheDefinitionsBotsJoinTheCourseAndRideToItsWaypoint()
        {
            Course course = MultiplayerTests.CourseAroundThePlayer(42);
            try
            {
                BotGang.CreateBots(course);
                Bot[] bots = BotGang.GetLocalBots().ToArray();

                // The default definition "1,0,0": a companion and two random entries made concrete.
                Assert.Equal(Config.BotDefinition.Split(',').Length, bots.Length);
                Assert.Equal(Bot.BotType.BOT_COMPANION, bots[0].Type);
                Assert.All(bots, b => Assert.InRange(b.Type, Bot.BotType.BOT_COMPANION, Bot.BotType.BOT_TIMETRIALER));
                Assert.All(bots, b => Assert.True(RemotePlayers.IsPlayerInCourse(b.Id, course.Id)));

                // A single update with the player's ped is enough to give every bot's ped the
                // CTaskControlVehicle subtask.
                BotGang.Update(3, 90, Game.Player.Character);
                Assert.All(bots, b => Assert.True(SubTaskUtils.IsSubTaskActive(b.Ped, SubTaskUtils.SubTask.CTaskControlVehicle)));

                BotGang.RemoveAllBots();
                Assert.Empty(BotGang.GetLocalBots());
                // RemoveAllBots both deletes each ped and removes its id from the course.
                Assert.All(bots, b => Assert.False(b.Ped.Exists() || RemotePlayers.IsPlayerInCourse(b.Id, course.Id)));
            }
            finally
            {
                BotGang.RemoveAllBots();
                RemotePlayers.Clear();
                course.Deinitialize();
            }
        }

        [Fact]
        public void AnotherClientsBotIsMirroredAtItsSyncedPositionAndSpeed()
        {
            Course course = MultiplayerTests.CourseAroundThePlayer(43);
            // The mirrored bot is tied to the current course, so it is set here and set back to
            // null in finally.
            Multiplayer.CurrentCourse = course;
            try
            {
                RemoteCyclist remote = MultiplayerTests.Rider(201, course, 2, 30);
                // A control message for rider 201's id creates a local mirror of a climber bot
                // that takes its position from that rider.
                BotGang.UpdateOrCreateRemoteBot(new BotControlMessage { Id = 201, Name = "Remote Bot", Type = (byte)Bot.BotType.BOT_CLIMBER, CourseId = course.Id }, remote);
                BotGang.Update(3, 90, Game.Player.Character);
                Vector3 synced = remote.Position;
                // Single() requires exactly one driven vehicle within 1 m of the synced position,
                // and that vehicle is the mirror.
                Vehicle mirror = World.GetNearbyVehicles(synced, 1).Single(v => v.Driver != null);

                // A sync 40 m further on at 12.3 m/s (123 tenths) moves the mirror there at that speed.
                remote.BotSync = new BotSyncMessage { CyclistId = 201, CourseId = course.Id, CourseAbsoluteCurrentWaypointIndex = 3, Speed = 123, PositionX = synced.X + 1, PositionY = synced.Y + 40 };
                BotGang.Update(3, 90, Game.Player.Character);
                // X and Y come from the sync, while Z stays at the mirror's own height. The speed
                // field is in tenths, so 123 gives 12.3.
                Assert.Equal(new Vector3(synced.X + 1, synced.Y + 40, mirror.Position.Z), mirror.Position);
                Assert.Equal(12.3f, mirror.Speed);

                // Once the cyclist is gone, RemoveLeftBots deletes its mirror vehicle.
                RemotePlayers.RemoveCyclist(201);
                BotGang.RemoveLeftBots();
                Assert.False(mirror.Exists());
            }
            finally
            {
                BotGang.RemoveAllBots();
                RemotePlayers.Clear();
                Multiplayer.CurrentCourse = null;
                course.Deinitialize();
            }
        }
    }
}
