using System;
using System.Collections.Generic;
using System.Linq;

namespace SoltaRex.Workouts
{
    /// <summary>
    /// The lowercase member names are the text their ToString returns.
    /// </summary>
    public enum SportsType
    {
        none,
        bike,
        run
    }

    public enum WorkoutSegmentType
    {
        Warmup,
        Cooldown,
        Interval,
        Steady,
        Ramp,
        FreeRide
    }

    /// <summary>
    /// Check ReadingSuccess before using Workout.
    /// </summary>
    public interface WorkoutFactory
    {
        bool ReadingSuccess { get; }
        Workout Workout { get; }
    }

    /// <summary>
    /// A workout: its segments, targets and progress.
    /// </summary>
    public class Workout
    {
        public delegate void WorkoutTargetChangedEvent(WorkoutInstantaneousTarget target);
        public delegate void WorkoutSegmentEvent(WorkoutSegment previousSegment, WorkoutSegment currentSegment);
        public delegate void WorkoutNoteEvent(string note, long durationMs);

        /// <summary>
        /// Reading time given to each character of a note.
        /// </summary>
        public const int MESSAGE_DURATION_PER_CHARACTER_MS = 80;
        private const float POWER_TOLERANCE = 0.1f;
        private const byte CADENCE_TOLERANCE = 5;
        /// <summary>
        /// Upper limit of each power zone but the last, as a fraction of FTP.
        /// </summary>
        private static readonly float[] ZONE_UPPER_LIMITS = { 0.55f, 0.75f, 0.90f, 1.05f, 1.20f, 1.50f };
        /// <summary>
        /// A typical power of each zone, as a fraction of FTP.
        /// </summary>
        private static readonly float[] ZONE_POWER_PCT = { 0.50f, 0.65f, 0.83f, 0.98f, 1.13f, 1.35f, 1.60f };

        /// <summary>
        /// Power zone 0..6 of the given watts, from Config.UserFTP.
        /// </summary>
        public static byte GetPowerZoneFromPower(int watts)
        {
            float pct = watts / Config.UserFTP;
            return (byte)ZONE_UPPER_LIMITS.Count(limit => pct > limit);
        }

        /// <summary>
        /// A typical power of the zone, as a fraction of FTP.
        /// </summary>
        public static float GetPowerPctFromZone(int zone)
        {
            return ZONE_POWER_PCT[Math.Max(0, Math.Min(ZONE_POWER_PCT.Length - 1, zone))];
        }

        /// <summary>
        /// Raised after CurrentSegment is set, when the nominal or the interpolated target changes.
        /// </summary>
        public event WorkoutTargetChangedEvent OnWorkoutTargetChanged;
        /// <summary>
        /// Raised when a segment starts, with the one that ended (null at the start).
        /// </summary>
        public event WorkoutSegmentEvent OnWorkoutSegmentChanged;
        /// <summary>
        /// Raised when a note is due, with its display time in ms.
        /// </summary>
        public event WorkoutNoteEvent OnWorkoutNote;
        /// <summary>
        /// Raised once when the workout ends, with its last segment and null.
        /// </summary>
        public event WorkoutSegmentEvent OnWorkoutFinished;

        private string _description = "";
        private LinkedListNode<WorkoutSegment> _currentNode;
        private long _startPosition;

        public string Name { get; set; }
        /// <summary>
        /// Never null.
        /// </summary>
        public string Description { get { return _description; } set { _description = value ?? ""; } }
        public string Author { get; set; }
        public string Difficulty { get; set; }
        public SportsType SportType { get; set; }
        /// <summary>
        /// The file holds a workout of a sport the mod rides.
        /// </summary>
        public bool Valid { get; set; }
        /// <summary>
        /// Durations are seconds; false: metres.
        /// </summary>
        public bool TimeDuration { get; set; } = true;

