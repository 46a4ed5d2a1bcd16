// Tests of the courses: the library from the course server (the web stand-in) merged with the cached one,
// the stats and images from each course's FIT, a course loaded with loop and reverse, the progress from
// waypoint to lap and finish, and a course chosen on the course screen and ridden by the autopilot.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GTA;
using GTA.Math;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoltaRex.Network;
using SoltaRex.Properties;
using SoltaRex.UI;
using Xunit;
using Keys = System.Windows.Forms.Keys;

namespace SoltaRex.Tests
{
    using Course = SoltaRex.Courses.Course;
    using CourseRetriever = SoltaRex.Courses.CourseRetriever;

    /// <summary>
    /// Every test copies the test courses into a fresh "remote" folder, which a local WebServices
    /// server serves, and uses an empty "local" cache folder. Dispose stops the server and deletes
    /// both folders.
    /// </summary>
    public class CourseTests : IDisposable
    {
        /// <summary>
        /// The path is relative to the working directory, so the tests expect to run one level
        /// below the repository root.
        /// </summary>
        private static readonly string DataPath = Path.Combine("..", "tests", "SoltaRex.Tests", "Data", "courses");
        private readonly string remote = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "soltarex-courses-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The trailing "/" lets the retriever and the assertions append file names directly, for
        /// example local + "2-1-map.png".
        /// </summary>
        private readonly string local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "soltarex-cache-" + Guid.NewGuid().ToString("N"))).FullName + "/";
        private readonly WebServices.Server server = new WebServices.Server();

        public CourseTests()
        {
            foreach (string file in Directory.GetFiles(DataPath))
                File.Copy(file, Path.Combine(remote, Path.GetFileName(file)));
            server.Start(remote, 0);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(remote, true);
            Directory.Delete(local, true);
        }

        private string Url => $"http://127.0.0.1:{server.Port}/";

        /// <summary>
        /// Downloads the library, then waits until every course has its stats from its FIT.
        /// </summary>
        private static CourseRetriever.CourseLibrary Download(CourseRetriever retriever)
        {
            // OnLoadLib gives the library, and each OnStatsUpdated adds to a counter. The helper
            // waits up to 10 s for the library, then up to 10 s until the count equals the number
            // of courses.
            var loaded = new TaskCompletionSource<CourseRetriever.CourseLibrary>();
            int stats = 0;
            retriever.OnLoadLib += library => loaded.TrySetResult(library);
            retriever.OnStatsUpdated += info => Interlocked.Increment(ref stats);
            retriever.DownloadCourseLib();
            Assert.True(loaded.Task.Wait(10000));
            // A null library makes the target 0, so the wait succeeds at once and the helper
            // returns null.
            Assert.True(SpinWait.SpinUntil(() => stats == (loaded.Task.Result?.CourseList.Count ?? 0), 10000));
            return loaded.Task.Result;
        }

        private static Course Load(CourseRetriever retriever, ushort id)
        {
            var loaded = new TaskCompletionSource<Course>();
            CourseRetriever.CourseLoadedEvent handler = course => loaded.TrySetResult(course);
            // The handler is removed after the load so that handlers don't pile up on a retriever
            // used for several loads.
            retriever.OnLoadCourse += handler;
            retriever.LoadCourse(id);
            Assert.True(loaded.Task.Wait(10000));
            retriever.OnLoadCourse -= handler;
            return loaded.Task.Result;
        }

        /// <summary>
        /// Rides the course as the script's tick does, reaching the next waypoint every other frame;
        /// returns the waypoints passed and the lap and finish events.
        /// </summary>
        private static List<string> Ride(Course course, int frames)
        {
            // Each frame checks completion, then either registers the current waypoint and moves
            // to the next, or jumps onto the waypoint. A waypoint that is not already at the
            // position therefore takes two frames: one to jump and one to register.
            var passed = new List<string>();
            // A looped course reports "lap N" and any other course reports "finish", both in the
            // same list as the waypoint indexes.
            course.OnCourseCompleted += (name, loop, lap, lapData) => passed.Add(loop ? $"lap {lap}" : "finish");
            course.InitializeCourse();
            Vector3 position = course.GetStartPoint();
            for (int i = 0; i < frames; i++)
            {
                course.CheckCompleted(position, 0);
                if (course.IsCloseToCurrentWaypoint(position, 0))
                {
                    passed.Add(course.CurrentWaypointIndex.ToString());
                    course.GoNextWaypoint();
                }
                else
                    position = course.GetCurrentWaypoint();
            }
            course.Deinitialize();
            return passed;
        }

        [Fact]
        public void TheLibraryIsCachedWithTheStatsAndImagesOfEachCourseFromItsFit()
        {
            var retriever = new CourseRetriever(local, Url);
            CourseRetriever.CourseLibrary library = Download(retriever);

            // The list shown starts with the NoCourse entry and is followed by the two library
            // courses.
            Assert.Equal(new[] { Utils.Format(Strings.NoCourse), "Harbour Loop", "Hill Road" }, library.toCourseList().Select(c => c.ToString()));
            CourseRetriever.CourseInfo loop = library.CourseList[0], hill = library.CourseList[1];
            // The third argument is a precision of 3 decimal places. The distance and elevation
            // values come from each course's FIT.
            Assert.Equal(0.8f, loop.Distance, 3);
            Assert.Equal(new[] { 12, 12, 32 }, new[] { loop.ElevationGain, loop.ElevationLoss, loop.MaxElevation });
            Assert.Equal(1.05f, hill.Distance, 3);
            Assert.Equal(new[] { 60, 0, 70 }, new[] { hill.ElevationGain, hill.ElevationLoss, hill.MaxElevation });

            retriever.GetCourseImages(hill, out string map, out string profile);
            // Cached files are named <id>-<version>, so course 2 at version 1 gives "2-1-map.png"
            // in the cache folder. The map is 700x900 and the profile 400x100.
            Assert.Equal(local + "2-1-map.png", map);
            using (Bitmap image = new Bitmap(map))
                Assert.Equal(new Size(700, 900), image.Size);
            using (Bitmap image = new Bitmap(profile))
                Assert.Equal(new Size(400, 100), image.Size);
            // The stats are also written back into the cached courses.json, not kept only in
            // memory.
            Assert.Equal(60, JsonConvert.DeserializeObject<CourseRetriever.CourseLibrary>(File.ReadAllText(local + "/courses.json")).CourseList[1].ElevationGain);
        }

        [Fact]
        public void TheCachedListWinsUntilTheServersIsNewerWhichDropsTheFilesOfChangedCourses()
        {
            var retriever = new CourseRetriever(local, Url);
            Download(retriever);
            // Loading course 2 caches its files. A second retriever then keeps the cached list,
            // which it reports as Local, because the server's list is no newer.
            Load(retriever, 2);
            Assert.True(Download(new CourseRetriever(local, Url)).Local);

            JObject list = JObject.Parse(File.ReadAllText(Path.Combine(remote, "courses.json")));
            // ListVersion 2.0 makes the server's list newer, and course 2 moves to version "2".
            // Course 1 keeps its 1-1 files, while all the 2-1 files, the loaded 2-1.json among
            // them, are dropped in favour of 2-2 ones.
            list["ListVersion"] = 2.0;
            list["CourseList"][1]["Version"] = "2";
            File.WriteAllText(Path.Combine(remote, "courses.json"), list.ToString());
            CourseRetriever.CourseLibrary newer = Download(new CourseRetriever(local, Url));

            Assert.False(newer.Local);
            Assert.Equal(2.0f, newer.ListVersion);
            Assert.Equal(new[] { "1-1-map.png", "1-1-prf.png", "1-1.fit", "2-2-map.png", "2-2-prf.png", "2-2.fit", "courses.json" },
                Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void WithoutTheServerTheCachedListIsUsed()
        {
            Download(new CourseRetriever(local, Url));

            // Nothing listens on port 1, so the download fails and the cached list is used. It is
            // Ready and has 3 entries, NoCourse included.
            CourseRetriever.CourseLibrary cached = Download(new CourseRetriever(local, "http://127.0.0.1:1/"));
            Assert.True(cached.Local && cached.Ready);
            Assert.Equal(3, cached.toCourseList().Count);

            // An unreadable cached list gives no library, and a later download still runs.
            File.WriteAllText(local + "courses.json", "{");
            var offline = new CourseRetriever(local, "http://127.0.0.1:1/");
            Assert.Null(Download(offline));
            Assert.Null(Download(offline));
        }

        [Fact]
        public void ACourseLoadsWithTheListsLoopAndTheChosenReverse()
        {
            var retriever = new CourseRetriever(local, Url);
            CourseRetriever.CourseInfo loop = Download(retriever).CourseList[0];

            Course hill = Load(retriever, 2);
            Assert.Equal("Hill Road", hill.Name);
            Assert.False(hill.Loop);
            // Loading a course caches its data as <id>-<version>.json.
            Assert.True(File.Exists(local + "2-1.json"));

            // Reverse on the CourseInfo affects the next load. The reversed loop gets id 0x8001,
            // which is the 0x8000 bit over id 1.
            loop.Reverse = true;
            Course reversed = Load(retriever, 1);
            Assert.True(reversed.Loop && reversed.Reverse);
            Assert.Equal(0x8001, reversed.Id);

            loop.Reverse = false;
            // LoopActive off gives a one-way course, and Reverse is off again.
            loop.LoopActive = false;
            Course once = Load(retriever, 1);
            Assert.False(once.Loop || once.Reverse);
        }

        [Fact]
        public void WaypointsLeadToLapsAtTheStartAndBackwardsToTheFinishPastTheFirst()
        {
            // The second waypoint of the loop has a range of its own and is not routed.
            JObject loop = JObject.Parse(File.ReadAllText(Path.Combine(remote, "1.json")));
            // The remote 1.json is edited before the download so that the edited values reach the
            // cache.
            loop["WayPointList"][1]["CloseByRange"] = 30;
            loop["WayPointList"][1]["Routed"] = false;
            File.WriteAllText(Path.Combine(remote, "1.json"), loop.ToString());
            var retriever = new CourseRetriever(local, Url);
            Download(retriever);

            // The forward loop gives two laps in 17 frames. Id 0x8001 rides it backwards and
            // starts a second lap at 3. The reversed hill, 0x8002, counts down 4 to 0 and
            // finishes.
            Assert.Equal(new[] { "0", "1", "2", "3", "lap 1", "0", "1", "2", "3", "lap 2" }, Ride(Load(retriever, 1), 17));
            Assert.Equal(new[] { "3", "2", "1", "0", "lap 1", "3" }, Ride(Load(retriever, 0x8001), 9));
            Assert.Equal(new[] { "4", "3", "2", "1", "0", "finish" }, Ride(Load(retriever, 0x8002), 11));
            // Each waypoint reached without a stored height got the ground's, in the cached course file,
            // and kept its range and routing.
            Assert.Contains("\"CloseByRange\"", File.ReadAllText(local + "2-1.json"));
            // The rides rewrite the cached course files, and the edited range of 30 and Routed
            // false survive that rewrite.
            JToken second = JObject.Parse(File.ReadAllText(local + "1-1.json"))["WayPointList"][1];
            Assert.Equal(30, (float)second["CloseByRange"]);
            Assert.False((bool)second["Routed"]);
        }

        /// <summary>
        /// Opens the course screen from the main menu, on the course at the given place in the list.
        /// </summary>
        private static void OpenCourseScreen(int index)
        {
            TestGame.OpenMainMenu(Strings.CourseSelectionMenuItem);
            TestGame.WaitForKeys();
            // Each PhoneRight moves one course to the right of the one the screen opens on.
            for (int i = 0; i < index; i++)
                TestGame.Press(GTA.Control.PhoneRight);
        }

        [Fact]
        public void ACourseStartedAgainStillRanksAnotherClientsRiderOnIt()
        {
            // Course 1's data is placed in the user's Courses folder and deleted in finally.
            string cached = Config.UserSettingsPath + "Courses/1-1.json";
            try
            {
                Assert.NotNull(TestGame.Script);
                File.Copy(Path.Combine(DataPath, "1.json"), cached, true);
                Menus.SetCourseList(Download(new CourseRetriever(local, Url)));
                // Index 1 is Harbour Loop, just after the NoCourse entry. Accept starts it, and
                // rider 301 then joins it.
                OpenCourseScreen(1);
                TestGame.Press(GTA.Control.FrontendAccept);
                MultiplayerTests.Rider(301, Multiplayer.CurrentCourse, 1, 20);

                // The screen opens on the course just ridden, which starts again.
                OpenCourseScreen(0);
                TestGame.Press(GTA.Control.FrontendAccept);
                Assert.Contains(301, RemotePlayers.GetSortedRankingCyclistList(Multiplayer.CurrentCourse.Id).Select(c => c.Id));

                // The leaderboard's energy gauges hold their lit stripes within their 15 rows.
                string[] frame = StandIn.LastFrame.ToArray();
                // Takes the second comma-separated value of the third space-separated field of a
                // drawn line as its top. Every 3x1 stripe that follows a 3x15 gauge must have its
                // top within the 15 rows from the gauge's top to that top plus 14.
                Func<string, float> top = line => float.Parse(line.Split(' ')[2].Split(',')[1], CultureInfo.InvariantCulture);
                Assert.Contains(frame, line => line.Contains(" size 3x1 "));
                for (int gauge = 0; gauge < frame.Length; gauge++)
                    if (frame[gauge].Contains(" size 3x15 "))
                        Assert.All(frame.Skip(gauge + 1).TakeWhile(line => line.Contains(" size 3x1 ")), line => Assert.InRange(top(line), top(frame[gauge]), top(frame[gauge]) + 14));
            }
            finally
            {
                // The cleanup goes from the current course one step left to "No course" and
                // accepts, so the course is cleared for later tests.
                OpenCourseScreen(0);
                TestGame.Press(GTA.Control.PhoneLeft);
                TestGame.Press(GTA.Control.FrontendAccept);
                RemotePlayers.Clear();
                File.Delete(cached);
            }
        }

        [Fact]
        public void ACourseChosenOnTheScreenTakesTheRiderToItsStartAndTheAutopilotRidesItsWaypoints()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            string cached = Config.UserSettingsPath + "Courses/1-1.json";
            try
            {
                Assert.NotNull(TestGame.Script);
                Console.SetOut(output);
                // 250 W of sensor input keeps the rider moving while the autopilot steers.
                TestGame.Sensors("K1, kickr, power=250, cadence=90, speed=9\n", 1);
                File.Copy(Path.Combine(DataPath, "1.json"), cached, true);
                Menus.SetCourseList(Download(new CourseRetriever(local, Url)));

                // Index 2 is Hill Road, whose elevation gain of 60 is shown. PhoneLeft then shows
                // Harbour Loop with a distance of 0.8.
                OpenCourseScreen(2);
                Assert.Contains("text \"Hill Road\"", string.Join("\n", StandIn.LastFrame));
                Assert.Contains("text \"60\"", string.Join("\n", StandIn.LastFrame));
                TestGame.Press(GTA.Control.PhoneLeft);
                Assert.Contains("text \"Harbour Loop\"", string.Join("\n", StandIn.LastFrame));
                Assert.Contains("text \"0.8\"", string.Join("\n", StandIn.LastFrame));
                TestGame.Press(GTA.Control.FrontendAccept);
                Course course = Multiplayer.CurrentCourse;
                Assert.Equal("Harbour Loop", course.Name);
                Assert.False(course.Reverse);
                // Starting the course puts the player, in a vehicle, at (50, 50, 0) with heading
                // 0.
                Assert.Equal(new Vector3(50, 50, 0), Game.Player.Character.Position);
                Assert.Equal(0, Game.Player.Character.Heading, 1);
                Assert.True(Game.Player.Character.IsInVehicle());

                // NumPad1 turns on the autopilot, and the finally block turns it off again through
                // Menus.AutoPilot.
                TestGame.Key(Keys.NumPad1);
                var passed = new List<int> { course.CurrentWaypointIndex };
                // Runs up to 6000 frames, until the console shows that lap 1 is complete, and
                // records each change of waypoint index. One lap gives 0, 1, 2, 3 and then 0
                // again.
                for (int i = 0; i < 6000 && !output.ToString().Contains(Utils.Format(Strings.LapCompleted, 1)); i++)
                {
                    TestGame.Frames(1);
                    if (passed.Last() != course.CurrentWaypointIndex)
                        passed.Add(course.CurrentWaypointIndex);
                }
                Assert.Equal(new[] { 0, 1, 2, 3, 0 }, passed);
                Assert.Contains(Utils.Format(Strings.LapCompleted, 1), output.ToString());

                // The same course backwards: the Reverse box is clicked with the mouse.
                OpenCourseScreen(0);
                // The cursor is in screen fractions: pixel (590, 540) on a 1280x720 screen gives
                // about (0.461, 0.75), over the Reverse box, which Attack then clicks.
                StandIn.Cursor = new PointF(590 / 1280f, 540 / 720f);
                TestGame.Press(GTA.Control.Attack);
                TestGame.Press(GTA.Control.FrontendAccept);
                Assert.NotSame(course, Multiplayer.CurrentCourse);
                Assert.True(Multiplayer.CurrentCourse.Reverse);

                // "No course" clears it.
                OpenCourseScreen(0);
                TestGame.Press(GTA.Control.PhoneLeft);
                TestGame.Press(GTA.Control.FrontendAccept);
                // Two frames let the cleared course take effect and its map waypoint disappear.
                TestGame.Frames(2);
                Assert.Null(Multiplayer.CurrentCourse);
                Assert.False(Game.IsWaypointActive);
            }
            finally
            {
                // Restores the autopilot, a centred cursor, closed menus, no sensors and the
                // console, whether or not the test failed.
                Menus.AutoPilot = false;
                StandIn.Cursor = new PointF(0.5f, 0.5f);
                Menus.CloseMenus();
                TestGame.Sensors("", 0);
                File.Delete(cached);
                Console.SetOut(console);
            }
        }
    }
}
