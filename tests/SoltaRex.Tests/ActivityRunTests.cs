// Tests of the activities: a ride saved from the menu is written and summarised,
// accepted to the Strava account linked through the web stand-in, or discarded after confirmation; the
// telemetry is sent per ride unless opted out, and a running workout is confirmed before the save.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GTA;
using LemonUI.Menus;
using SoltaRex.Network;
using SoltaRex.Properties;
using SoltaRex.UI;
using SoltaRex.Workouts;
using Xunit;

namespace SoltaRex.Tests
{
    /// <summary>
    /// Each test runs on a fresh instance, so the constructor and Dispose wrap every test. Around
    /// each test are a local WebServices server in its own temporary folder, Strava and telemetry
    /// URLs that point at that server, and one sensor that feeds steady readings, so a ride is
    /// being recorded when the test starts.
    /// </summary>
    public class ActivityRunTests : IDisposable
    {
        /// <summary>
        /// The GUID makes the folder unique to each instance, so files received in one test are
        /// never counted in another; Dispose deletes the folder recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "soltarex-web-" + Guid.NewGuid().ToString("N"));
        private readonly WebServices.Server server = new WebServices.Server();
        /// <summary>
        /// Reflection reads Config's private static _settings field, so the tests change the
        /// network settings in memory; if the field is renamed, GetField returns null and the
        /// instance fails to construct.
        /// </summary>
        private readonly ScriptSettings settings = (ScriptSettings)typeof(Config).GetField("_settings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public ActivityRunTests()
        {
            // Port 0 lets the server take any free port. server.Port is read only after Start, so
            // Start has to run before the two URL settings below.
            server.Start(root, 0);
            settings.SetValue("network", "StravaURL", $"http://127.0.0.1:{server.Port}");
            settings.SetValue("network", "TelemetryURL", $"http://127.0.0.1:{server.Port}/api/LogTelemetryData");
            settings.SetValue("network", "TelemetryReporting", true);
            Assert.NotNull(TestGame.Script);
            // Feeds one sensor line with power 200, cadence 90 and speed 8, so the current
            // activity has data to save.
            TestGame.Sensors("K1, kickr, power=200, cadence=90, speed=8\n", 1);
            // The main menu is opened only while DataTransceiver.IsDTOK is false, and the ten
            // frames then let the script process the sensor input.
            if (!DataTransceiver.IsDTOK)
                TestGame.OpenMainMenu();
            TestGame.Frames(10);
        }

        public void Dispose()
        {
            // Dispose resets the static state that later tests share: menus closed, no sensors,
            // Strava tokens cleared and telemetry reporting back on. Only then are the server
            // stopped and its folder deleted.
            Menus.CloseMenus();
            TestGame.Sensors("", 0);
            Config.SetStravaTokens("", "", 0);
            settings.SetValue("network", "TelemetryReporting", true);
            server.Stop();
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Lists the files the server stored under root/received/&lt;folder&gt;. tokens.txt is
        /// skipped so that token exchanges don't count as uploads, and a missing folder gives an
        /// empty array.
        /// </summary>
        private string[] Received(string folder) => Directory.Exists(Path.Combine(root, "received", folder)) ? Directory.GetFiles(Path.Combine(root, "received", folder), "*.*").Where(f => !f.EndsWith("tokens.txt")).ToArray() : new string[0];

        private static void WaitFor(Func<bool> condition)
        {
            // Polls at most 100 times, 100 ms apart, so about 10 s. A timeout returns silently and
            // leaves the assertions that follow to report the failure.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public async Task AnAcceptedRideIsUploadedToTheLinkedStravaAccount()
        {
            // The mod logs the authorization page; the user opens it and the stand-in redirects to the mod.
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Log output goes to the console only while Log.ConsoleOutput is on, so it is switched
            // on just around Authenticate and then both are restored, to keep later tests from
            // writing into this StringWriter.
            Console.SetOut(output);
            Log.ConsoleOutput = true;
            StravaAPI.Authenticate();
            Log.ConsoleOutput = false;
            Console.SetOut(console);
            // Takes the URL from the logged "Open <url> to link Strava" line. Fetching it with
            // WebClient takes the place of the user opening the page, and the redirect lands back
            // in the mod.
            string url = Regex.Match(output.ToString(), @"Open (\S+) to link Strava").Groups[1].Value;
            using (WebClient browser = new WebClient())
                Assert.Contains("Strava linked", browser.DownloadString(url));
            // The refresh token is stored after the redirect is handled, so the test waits for it
            // before CheckConnection runs.
            WaitFor(() => Config.StravaRefreshToken != "");
            await StravaAPI.CheckConnection();
            Assert.Contains(Menus.menuPool.OfType<NativeMenu>().SelectMany(m => m.Items), i => i.Title == Utils.Format(Strings.StravaLinked));

            // A summary without an activity posts nothing.
            Menus.SetCurrentActivityAndOpenSummary(null);
            TestGame.WaitForKeys();
            TestGame.Press(Control.FrontendAccept);

            // Captured before saving because a save replaces Multiplayer.CurrentActivity with a
            // new activity.
            Activity activity = Multiplayer.CurrentActivity;
            Assert.NotNull(activity);
            // The path without its extension, for example ".../ride.fit" becomes ".../ride". It
            // locates the map image and, in the finally block, every file the save wrote into the
            // real user activities folder.
            string baseName = Path.ChangeExtension(activity.ActivityFilePath, null);
            try
            {
                TestGame.OpenMainMenu(Strings.SaveActivityMenuItem);
                Assert.NotSame(activity, Multiplayer.CurrentActivity);
                Assert.True(File.Exists(activity.ActivityFilePath));
                Assert.True(File.Exists(baseName + "_ride_map.png"));
                Assert.True(Menus.AnyPopUpVisible);

                TestGame.WaitForKeys();
                // Accepting the pop-up starts both uploads in the background. The Strava upload
                // must be byte-for-byte the saved file, and exactly one telemetry report must
                // arrive for the ride.
                TestGame.Press(Control.FrontendAccept);
                WaitFor(() => Received("strava").Length > 0 && Received("telemetry").Length > 0);
                Assert.Equal(File.ReadAllBytes(activity.ActivityFilePath), File.ReadAllBytes(Received("strava").Single()));
                Assert.Single(Received("telemetry"));
            }
            finally
            {
                foreach (string file in Directory.GetFiles(Config.UserActivitiesPath, Path.GetFileName(baseName) + "*"))
                    File.Delete(file);
            }
        }

        [Fact]
        public void ADiscardedRideIsDeletedAfterConfirmationWithoutTelemetryWhenOptedOut()
        {
            // Telemetry is opted out for this test only; Dispose turns it back on.
            settings.SetValue("network", "TelemetryReporting", false);
            Activity activity = Multiplayer.CurrentActivity;
            TestGame.OpenMainMenu(Strings.SaveActivityMenuItem);
            Assert.True(File.Exists(activity.ActivityFilePath));

            // A copy whose name begins with the activity's is another file, and stays.
            string copy = Path.ChangeExtension(activity.ActivityFilePath, null) + " - Copy.fit";
            // The copy's name starts with the activity's name, so the discard must delete exact
            // file names, not every match of the prefix.
            File.Copy(activity.ActivityFilePath, copy);

            TestGame.WaitForKeys();
            // Cancel on the save pop-up asks for confirmation and does not delete at once, so the
            // file must still exist afterwards.
            TestGame.Press(Control.PhoneCancel);
            Assert.True(File.Exists(activity.ActivityFilePath));
            TestGame.WaitForKeys();
            // Confirming deletes the activity's files. Among the names that begin with the
            // activity's name, only the copy remains.
            TestGame.Press(Control.FrontendAccept);
            Assert.Equal(new[] { copy }, Directory.GetFiles(Config.UserActivitiesPath, Path.GetFileNameWithoutExtension(activity.ActivityFilePath) + "*"));
            File.Delete(copy);
            // Telemetry is sent in the background, so a fixed one-second wait gives any report
            // time to arrive before the test asserts that none did.
            Thread.Sleep(1000);
            Assert.Empty(Received("telemetry"));
        }

        [Fact]
        public void SavingDuringAWorkoutAsksToEndItFirst()
        {
            // A single steady segment of 600 at 200 W target, updated once so that the workout is
            // running.
            Workout workout = new Workout { Name = "Test" };
            workout.AddSegment(new WorkoutSegment { EndDurationValue = 600, DurationValue = 600, StartTargetPower = 200, EndTargetPower = 200, Type = WorkoutSegmentType.Steady });
            workout.Update(0, 0, 200, 90, 255);
            // The workout is put into the script's private instance field "workout" by reflection.
            // The finally block sets it back to null so that later tests run without it.
            FieldInfo selected = typeof(SoltaRexScript).GetField("workout", BindingFlags.NonPublic | BindingFlags.Instance);
            selected.SetValue(TestGame.Script, workout);
            Activity activity = Multiplayer.CurrentActivity;
            try
            {
                // While the workout is running, the save item saves nothing: the current activity
                // stays, it carries the workout, and accepting the prompt finishes the workout.
                TestGame.OpenMainMenu(Strings.SaveActivityMenuItem);
                Assert.Same(activity, Multiplayer.CurrentActivity);
                Assert.Same(workout, activity.Workout);
                TestGame.WaitForKeys();
                TestGame.Press(Control.FrontendAccept);
                Assert.True(workout.Finished);

                // With the workout finished, the same menu item now writes the activity file.
                TestGame.OpenMainMenu(Strings.SaveActivityMenuItem);
                Assert.True(File.Exists(activity.ActivityFilePath));
                TestGame.WaitForKeys();
                TestGame.Press(Control.FrontendAccept);
            }
            finally
            {
                selected.SetValue(TestGame.Script, null);
                // The save wrote into the real user activities folder, so every file with the
                // activity's name prefix is removed.
                foreach (string file in Directory.GetFiles(Config.UserActivitiesPath, Path.GetFileNameWithoutExtension(activity.ActivityFilePath) + "*"))
                    File.Delete(file);
            }
        }
    }
}
