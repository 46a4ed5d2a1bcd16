/*
 * Describes one workout segment: its position and length in the workout's duration units, its
 * power and cadence targets, notes and lap data. It also counts ticks of target compliance, from
 * which it derives ratios and rounded power figures.
 */
namespace SoltaRex.Workouts
{
    using System.Collections.Generic;

    public class WorkoutSegment
    {
        /// <summary>
        /// Offsets from the workout start; FitWorkout sets each segment's start to the previous
        /// segment's end.
        /// </summary>
        public long StartDurationValue;
        public long EndDurationValue;

        public long ElapsedDuration;

        public long DurationValue;
        public long SecondaryDurationValue;

        public int Order;
        public string Name;
        public List<Note> Notes = new List<Note>();

        public ushort StartTargetPower;
        public ushort EndTargetPower;
        public byte TargetCadence;
        public byte RestingTargetCadence;
        public byte Repeats = 1;

        public WorkoutSegmentType Type;
        public bool Completed;

        public LapData LapData = new LapData();

        public float PowerCompliance
        {
            get
            {
                if (PowerComplianceTicks != 0 && PowerTotalTicks != 0)
                {
                    // Share of ticks on target, so 45 of 60 gives 0.75; it is 0 when either count
                    // is 0.
                    return (float)PowerComplianceTicks / (float)PowerTotalTicks;
                }
                else
                {
                    return 0f;
                }
            }
        }

        public float CadenceCompliance
        {
            get
            {
                if (CadenceComplianceTicks != 0 && CadenceTotalTicks != 0)
                {
                    return (float)CadenceComplianceTicks / (float)CadenceTotalTicks;
                }
                else
                {
                    return 0f;
                }
            }
        }

        public long PowerComplianceTicks;
        public long CadenceComplianceTicks;

        public long PowerTotalTicks;
        public long CadenceTotalTicks;

        private int RoundedPower(float power)
        {
            // Rounds to the nearest multiple of 5, with halves going to the even quotient: 213
            // gives 215, while 212.5 gives 42.5, then 42, then 210.
            return ((int)(System.Math.Round(power / 5))) * 5;
        }

        public int RoundedTargetPower
        {
            get
            {
                // Uses the mean of start and end power, so a ramp from 200 to 225 W reports 210.
                return RoundedPower(((StartTargetPower + EndTargetPower) / 2f));
            }
        }

        public int RoundedStartTargetPower
        {
            get
            {
                return RoundedPower(StartTargetPower);
            }
        }

        public int RoundedEndTargetPower
        {
            get
            {
                return RoundedPower(EndTargetPower);
            }
        }

        public long TotalDuration { get { return (EndDurationValue - StartDurationValue); } }
        /// <summary>
        /// The zone is looked up from the rounded mean target power.
        /// </summary>
        public byte TrainingZone { get { return Workout.GetPowerZoneFromPower(RoundedTargetPower); } }

    }
}
