// Tests of logs and versions: the pending logs a start lists and prunes, the About screen's send that
// empties them into the log server stand-in, a crash that sends its extract on its own, and the
// outdated-version ticker from the versions file. The servers' URLs, read from the ini at start, are
// pointed at the stand-in, and a start's log check is run again, as a new session would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using GTA;
using SoltaRex.Network;
using SoltaRex.Properties;
using Xunit;

namespace SoltaRex.Tests
{
    public class LogTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps the roots of different tests apart, and its "N" format puts no hyphens in
        /// the folder name.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "soltarex-web-" + Guid.NewGuid().ToString("N"));
        private readonly WebServices.Server server = new WebServices.Server();
        /// <summary>
        /// These are all the paths written by Logs. Dispose deletes them whether or not the code
        /// under test already removed them, and File.Delete does not throw for a file that is gone.
        /// </summary>
        private readonly List<string> files = new List<string>();

        public LogTests()
        {
            Assert.NotNull(TestGame.Script);
            // The server is started on port 0, so the URLs below read the port back from
            // server.Port instead of naming one.
            server.Start(root, 0);
            // Both URLs are private statics and can only be set by reflection. Because they are
            // static, each test's constructor points them at that test's own server.
            Static(typeof(LogReport), "LOGREPORT_URL").SetValue(null, $"http://127.0.0.1:{server.Port}/wp-json/cyclelogs/v1/receive_logs");
            Static(typeof(LatestVersions), "LatestVersionURI").SetValue(null, $"http://127.0.0.1:{server.Port}/LastSoftwareVersions.txt");
        }

        public void Dispose()
        {
            // The server is stopped before root is deleted, so no upload can arrive while the
            // folder is being removed.
            server.Stop();
            files.ForEach(File.Delete);
            Directory.Delete(root, true);
        }

        [Fact]
        public void BeyondFiftyLogsTheFilesOfTheOldestMinuteArePruned()
        {
            // Logs are ordered by the timestamps in their names. Both "oldest" names fall in
            // minute 20000101-0000, and the fifty others fall in minute 0001 with seconds 00 to
            // 49. With 52 logs in all, the whole oldest minute goes and exactly fifty stay.
            string[] oldest = Logs(DateTime.Now.AddHours(-1), "20000101-000000_A.log", "20000101-000059_B.log");
            string[] kept = Logs(DateTime.Now.AddHours(-1), Enumerable.Range(0, 50).Select(i => $"20000101-0001{i:D2}_C.log").ToArray());
            CheckReport();
            Assert.DoesNotContain(oldest, File.Exists);
            Assert.All(kept, f => Assert.True(File.Exists(f)));
        }

        [Fact]
        public void SendLogsUploadsTheLogsOlderThanFiveMinutesAndTurnsTheButtonOff()
        {
            // Written six minutes back, these two logs pass the five-minute age. The log written
            // now is too young to count.
            string[] pending = Logs(DateTime.Now.AddMinutes(-6), "20000102-000000_SoltaRex.log", "20000102-000000_ScriptHookVDotNet.log");
            string[] fresh = Logs(DateTime.Now, "20000102-000100_SoltaRex.log");
            CheckReport();
            // This is the state the About screen's send acts on. The test first proves there is
            // something to send.
            Assert.True(LogReport.LogsAvailable());

            TestGame.OpenMainMenu(Strings.AboutMenuItem);
            TestGame.WaitForKeys();
            TestGame.Press(Control.FrontendAccept);
            // The send ends when LogSendingType returns to NONE. The wait is capped at 20 s.
            TestGame.RunUntil(() => LogReport.LogSendingType == LogReport.RequestType.NONE, 20000);

            Assert.False(LogReport.LogsAvailable());
            // Each upload must be stored under the log's own name with exactly the text that Logs
            // wrote.
            Assert.All(pending, f => Assert.Equal("log of " + Path.GetFileName(f), File.ReadAllText(Received(f))));
            // A sent log is deleted locally, while the fresh log is neither deleted nor uploaded.
            Assert.DoesNotContain(pending, File.Exists);
            Assert.True(File.Exists(fresh[0]));
            Assert.False(File.Exists(Received(fresh[0])));
        }

