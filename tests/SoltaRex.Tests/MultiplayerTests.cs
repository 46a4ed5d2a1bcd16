// Tests of multiplayer: the course ranking and its gaps, the network timers that send the rider's
// figures to the relay, and the chat key.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using GTA;
using GTA.Math;
using GTBikeNetworkMessages;
using RageCoop.Client.Scripting;
using SoltaRex.Courses;
using SoltaRex.Network;
using Xunit;

namespace SoltaRex.Tests
{
    using Course = SoltaRex.Courses.Course;

    /// <summary>
    /// The tests share static state in RemotePlayers, Multiplayer and DataTransceiver. Each test
    /// undoes what it set up in a finally block, clearing the riders, deinitialising the course or
    /// disconnecting, so the next test starts from an empty ranking and a stopped transceiver.
    /// </summary>
    public class MultiplayerTests
    {
        /// <summary>
        /// A course of waypoints every 100 m north of the player, starting 150 m behind; the player has
        /// passed the first two and heads for the third, 50 m ahead.
        /// </summary>
        internal static Course CourseAroundThePlayer(ushort id)
        {
            // Waypoints are placed relative to wherever the player stands, so the gaps below
            // depend only on the offsets.
            Vector3 p = Game.Player.Character.Position;
            // point(k) lies at p.Y + 100k - 150. For k = 0 to 4 that gives -150, -50, 50, 150 and
            // 250 m, and the doubled braces print literal JSON braces.
            Func<int, string> point = k => string.Format(CultureInfo.InvariantCulture, "{{\"X\":{0},\"Y\":{1},\"Z\":{2}}}", p.X, p.Y + 100 * k - 150, p.Z);
            Course course = Course.CreateCourseFromJson($"{{\"Name\":\"Test\",\"StartPoint\":{point(0)},\"Props\":[],\"WayPointList\":[{string.Join(",", Enumerable.Range(0, 5).Select(point))}]}}", "test.json", id);
            course.InitializeCourse();
            // The two calls pass the waypoints at -150 and -50 m, so the target is the one at +50
            // m.
            course.GoNextWaypoint();
            course.GoNextWaypoint();
            return course;
        }

        /// <summary>
        /// Another client's rider as the messages make it: waypoints passed and position.
        /// </summary>
        internal static RemoteCyclist Rider(int id, Course course, int waypoints, float metresAhead)
        {
            // The rider is registered for the course first, and the sync message then sets its
            // count of waypoints passed and its offset north of the player.
            RemoteCyclist rider = RemotePlayers.UpdateRemoteBotCyclist(id, course);
            Vector3 p = Game.Player.Character.Position;
            rider.BotSync = new BotSyncMessage { CyclistId = id, CourseId = course.Id, CourseAbsoluteCurrentWaypointIndex = waypoints, PositionX = p.X, PositionY = p.Y + metresAhead };
            return rider;
        }

        [Fact]
        public void TheRiderFurthestAlongRanksFirstWithTheGapsAlongTheCourse()
        {
            Course course = CourseAroundThePlayer(41);
            try
            {
                // The riders are added out of rank order, so the expected order must come from the
                // sort and not from the order they were inserted.
                Rider(104, course, 1, -80);
                Rider(102, course, 3, 100);
                Rider(103, course, 2, 20);
                Rider(101, course, 4, 200);
                RemotePlayers.UpdateLocalCyclist(course);

                List<Network.Cyclist> ranking = RemotePlayers.GetSortedRankingCyclistList(course.Id);
                // Rider 101 has passed 4 waypoints and ranks first; 104 has passed only 1 and
                // ranks last, behind the local player.
                Assert.Equal(new[] { 101, 102, 103, Multiplayer.LocalId, 104 }, ranking.Select(c => c.Id));
                // A rider ahead reads as a negative gap, so 101 at 200 m ahead gives -200 and 104
                // at 80 m behind gives 80; rounding to 0.1 m absorbs float error.
                Assert.Equal(new[] { -200f, -100, -20, 0, 80 }, ranking.Select(c => (float)Math.Round(c.DistanceToPlayer(), 1)));
            }
            finally
            {
                RemotePlayers.Clear();
                course.Deinitialize();
            }
        }

        [Fact]
        public void OnAReversedCourseTheGapRunsAlongTheLegsInReverse()
        {
            // Waypoints north of the player with uneven legs, ridden in reverse: 50, 250, 330 and 600 m ahead.
            Vector3 p = Game.Player.Character.Position;
            Func<float, string> point = y => string.Format(CultureInfo.InvariantCulture, "{{\"X\":{0},\"Y\":{1},\"Z\":{2}}}", p.X, p.Y + y, p.Z);
            // The list is given far to near (600, 330, 250, 50), so with Reverse set it is ridden
            // from the 50 m waypoint outward.
            Course course = Course.CreateCourseFromJson($"{{\"Name\":\"Test\",\"StartPoint\":{point(0)},\"Props\":[],\"WayPointList\":[{string.Join(",", new[] { 600f, 330, 250, 50 }.Select(point))}]}}", "test.json", 44);
            course.Reverse = true;
            course.InitializeCourse();
            try
            {
                // Past the first two waypoints and 40 m on: 50 + 200 + 40 m ahead along the course.
                Assert.Equal(-290f, (float)Math.Round(Rider(105, course, 2, 290).DistanceToPlayer(), 1));
            }
            finally
            {
                RemotePlayers.Clear();
                course.Deinitialize();
            }
        }

