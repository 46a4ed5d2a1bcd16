using System;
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
    }
}
