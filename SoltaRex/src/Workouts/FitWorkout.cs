using Dynastream.Fit;
using System;
using System.Collections.Generic;
using System.IO;

namespace SoltaRex.Workouts
{
    /// <summary>
    /// Builds a Workout from a FIT file; segments are read in file order and laid end to end.
    /// </summary>
    public class FitWorkout : WorkoutFactory
    {
        public bool ReadingSuccess { get; private set; }
        public Workout Workout { get; private set; }
        private long LastStartDuration;
        private readonly List<WorkoutStepMesg> Steps = new List<WorkoutStepMesg>();

        public FitWorkout(string file) 
        {
            this.Workout = new Workout();
            this.Workout.Name = Path.GetFileNameWithoutExtension(file);
            WorkoutDecoder(file);   
        }

        public void WorkoutDecoder(String fileName)
        {
            ReadingSuccess = false;

            // The constructor decodes immediately, so a missing or locked file throws from the
            // constructor.
            FileStream fitSource = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            using (fitSource)
            {
                Decode decode = new Decode();
                MesgBroadcaster mesgBroadcaster = new MesgBroadcaster();

                decode.MesgEvent += new MesgEventHandler(mesgBroadcaster.OnMesg);
                decode.MesgDefinitionEvent += new MesgDefinitionEventHandler(mesgBroadcaster.OnMesgDefinition);
                mesgBroadcaster.WorkoutMesgEvent += new MesgEventHandler(OnWorkoutMessage);
                mesgBroadcaster.WorkoutStepMesgEvent += new MesgEventHandler(OnWorkoutSegmentMessage);

                // Both checks always run because of the non-short-circuit &; the file is read only
                // when it is FIT and its CRC checks out.
                if (decode.IsFIT(fitSource) & decode.CheckIntegrity(fitSource))
                {
                    decode.Read(fitSource);

                    // Success means the file decoded; the workout itself is valid only when its
                    // sport is cycling or running.
                    ReadingSuccess = true;
                }
                fitSource.Close();
            }
        }

        private void OnWorkoutMessage(object sender, MesgEventArgs e)
        {
            WorkoutMesg mesg = (WorkoutMesg)e.mesg;
            // A message without a name keeps the one taken from the file name.
            this.Workout.Name = mesg.GetWktNameAsString() ?? this.Workout.Name;

            Sport? sport = mesg.GetSport();
            if (sport != null)
            {
                if ((sport == Sport.Cycling) || (sport == Sport.Running))
                {
                    this.Workout.Valid = true;
                    this.Workout.SportType = sport == Sport.Running ? SportsType.run : SportsType.bike;
                }
            }
        }

        private void OnWorkoutSegmentMessage(object sender, MesgEventArgs e)
        {
            WorkoutStepMesg mesg = (WorkoutStepMesg)e.mesg;
            Steps.Add(mesg);
            AddStep(mesg);
        }

        private void AddStep(WorkoutStepMesg mesg)
        {
            // The last step that has a duration decides whether the whole workout is timed or
            // measured by distance.
            if (mesg.GetDurationTime() != null)
            {
                this.Workout.TimeDuration = true;
            }
            else if (mesg.GetDurationDistance() != null)
            {
                this.Workout.TimeDuration = false;
            }
            // Steps with neither a time nor a distance duration produce no segment and do not move
            // the start offset; a repeat step adds its steps again below.
            if (mesg.GetDurationTime() != null || mesg.GetDurationDistance() != null)
            {
                WorkoutSegment ws = new WorkoutSegment();
                ws.Name = mesg.GetWktStepNameAsString();

                // Each step's notes become a 5-second note shown when the segment starts.
                ws.Notes.Add(new Note() { Text = mesg.GetNotesAsString(), StartDisplayTime = LastStartDuration, Duration = 5 });

                ws.StartDurationValue = LastStartDuration;
                ws.DurationValue = (long)(mesg.GetDurationTime() ?? mesg.GetDurationDistance()).Value;
                ws.EndDurationValue = LastStartDuration + ws.DurationValue;
                ws.TargetCadence = 0;

                // Running offset, so each segment starts where the previous one ended.
                LastStartDuration = ws.EndDurationValue;

                if (mesg.GetTargetType() == WktStepTarget.Power)
                {
                    // The start and end power come from the custom low and high values of the
                    // step, or from its power zone.
                    ws.StartTargetPower = FitPower(mesg.GetTargetPowerZone(), mesg.GetCustomTargetPowerLow());
                    ws.EndTargetPower = FitPower(mesg.GetTargetPowerZone(), mesg.GetCustomTargetPowerHigh());
                }
                // A step with no power target is a free ride.
                ws.Type = mesg.GetTargetType() != WktStepTarget.Power ? WorkoutSegmentType.FreeRide
                    : mesg.GetIntensity() == Intensity.Warmup ? WorkoutSegmentType.Warmup
                    : mesg.GetIntensity() == Intensity.Cooldown ? WorkoutSegmentType.Cooldown
                    : ws.StartTargetPower != ws.EndTargetPower ? WorkoutSegmentType.Ramp : WorkoutSegmentType.Steady;

                this.Workout.AddSegment(ws);
            }
            Log.Debug($"Workout segment read: time {mesg.GetDurationTime()} - {mesg.GetTargetType()} - {mesg.GetDurationReps()}x {mesg.GetTargetPowerZone()} - {mesg.GetCustomTargetPowerHigh()} - {mesg.GetCustomTargetPowerLow()} - {mesg.GetNotesAsString()}");
            // A repeat step rides the steps from the one its duration value names up to itself
            // again, until they have run its target value of times in all.
            if (mesg.GetDurationType() == WktStepDuration.RepeatUntilStepsCmplt)
            {
                int first = (int)mesg.GetDurationValue();
                for (uint pass = 1; pass < mesg.GetTargetValue(); pass++)
                    Steps.GetRange(first, Steps.IndexOf(mesg) - first).ForEach(AddStep);
            }
        }

        /// <summary>
        /// Watts of a power target: zone 1-7 gives the zone's power; zone 0 takes the custom value,
        /// % FTP up to 1000, above that watts + 1000.
        /// </summary>
        private static ushort FitPower(uint? zone, uint? custom)
        {
            if (zone > 0)
                return (ushort)Math.Round(Workout.GetPowerPctFromZone((int)zone.Value - 1) * Config.UserFTP);
            return (ushort)Math.Round(custom > 1000 ? custom.Value - 1000 : (custom ?? 0) * Config.UserFTP / 100);
        }
    }
}