        public LinkedList<WorkoutSegment> SegmentList { get; } = new LinkedList<WorkoutSegment>();
        public int SegmentCount { get { return SegmentList.Count; } }
        /// <summary>
        /// Sum of the segment durations: seconds, or metres for a distance workout.
        /// </summary>
        public long TotalDuration { get { return SegmentList.Sum(s => s.TotalDuration); } }
        /// <summary>
        /// Progress since the first Update, in the units of TotalDuration.
        /// </summary>
        public long ElapsedDuration { get; private set; }

        public WorkoutSegment CurrentSegment { get { return _currentNode?.Value; } }
        public WorkoutInstantaneousTarget CurrentTarget { get; } = new WorkoutInstantaneousTarget();
        public WorkoutRiderData CurrentRiderData { get; } = new WorkoutRiderData();
        /// <summary>
        /// Percentage applied to the target power; 100 is none.
        /// </summary>
        public byte PowerAdjust { get; set; } = 100;

        /// <summary>
        /// Between the first Update and the end.
        /// </summary>
        public bool Running { get; private set; }
        public bool Finished { get; private set; }

        /// <summary>
        /// Share 0..1 of the ticks with a power target in which the power was within tolerance.
        /// </summary>
        public float PowerCompliance { get { return Share(SegmentList.Sum(s => s.PowerComplianceTicks), SegmentList.Sum(s => s.PowerTotalTicks)); } }
        /// <summary>
        /// Share 0..1 of the ticks with a cadence target in which the cadence was within tolerance.
        /// </summary>
        public float CadenceCompliance { get { return Share(SegmentList.Sum(s => s.CadenceComplianceTicks), SegmentList.Sum(s => s.CadenceTotalTicks)); } }

        /// <summary>
        /// Normalized power of the segment targets (fourth-power mean) over Config.UserFTP.
        /// </summary>
        public double IntensityFactor
        {
            get
            {
                double sum = 0;
                foreach (var segment in SegmentList)
                {
                    for (long t = 0; t < segment.TotalDuration; t++)
                    {
                        sum += Math.Pow(TargetPowerAt(segment, t, out _), 4);
                    }
                }
                return TotalDuration == 0 ? 0 : Math.Pow(sum / TotalDuration, 0.25) / Config.UserFTP;
            }
        }

        /// <summary>
        /// Training stress score, hours × IF² × 100; 0 for a distance workout.
        /// </summary>
        public double TSS { get { return TimeDuration ? TotalDuration / 3600.0 * Math.Pow(IntensityFactor, 2) * 100 : 0; } }

        /// <summary>
        /// Appends a segment and numbers its Order from 0.
        /// </summary>
        public void AddSegment(WorkoutSegment segment)
        {
            segment.Order = SegmentList.Count;
            SegmentList.AddLast(segment);
        }

