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
}
