// SoltaRexScript, activities: an activity starts when the rider starts to ride with
// the mod active; "Save activity" ends it, writes its FIT file, sends the telemetry and opens the summary.
// Screenshots are taken every ScreenshotIntervalKm, and the Strava link is checked at start.
using GTA.UI;
using SoltaRex.Network;
using SoltaRex.Properties;
using SoltaRex.UI;

namespace SoltaRex
{
    public partial class SoltaRexScript
    {
        /// <summary>
        /// The activity being recorded, null until the rider starts to ride.
        /// </summary>
        private Activity activity;
        private float nextScreenshotDistance;

        partial void InitActivities()
        {
            Menus.SetSaveActivityHandler((sender, args) =>
            {
                // A workout still running is ended (or kept) first; the next pick saves.
                if (workout != null && workout.Running)
                    Menus.ConfirmWorkoutFinished(workout);
                else
                    SaveActivity();
            });
            _ = StravaAPI.CheckConnection();
        }

        partial void TickActivities()
        {
            if (!Riding)
                return;
            if (activity == null && DataTransceiver.Speed_ms > 0)
            {
                activity = Multiplayer.CurrentActivity = new Activity(DataTransceiver.Sport, workout);
                nextScreenshotDistance = DataTransceiver.TotalDistance_m + Config.ScreenshotIntervalKm * 1000;
                Log.Information($"Activity started: {activity.ActivityFilePath}");
            }
            if (activity == null)
                return;
            if (activity.Workout == null)
                activity.Workout = workout;
            activity.Update(bike.Position);
            if (Config.ScreenshotIntervalKm > 0 && DataTransceiver.TotalDistance_m >= nextScreenshotDistance)
            {
                nextScreenshotDistance += Config.ScreenshotIntervalKm * 1000;
                Utils.ScreenShot(activity.StartDateLocal, Config.ScreenshotXOffset, ++screenshotSequence);
            }
        }

        /// <summary>
        /// Ends the activity, writes its file, reports it and shows its summary.
        /// </summary>
        private void SaveActivity()
        {
            Activity ended = activity;
            activity = Multiplayer.CurrentActivity = null;
            bool saved = ended != null && ended.End();
            Notification.PostTicker(Utils.Format(saved ? Strings.ActivitySaved : Strings.ActivityNotSaved), true, true);
            if (!saved)
                return;
            if (Config.TelemetryReporting)
                Telemetry.SendData((int)ended.TotalDistance, (int)(ended.TotalMovingTime / 1000));
            Menus.SetCurrentActivityAndOpenSummary(ended);
        }
    }
}
