// Tests of workouts: the ZWO and FIT files of a plan folder read to segments, a FIT repeat step
// read to its passes, a workout run to its finish with its events and compliance, targets along the
// segments and the power zones.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoltaRex.Workouts;
using Xunit;

namespace SoltaRex.Tests
{
    public class WorkoutTests
    {
        /// <summary>
        /// The data path is relative to the working folder of the test run.
        /// </summary>
        private static readonly string DataPath = Path.Combine("..", "tests", "SoltaRex.Tests", "Data");

        public WorkoutTests()
        {
            // With FTP 200, percentage targets become watts, which is what Watts lists.
            Config.UserFTP = 200;
        }

        private static string[] Watts(Workout workout)
        {
            // Each segment shows as "start-end" in watts; a free ride shows 0-0.
            return workout.SegmentList.Select(s => s.StartTargetPower + "-" + s.EndTargetPower).ToArray();
        }

        [Fact]
        public void APlanFolderGivesTheWorkoutsOfItsZwoAndFitFiles()
        {
            string plan = "test-plan-" + Guid.NewGuid().ToString("N");
            string folder = Config.UserWorkoutsPath + plan + "/";
            Directory.CreateDirectory(folder);
            try
            {
                File.Copy(Path.Combine(DataPath, "workout.fit"), folder + "a.fit");
                File.Copy(Path.Combine(DataPath, "workout.zwo"), folder + "b.zwo");
                // c.zwo is not a workout and is left out, so three files give two workouts.
                File.WriteAllText(folder + "c.zwo", "<course/>");
                List<Workout> workouts = WorkoutRetriever.GetWorkouts(plan).Cast<Workout>().ToList();
                Assert.Equal(2, workouts.Count);

                // The workouts come in file order: a.fit, then b.zwo.
                Workout fit = workouts[0];
                Assert.Equal("Sweet Spot FIT", fit.ToString());
                Assert.Equal(SportsType.bike, fit.SportType);
                Assert.Equal(new[] { "Warm up", "Sweet spot", "Easy", "Cool down" }, fit.SegmentList.Select(s => s.Name));
                Assert.Equal(new[] { 0, 1, 2, 3 }, fit.SegmentList.Select(s => s.Order));
                Assert.Equal(new[] { WorkoutSegmentType.Warmup, WorkoutSegmentType.Steady, WorkoutSegmentType.FreeRide, WorkoutSegmentType.Cooldown }, fit.SegmentList.Select(s => s.Type).ToArray());
                Assert.Equal(new long[] { 600, 1200, 300, 300 }, fit.SegmentList.Select(s => s.DurationValue));
                Assert.Equal(2400, fit.TotalDuration);
                Assert.Equal(new[] { "100-150", "250-250", "0-0", "120-80" }, Watts(fit));
                Assert.Equal("Hold it steady", fit.SegmentList.ElementAt(1).Notes.Single().Text);

                Workout zwo = workouts[1];
                Assert.Equal("Test intervals", zwo.Name);
                Assert.Equal("SoltaRex tests", zwo.Author);
                Assert.StartsWith("Warm up, two hard minutes", zwo.Description);
                Assert.Equal(new[] { WorkoutSegmentType.Warmup, WorkoutSegmentType.Interval, WorkoutSegmentType.Steady, WorkoutSegmentType.Ramp, WorkoutSegmentType.FreeRide, WorkoutSegmentType.Cooldown }, zwo.SegmentList.Select(s => s.Type).ToArray());
                // The intervals' 180 s is 2 repeats of 60 s on and 30 s off, from the values on
                // the line after next.
                Assert.Equal(new long[] { 300, 180, 120, 60, 120, 300 }, zwo.SegmentList.Select(s => s.TotalDuration));
                Assert.Equal(new[] { "100-150", "240-100", "176-176", "120-180", "0-0", "140-80" }, Watts(zwo));
                WorkoutSegment intervals = zwo.SegmentList.ElementAt(1);
                Assert.Equal(new long[] { 60, 30, 2, 100, 85 }, new long[] { intervals.DurationValue, intervals.SecondaryDurationValue, intervals.Repeats, intervals.TargetCadence, intervals.RestingTargetCadence });
                Assert.Equal(310, intervals.Notes.Single().StartDisplayTime);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AFitRepeatStepRepeatsItsStepsTheTimesItSays()
        {
            // Warm-up, Hard and Easy, a repeat back to Hard for three times in all, cool-down.
            Workout workout = new FitWorkout(Path.Combine(DataPath, "repeat.fit")).Workout;
            Assert.Equal(new[] { "Warm up", "Hard", "Easy", "Hard", "Easy", "Hard", "Easy", "Cool down" }, workout.SegmentList.Select(s => s.Name));
            // After a 2400 warm-up, Hard and Easy each last 1800: 2400, 4200, 6000 and so on. The
            // cool-down at 13200 runs to 15600.
            Assert.Equal(new long[] { 0, 2400, 4200, 6000, 7800, 9600, 11400, 13200 }, workout.SegmentList.Select(s => s.StartDurationValue));
            Assert.Equal(new[] { "120-180", "280-280", "150-150", "280-280", "150-150", "280-280", "150-150", "150-100" }, Watts(workout));
            Assert.Equal(15600, workout.TotalDuration);
        }

        [Fact]
        public void AWorkoutRunsThroughItsSegmentsToItsFinish()
        {
            var workout = new Workout();
            workout.AddSegment(new WorkoutSegment { EndDurationValue = 60, DurationValue = 60, StartTargetPower = 200, EndTargetPower = 200, TargetCadence = 90, Type = WorkoutSegmentType.Steady, Notes = { new Note { Text = "Hold 200 W", StartDisplayTime = 10, Duration = 5 } } });
            workout.AddSegment(new WorkoutSegment { StartDurationValue = 60, EndDurationValue = 120, DurationValue = 60, StartTargetPower = 100, EndTargetPower = 100, Type = WorkoutSegmentType.Steady });
            workout.AddSegment(new WorkoutSegment { StartDurationValue = 120, EndDurationValue = 150, DurationValue = 30, Type = WorkoutSegmentType.FreeRide });
            var events = new List<string>();
            // The first change has no previous segment, so it is logged with an empty first
            // number, as in "segment  0".
            workout.OnWorkoutSegmentChanged += (previous, current) => events.Add($"segment {previous?.Order} {current.Order}");
            workout.OnWorkoutNote += (note, durationMs) => events.Add($"note {note} {durationMs} at {workout.ElapsedDuration}");
            workout.OnWorkoutFinished += (previous, current) => events.Add($"finished {previous.Order} {current == null}");
            workout.OnWorkoutTargetChanged += target => Assert.Same(workout.CurrentTarget, target);

            // The ride is 1000 s old when the workout starts.
            for (long s = 1000; !workout.Finished; s++)
            {
                workout.Update(s * 1000, s * 8f, 200, 90, 140);
            }

            // The note's Duration of 5 becomes 5000 ms and fires at 10 s.
            Assert.Equal(new[] { "segment  0", "note Hold 200 W 5000 at 10", "segment 0 1", "segment 1 2", "finished 2 True" }, events);
            Assert.Equal(150, workout.ElapsedDuration);
            Assert.False(workout.Running);
            Assert.True(workout.SegmentList.All(s => s.Completed));
            Assert.Equal(140, workout.CurrentRiderData.HeartRate);
            // 200 W is within the first target and not the second; the free ride has none.
            Assert.Equal(0.5f, workout.PowerCompliance);
            // 90 rpm meets the only cadence target, which is in the first segment.
            Assert.Equal(1f, workout.CadenceCompliance);
            // NP of 60 s at 200 W, 60 s at 100 W and 30 s at 0 is 161.5 W.
            Assert.Equal(0.8074, workout.IntensityFactor, 4);
            // This matches TSS = 150 s × NP × IF / (200 × 3600) × 100 ≈ 2.716.
            Assert.Equal(2.716, workout.TSS, 3);
        }

        [Fact]
        public void TargetsFollowTheSegmentsUntilTheWorkoutIsEnded()
        {
            Workout workout = new ZwoWorkout(Path.Combine(DataPath, "workout.zwo")).Workout;
            WorkoutSegment last = null;
            workout.OnWorkoutFinished += (previous, current) => last = previous;
            var targets = new List<string>();
            // Using the file's segments of 300, 180, 120, 60, 120 and 300 s, the times fall as
            // follows. 150 is halfway up the 100–150 warm-up, giving 125. 310 is in the interval's
            // 240 W on-part and 370 in its 100 W off-part. 630 is halfway up the 120–180 ramp,
            // giving 150. 700 is in the free ride, with no target.
            foreach (long s in new long[] { 0, 150, 310, 370, 630, 700 })
            {
                workout.Update(s * 1000, 0, 150, 90, 255);
                targets.Add(workout.CurrentTarget.NoTarget ? "none" : workout.CurrentTarget.NominalPower + "/" + workout.CurrentTarget.Cadence);
            }
            workout.End();
            // After End, a later update neither moves the elapsed time from 700 nor changes the
            // last segment, which stays the free ride, Order 4.
            workout.Update(1000000, 0, 150, 90, 255);

            Assert.Equal(new[] { "100/0", "125/0", "240/100", "100/85", "150/0", "none" }, targets);
            Assert.True(workout.Finished);
            Assert.Equal(4, last.Order);
            Assert.Equal(700, workout.ElapsedDuration);
        }

        [Fact]
        public void APowerZoneEndsAtItsUpperLimit()
        {
            // With FTP 200, 110 W is 55 % and still in zone 0, while 111 W is already in zone 1.
            // The same holds at 300 and 301, so each zone includes its upper limit.
            Assert.Equal(0, Workout.GetPowerZoneFromPower(110));
            Assert.Equal(1, Workout.GetPowerZoneFromPower(111));
            Assert.Equal(5, Workout.GetPowerZoneFromPower(300));
            Assert.Equal(6, Workout.GetPowerZoneFromPower(301));
        }
    }
}