        /// <summary>
        /// One tick with the rider's readings (power -1, cadence and heart rate 255: none). Advances
        /// by time, or by distance for a distance workout, counted from the first call; sets the
        /// target and the compliance of the current segment and raises the events that are due.
        /// </summary>
        public void Update(long ridingTime_ms, float distance_m, int power_w, byte cadence_rpm, byte heartRate)
        {
            if (Finished)
                return;
            long position = TimeDuration ? ridingTime_ms / 1000 : (long)distance_m;
            if (!Running)
            {
                _startPosition = position;
                Running = true;
            }
            ElapsedDuration = Math.Min(position - _startPosition, TotalDuration);

            // Steps through every segment that has ended, so each one is completed and announced.
            bool segmentChanged = false;
            while (_currentNode == null || ElapsedDuration >= _currentNode.Value.EndDurationValue)
            {
                WorkoutSegment previous = CurrentSegment;
                if (previous != null)
                {
                    previous.ElapsedDuration = previous.TotalDuration;
                    previous.Completed = true;
                }
                var next = _currentNode == null ? SegmentList.First : _currentNode.Next;
                if (next == null)
                {
                    End();
                    return;
                }
                _currentNode = next;
                segmentChanged = true;
                OnWorkoutSegmentChanged?.Invoke(previous, CurrentSegment);
            }

            WorkoutSegment segment = CurrentSegment;
            segment.ElapsedDuration = ElapsedDuration - segment.StartDurationValue;

            int power = TargetPowerAt(segment, segment.ElapsedDuration, out byte cadence);
            // Set again on a new segment even at the same power, so the overlay takes the segment.
            if (segmentChanged || power != CurrentTarget.NominalPower)
            {
                if (power == 0)
                    CurrentTarget.SetNoTarget();
                else
                    CurrentTarget.SetPowerTarget(power, POWER_TOLERANCE);
            }
            if (cadence != CurrentTarget.Cadence)
                CurrentTarget.SetCadenceTarget(cadence, CADENCE_TOLERANCE);
            CurrentTarget.PowerAdjust = PowerAdjust;
            CurrentTarget.Interpolate();
            if (CurrentTarget.NominalTargetChanged || CurrentTarget.InterpolatedTargetChanged)
            {
                OnWorkoutTargetChanged?.Invoke(CurrentTarget);
                CurrentTarget.NominalTargetChanged = false;
                CurrentTarget.InterpolatedTargetChanged = false;
            }

            CurrentRiderData.Update(ridingTime_ms / 1000, distance_m, power_w, cadence_rpm, heartRate);
            segment.LapData.UpdateAverages();
            if (!CurrentTarget.NoTarget)
            {
                segment.PowerTotalTicks++;
                float adjust = PowerAdjust / 100f;
                if (power_w >= CurrentTarget.PowerToleranceBottom * adjust && power_w <= CurrentTarget.PowerToleranceTop * adjust)
                    segment.PowerComplianceTicks++;
            }
            if (CurrentTarget.Cadence != 0)
            {
                segment.CadenceTotalTicks++;
                if (cadence_rpm >= CurrentTarget.CadenceToleranceBottom && cadence_rpm <= CurrentTarget.CadenceToleranceTop)
                    segment.CadenceComplianceTicks++;
            }

            foreach (Note note in segment.Notes)
            {
                if (!note.Displayed && ElapsedDuration >= note.StartDisplayTime)
                {
                    note.Displayed = true;
                    // Shown for its own duration (seconds), or longer when the text needs it.
                    if (!string.IsNullOrEmpty(note.Text))
                        OnWorkoutNote?.Invoke(note.Text, Math.Max(note.Duration * 1000L, (long)MESSAGE_DURATION_PER_CHARACTER_MS * note.Text.Length));
                }
            }
        }

        /// <summary>
        /// Ends the workout now and raises OnWorkoutFinished; later calls do nothing.
        /// </summary>
        public void End()
        {
            if (Finished)
                return;
            Finished = true;
            Running = false;
            if (CurrentSegment != null)
                CurrentSegment.Completed = true;
            OnWorkoutFinished?.Invoke(CurrentSegment, null);
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Target watts (0: none) and cadence at a point of a segment: ramps are linear, intervals
        /// alternate work and rest, a free ride has no power target.
        /// </summary>
        private static int TargetPowerAt(WorkoutSegment segment, long elapsed, out byte cadence)
        {
            bool rest = segment.Type == WorkoutSegmentType.Interval && elapsed % (segment.DurationValue + segment.SecondaryDurationValue) >= segment.DurationValue;
            cadence = rest ? segment.RestingTargetCadence : segment.TargetCadence;
            if (segment.Type == WorkoutSegmentType.FreeRide)
                return 0;
            if (segment.Type == WorkoutSegmentType.Interval)
                return rest ? segment.EndTargetPower : segment.StartTargetPower;
            return segment.StartTargetPower + (int)((segment.EndTargetPower - segment.StartTargetPower) * elapsed / Math.Max(1, segment.TotalDuration));
        }

        private static float Share(long part, long total)
        {
            return total == 0 ? 0f : (float)part / total;
        }
    }
}
