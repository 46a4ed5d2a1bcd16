// SoltaRexScript, workouts: the workout library fills the Workouts menu, the
// selected workout starts when the banner's countdown ends, runs on the sensor readings every tick and
// gives the trainer its ERG target, and ending a running workout early goes through the confirmation
// dialog.
using GTA.UI;
using SoltaRex.Properties;
using SoltaRex.UI;
using SoltaRex.Workouts;

namespace SoltaRex
{
    public partial class SoltaRexScript
    {
        /// <summary>
        /// Seconds of the banner's countdown before a picked workout starts.
        /// </summary>
        private const byte WORKOUT_COUNTDOWN_S = 3;

        private bool workoutLibraryLoaded;
        /// <summary>
        /// Picked while another workout ran; it starts once the user confirms the end of that one.
        /// </summary>
        private Workout pendingWorkout;

        partial void InitWorkouts()
        {
            WorkoutLibrary.OnLoadLib += library => RunOnNextTick(() =>
            {
                Menus.SetWorkoutPlanList(library);
                workoutLibraryLoaded = library != null;
                if (!workoutLibraryLoaded)
                    Notification.PostTicker(Utils.Format(Strings.WorkoutLibNotFound), true, true);
                if (workoutLibraryLoaded && DataTransceiver.IsDTOK)
                    Menus.EnableWorkoutMenu();
            });
            ModActivated += () =>
            {
                if (workoutLibraryLoaded)
                    Menus.EnableWorkoutMenu();
            };
            Menus.SetWorkoutSelectedHandler((view, selected) =>
            {
                if (workout != null)
                {
                    pendingWorkout = selected;
                    view.Close();
                    Menus.ConfirmWorkoutFinished(workout);
                    return;
                }
                Menus.SetWorkout(selected);
                view.Close();
                Banner.ShowCountDown(WORKOUT_COUNTDOWN_S, Utils.Format(Strings.CountdownToStartWorkout, WORKOUT_COUNTDOWN_S), () => RunOnNextTick(() => StartWorkout(selected)));
            });
            WorkoutLibrary.Download();
        }

        private void StartWorkout(Workout selected)
        {
            workout = selected;
            selected.OnWorkoutSegmentChanged += Menus.WorkoutSegmentChanged;
            selected.OnWorkoutNote += Menus.WorkoutNoteEvent;
            selected.OnWorkoutFinished += (previous, current) =>
            {
                Menus.WorkoutFinished(previous, current);
                workout = null;
                Log.Information($"Workout {selected.Name} finished");
                if (pendingWorkout != null)
                {
                    Workout next = pendingWorkout;
                    pendingWorkout = null;
                    Menus.SetWorkout(next);
                    Banner.ShowCountDown(WORKOUT_COUNTDOWN_S, Utils.Format(Strings.CountdownToStartWorkout, WORKOUT_COUNTDOWN_S), () => RunOnNextTick(() => StartWorkout(next)));
                }
            };
            Log.Information($"Workout {selected.Name} started");
        }

        partial void TickWorkouts()
        {
            // A workout picked during a running one is dropped when the user keeps the running one.
            if (pendingWorkout != null && !Menus.AnyPopUpVisible)
                pendingWorkout = null;
            if (workout != null && DataTransceiver.IsDTOK)
                workout.Update(DataTransceiver.RidingTime_ms, DataTransceiver.TotalDistance_m, DataTransceiver.Power_w, DataTransceiver.Cadence_rpm, DataTransceiver.HeartRate);
            DataTransceiver.WorkoutTargetPower = workout == null || !workout.Running ? -1 : workout.CurrentTarget.NoTarget ? 0 : workout.CurrentTarget.Power;
        }
    }
}
