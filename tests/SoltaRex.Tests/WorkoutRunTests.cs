// Tests of the workouts: the library's plan in the Workouts menu, the picked
// workout run on the ride with the trainer's ERG target after the banner's countdown, and the
// confirmation asked before a running workout is ended by picking another one.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GTA;
using LemonUI.Menus;
using SoltaRex.Properties;
using SoltaRex.UI;
using SoltaRex.Workouts;
using Xunit;

namespace SoltaRex.Tests
{
    /// <summary>
    /// The constructor writes a two-workout plan and its cached list, loads the library and waits
    /// for the plan's menu item. Dispose rides any workout to its end before deleting the files.
    /// </summary>
    public class WorkoutRunTests : IDisposable
    {
        private const string Plan = "Run test plan";
        private const string Folder = "run-test-plan";
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;

        /// <summary>
        /// The Workouts menu is found by its title each time it is used.
        /// </summary>
        private static NativeMenu Workouts => Menus.menuPool.OfType<NativeMenu>().First(m => m.Title == Utils.Format(Strings.WorkoutSelectionMenuItem));

        public WorkoutRunTests()
        {
            Console.SetOut(output);
            Assert.NotNull(TestGame.Script);
            // With FTP 200, the powers 0.75 and 0.5 in the files become 150 W and 100 W.
            Config.UserFTP = 200;
            Config.TrainerDifficulty = 100;
            // Two workouts of 4 s at 150 W or 100 W and 3 s of free ride.
            Directory.CreateDirectory(Config.UserWorkoutsPath + Folder);
            File.WriteAllText(Config.UserWorkoutsPath + Folder + "/a.zwo", Zwo("A", 0.75f, "<textevent timeoffset=\"1\" message=\"Spin up!\"/>"));
            File.WriteAllText(Config.UserWorkoutsPath + Folder + "/b.zwo", Zwo("B", 0.5f, ""));
            // The server can't be reached, so the library comes from its cached list.
            File.WriteAllText(Config.UserWorkoutsPath + "workouts.json", "{ \"ListVersion\": 1.0, \"PlanList\": [ { \"Name\": \"" + Plan + "\", \"DirectoryName\": \"" + Folder + "\", \"Files\": [\"a.zwo\", \"b.zwo\"] } ] }");
            WorkoutLibrary.Download();
            // The test waits up to 100 steps of 100 ms for the plan to appear. It does not assert
            // here, so a missing plan fails later at Choose.
            for (int i = 0; i < 100 && !Workouts.Items.Any(item => item.Title == Plan); i++)
            {
                Thread.Sleep(100);
                TestGame.Frames(1);
            }
            TestGame.Sensors("K1, kickr, power=200, cadence=90, speed=8\n", 1);
        }

        public void Dispose()
        {
            // Rides any workout left to its end.
            TestGame.Frames(250);
            Menus.CloseMenus();
            File.Delete(Config.UserWorkoutsPath + "workouts.json");
            Directory.Delete(Config.UserWorkoutsPath + Folder, true);
            TestGame.Sensors("", 0);
            Console.SetOut(console);
        }

        private static string Zwo(string name, float power, string textEvent)
        {
            // Each workout is a 4 s steady block followed by 3 s of free ride, with any text event
            // inside the steady block.
            return $"<workout_file><name>{name}</name><sportType>bike</sportType><workout><SteadyState Duration=\"4\" Power=\"{power}\">{textEvent}</SteadyState><FreeRide Duration=\"3\"/></workout></workout_file>";
        }

        /// <summary>
        /// Picks the plan's workout at the index on the workout screen, through the menu of the
        /// active mod.
        /// </summary>
        private static void Pick(int index)
        {
            TestGame.OpenMainMenu(Strings.WorkoutSelectionMenuItem);
            TestGame.Choose(Workouts, Plan);
            TestGame.Press(Control.FrontendAccept);
            TestGame.WaitForKeys();
            // Each PhoneRight moves to the next workout, so index 1 picks b.zwo.
            for (int i = 0; i < index; i++)
                TestGame.Press(Control.PhoneRight);
            TestGame.Press(Control.FrontendAccept);
        }

        private static bool Shows(string text)
        {
            return StandIn.LastFrame.Any(line => line.StartsWith($"text \"{text}\""));
        }

        [Fact]
        public void ThePickedWorkoutRunsWithTheTrainersErgTarget()
        {
            Pick(0);
            // The countdown of 3 is on screen right after the pick, before any target is set.
            Assert.True(Shows(Utils.Format(Strings.CountdownToStartWorkout, 3)));
            TestGame.RunUntil(() => DataTransceiver.WorkoutTargetPower == 150, 5000);
            // The ERG target and the "Spin up!" text event, at 1 s into the block, are checked 45
            // frames after the target reaches 150.
            TestGame.Frames(45);
            Assert.Contains("K1 <- target power 150 W", output.ToString());
            Assert.Equal(DataTransceiver.ERGStatus.Engaged, DataTransceiver.ERGMode);
            Assert.True(Shows("Spin up!"));

            TestGame.Frames(105);
            Assert.Equal(0, DataTransceiver.WorkoutTargetPower);
            // 105 frames later, the steady block is over: the target is 0 and ERG is in FreeRide.
            Assert.Equal(DataTransceiver.ERGStatus.FreeRide, DataTransceiver.ERGMode);

            TestGame.Frames(75);
            // After the free ride the target is -1 and the finished message is shown.
            Assert.Equal(-1, DataTransceiver.WorkoutTargetPower);
            Assert.True(Shows(Utils.Format(Strings.WorkoutFinished)));
        }

        [Fact]
        public void PickingAnotherWorkoutAsksToEndTheRunningOne()
        {
            Pick(0);
            TestGame.RunUntil(() => DataTransceiver.WorkoutTargetPower == 150, 5000);
            Pick(1);
            // Picking B while A runs shows a dialog naming A, and B does not start yet.
            Assert.True(Shows(Utils.Format(Strings.FinishWorkoutDialog, "A")));
            TestGame.WaitForKeys();
            // Accepting ends A and starts B, whose target is 100 W.
            TestGame.Press(Control.FrontendAccept);
            TestGame.RunUntil(() => DataTransceiver.WorkoutTargetPower == 100, 5000);
            Assert.Equal(100, DataTransceiver.WorkoutTargetPower);
        }

        [Fact]
        public void TheRunningWorkoutGoesOnWhenTheUserKeepsIt()
        {
            Pick(0);
            TestGame.RunUntil(() => DataTransceiver.WorkoutTargetPower == 150, 5000);
            Pick(1);
            TestGame.WaitForKeys();
            // Cancel keeps A. Its 150 W target holds, and A runs to its end at -1.
            TestGame.Press(Control.PhoneCancel);
            TestGame.Frames(20);
            Assert.Equal(150, DataTransceiver.WorkoutTargetPower);
            TestGame.Frames(210);
            Assert.Equal(-1, DataTransceiver.WorkoutTargetPower);
        }
    }
}