        /// <summary>
        /// Starts the relay on a free port and returns the port.
        /// </summary>
        private static int StartRelay()
        {
            // Binding to port 0 makes the OS pick a free port, and stopping the listener releases
            // that port for the relay.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The relay's non-public static Main is invoked through reflection with the port as
            // its only argument, on a background thread that won't keep the test process alive.
            MethodInfo relay = Assembly.Load("RageCoop.Server").GetType("RageCoop.Server.Relay").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            new Thread(() => relay.Invoke(null, new object[] { new[] { port.ToString() } })) { IsBackground = true }.Start();
            // The half-second pause gives the relay time to listen before the client connects.
            Thread.Sleep(500);
            return port;
        }

        [Fact]
        public void TheTimersSendTheRidersFiguresOnceASecond()
        {
            int port = StartRelay();
            List<UserMetricsMessage> received = new List<UserMetricsMessage>();
            DataTransceiver.Start();
            Multiplayer.Configure("Tester");
            // The handler is registered before connecting so that the first metrics message can't
            // be missed.
            API.RegisterCustomEventHandler(new UserMetricsMessage().GetMessageHash(), e => received.Add(new UserMetricsMessage(e)));
            try
            {
                API.Connect("127.0.0.1:" + port);
                TestGame.RunUntil(() => Multiplayer.IsConnected && received.Count > 0, 5000, API.ProcessFrame);
                // Clearing after the first message means the count below covers only the next
                // window.
                received.Clear();

                // The condition is always false, so this runs the full 2.5 s. At one send a second
                // that gives 2 or 3 messages, depending on where the timer's phase falls.
                TestGame.RunUntil(() => false, 2500, API.ProcessFrame);
                Assert.InRange(received.Count(m => m.CyclistId == Multiplayer.LocalId), 2, 3);
            }
            finally
            {
                Multiplayer.Disconnect();
                // One more frame lets the client process the disconnect before the transceiver
                // stops.
                API.ProcessFrame();
                DataTransceiver.Stop();
            }
        }

        [Fact]
        public void TheServersStatsShowAndShownAgainFadeFromTheirLastShowing()
        {
            int port = StartRelay();
            DataTransceiver.Start();
            Multiplayer.Configure("Tester");
            try
            {
                API.Connect("127.0.0.1:" + port);
                TestGame.RunUntil(() => RemotePlayers.GetCyclist(Multiplayer.LocalId) != null, 5000, API.ProcessFrame);
                Action<int> stats = money => API.SendCustomEvent(new PlayerStatsMessage().GetMessageHash(), new PlayerStatsMessage { Id = Multiplayer.LocalId, Money = money, Rank = 1 }.ToCustomEventArgs());
                Func<string> shown = () => string.Join("\n", StandIn.LastFrame);
                stats(7);
                // The wait ends as soon as the frame draws the line text "$7".
                TestGame.RunUntil(() => shown().Contains("text \"$7\""), 2000, API.ProcessFrame);
                DateTime first = DateTime.Now;
                TestGame.RunUntil(() => false, 1000, API.ProcessFrame);

                // Shown again a second later, the stats stay for their hold of 1.5 s and a fade of
                // at least 2 s from then, beyond the first showing's fade.
                stats(8);
                // The first showing ends at 1.5 + 2 = 3.5 s. The second, sent about 1 s in, lasts
                // until at least 1 + 1.5 + 2 = 4.5 s, so at 3.8 s only $8 can explain the text.
                TestGame.RunUntil(() => DateTime.Now > first.AddSeconds(3.8), 5000, API.ProcessFrame);
                Assert.Contains("text \"$8\"", shown());
            }
            finally
            {
                Multiplayer.Disconnect();
                API.ProcessFrame();
                DataTransceiver.Stop();
            }
        }

        [Fact]
        public void OnAFirstStartTheChatKeyOpensTheChat()
        {
            // The host started as a user starts it, with a home folder that holds no settings yet.
            string home = Path.Combine(Path.GetTempPath(), "soltarex-test-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var start = new ProcessStartInfo("mono", "../stubs/ScriptHookVDotNet/bin/ScriptHookVDotNet.exe") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // HOME is changed only for the child process, so this test's own settings are left as
            // they are.
            start.EnvironmentVariables["HOME"] = home;
            try
            {
                using (Process host = Process.Start(start))
                {
                    // The control is pressed during the 5th frame's gap and reads as pressed in
                    // the next frame. Key T with no state sends both down and up, and each step
                    // gets frames to act on.
                    host.StandardInput.Write("tick 5\ncontrol MpTextChatAll\ntick 2\nkey T\ntick 2\nquit\n");
                    host.StandardInput.Close();
                    // ReadToEnd returns only when the host closes its output, and reading before
                    // WaitForExit keeps a full pipe from blocking the host.
                    Assert.Contains("[chat] open", host.StandardOutput.ReadToEnd());
                    host.WaitForExit();
                }
            }
            finally
            {
                // The recursive delete also removes any settings the host wrote during its first
                // start.
                Directory.Delete(home, true);
            }
        }
    }
}