        [Fact]
        public void ACrashSendsItsExtractWithThePendingLogsOnItsOwn()
        {
            // With "local:" and a folder, Mono's EventLog keeps its entries in a folder under
            // root. The entry written below therefore stays with this test, and the finally block
            // clears the variable for later tests.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(root, "eventlog"));
            try
            {
                // The crash extract must carry this entry's message, as the assertion at the end
                // checks.
                EventLog.WriteEntry("Application Error", "Faulting application name: GTA5.exe", EventLogEntryType.Error);
                string[] pending = Logs(DateTime.Now.AddMinutes(-6), "20000103-000000_SoltaRex.log");
                CheckReport();
                // Nothing is pressed here: the start's check alone sends both the pending log and
                // the extract.
                TestGame.RunUntil(() => LogReport.LogSendingType == LogReport.RequestType.NONE, 20000);

                Assert.True(File.Exists(Received(pending[0])));
                // Single fails unless exactly one crash extract was uploaded.
                string extract = Directory.GetFiles(Path.Combine(root, "received", "logs"), "*_GTA5_crash.log").Single();
                Assert.Contains("Message: Faulting application name: GTA5.exe", File.ReadAllText(extract));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void TheOutdatedTickerNamesTheModWhenTheVersionsFileHasANewerOne()
        {
            string outdated = "[ticker] " + Utils.Format(Strings.OutdatedVersion, "SoltaRex");
            // The two files differ only in their third line. 1.0.17 gives no ticker and 1.0.18
            // gives one, so that line is the one compared with the mod's version.
            Assert.DoesNotContain(outdated, TickersAfterRetrieving("3.0.0\n3.6.0\n1.0.17\n"));
            Assert.Contains(outdated, TickersAfterRetrieving("3.0.0\n3.6.0\n1.0.18\n"));
        }

        /// <summary>
        /// GetField returns null for a name that does not exist, so SetValue or GetValue on the
        /// result would then throw.
        /// </summary>
        private static FieldInfo Static(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Runs the start's log check again once the last one is done, as a new session would.
        /// </summary>
        private static void CheckReport()
        {
            FieldInfo generated = Static(typeof(LogReport), "logReportGenerated");
            // The first wait lets the start's own check, or the check of an earlier test, finish
            // setting the flag. Without it, that check could set the flag after the reset and end
            // the second wait early.
            TestGame.RunUntil(() => (bool)generated.GetValue(null), 5000);
            generated.SetValue(null, false);
            LogReport.CheckReportNeeded();
            TestGame.RunUntil(() => (bool)generated.GetValue(null), 5000);
        }

        /// <summary>
        /// Writes logs of earlier sessions, last written at the given time.
        /// </summary>
        private string[] Logs(DateTime time, params string[] names)
        {
            // The name is joined to UserLogsPath by plain concatenation, so that path must end
            // with a separator.
            string[] paths = names.Select(n => Config.UserLogsPath + n).ToArray();
            foreach (string path in paths)
            {
                File.WriteAllText(path, "log of " + Path.GetFileName(path));
                // The time is set after the write, because writing would move the last-write time
                // to now.
                File.SetLastWriteTime(path, time);
            }
            files.AddRange(paths);
            return paths;
        }

        private string Received(string log) => Path.Combine(root, "received", "logs", Path.GetFileName(log));

        private List<string> TickersAfterRetrieving(string versions)
        {
            File.WriteAllText(Path.Combine(root, "LastSoftwareVersions.txt"), versions);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The ticker's lines are caught from Console.Out. The finally block restores the
            // console even when the wait fails.
            Console.SetOut(output);
            try
            {
                LatestVersions.Retrieve();
                TestGame.RunUntil(() => LatestVersions.Ready, 5000);
                // The ticker lines are read two frames after Ready.
                TestGame.Frames(2);
            }
            finally
            {
                Console.SetOut(console);
            }
            // The output is split on '\n' and each line is trimmed of '\r', so lines ending in
            // CRLF still compare equal to the expected text.
            return output.ToString().Split('\n').Where(l => l.StartsWith("[ticker]")).Select(l => l.TrimEnd('\r')).ToList();
        }
    }
}
