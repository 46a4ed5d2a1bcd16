using Dynastream.Fit;
using System;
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
            FileStream fitSource = new FileStream(fileName, FileMode.Open);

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
            this.Workout.Name = mesg.GetWktNameAsString();

            Sport? sport = mesg.GetSport();
            if (sport != null)
            {
                if ((sport == Sport.Cycling) || (sport == Sport.Running))
                {
                    this.Workout.Valid = true;
                }
            }
        }

        private void OnWorkoutSegmentMessage(object sender, MesgEventArgs e)
        {
            WorkoutStepMesg mesg = (WorkoutStepMesg)e.mesg;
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
            // the start offset.
            if (mesg.GetDurationTime() != null || mesg.GetDurationDistance() != null)
            {
                WorkoutSegment ws = new WorkoutSegment();
                ws.Name = mesg.Name;

                // Each step's notes become a 5-second note shown when the segment starts.
                ws.Notes.Add(new Note() { Text = mesg.GetNotesAsString(), StartDisplayTime = LastStartDuration, Duration = 5 });

                ws.StartDurationValue = LastStartDuration;
                ws.EndDurationValue = LastStartDuration + mesg.GetDurationValue().Value;
                ws.TargetCadence = 0;

                // Running offset, so each segment starts where the previous one ended.
                LastStartDuration = ws.EndDurationValue;

                if (mesg.GetTargetType() != null)
                {
                    // The start and end power come from the target value and the power-zone field
                    // of the step.
                    ws.StartTargetPower = (ushort)mesg.GetTargetValue().Value;
                    ws.EndTargetPower = (ushort)mesg.GetTargetPowerZone().Value;
                }

                this.Workout.AddSegment(ws);
            }
            Log.Debug($"Workout segment read: time {mesg.GetDurationTime()} - {mesg.GetTargetType()} - {mesg.GetDurationReps()}x {mesg.GetTargetPowerZone()} - {mesg.GetCustomTargetPowerHigh()} - {mesg.GetCustomTargetPowerLow()} - {mesg.GetNotesAsString()}");
        }
    }
}
