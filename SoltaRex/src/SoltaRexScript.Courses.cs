// SoltaRexScript, courses: the course library comes from the course server into
// a folder beside the settings, the course screen's choice is loaded and ridden from waypoint to
// waypoint to its laps and finish, the destination key sets a random destination, and the autopilot
// rides the bike to the GPS waypoint.
using System.IO;
using GTA;
using GTA.Math;
using GTA.UI;
using SoltaRex.Network;
using SoltaRex.Properties;
using SoltaRex.UI;

namespace SoltaRex
{
    public partial class SoltaRexScript
    {
        private const float AUTOPILOT_ARRIVAL_RADIUS = 5f;
        private const VehicleDrivingFlags OBSTACLE_AVOIDANCE = VehicleDrivingFlags.AvoidVehicles | VehicleDrivingFlags.AvoidEmptyVehicles | VehicleDrivingFlags.AvoidObjects;

        /// <summary>
        /// Where the autopilot drives the rider; null while it does not drive.
        /// </summary>
        private Vector3? autoPilotTarget;

        partial void InitCourses()
        {
            string coursesPath = Config.UserSettingsPath + "Courses/";
            Directory.CreateDirectory(coursesPath);
            courseRetriever = new Courses.CourseRetriever(coursesPath, Config.CourseLibraryURL);
            courseRetriever.OnLoadLib += library => RunOnNextTick(() =>
            {
                if (library != null)
                    Menus.SetCourseList(library);
                else
                    Notification.PostTicker(Utils.Format(Strings.CourseLibNotFound), true, true);
            });
            courseRetriever.OnLoadCourse += loaded => RunOnNextTick(() => StartCourse(loaded));
            courseRetriever.OnLoadCourseFailed += info => RunOnNextTick(() => Notification.PostTicker(Utils.Format(Strings.FailToLoadCourse), true, true));
            Menus.SetCourseRetriever(courseRetriever);
            Menus.SetCourseSelectedHandler((view, info) =>
            {
                view.Close();
                if (info != null)
                    courseRetriever.LoadCourse(info);
                else
                {
                    EndCourse();
                    Notification.PostTicker(Utils.Format(Strings.ClearCourseSelected), true, true);
                }
            });

            KeyInputManager.AddKeyAction(KeyAction.AutoPilotKey, p => Menus.AutoPilot = !Menus.AutoPilot);
            KeyInputManager.AddKeyAction(KeyAction.DestinationKey, p =>
            {
                Courses.CourseRetriever.DestinationInfo destination = courseRetriever.getRandomDestination();
                if (destination != null)
                {
                    World.WaypointPosition = destination.toVector3();
                    Log.Information($"Destination {destination.Name}");
                    Notification.PostTicker(Utils.Format(Strings.RandomDestination), true, true);
                }
            });
            ScriptStopping += EndCourse;
            courseRetriever.DownloadCourseLib();
        }

        /// <summary>
        /// Leaves the current course, starts the loaded one and takes the rider to its start.
        /// </summary>
        private void StartCourse(Courses.Course loaded)
        {
            EndCourse();
            course = loaded;
            course.OnCourseCompleted += (name, loop, lap, lapData) =>
                Notification.PostTicker(loop ? Utils.Format(Strings.LapCompleted, lap) : Utils.Format(Strings.CourseCompleted), true, true);
            course.InitializeCourse();
            Vector3 start = course.GetStartPoint();
            TeleportRider(start, (course.GetCurrentWaypoint() - start).ToHeading());
            Multiplayer.CurrentCourse = course;
            Menus.SetSelectedCourseName(course.Name);
            Log.Information($"Course {course.Name} started at {start}, loop {course.Loop}, reverse {course.Reverse}");
            Notification.PostTicker(Utils.Format(Strings.SucceedToLoadCourse), true, true);
            CourseStarted?.Invoke(course);
        }

        private void EndCourse()
        {
            if (course == null)
                return;
            Log.Information($"Course {course.Name} left");
            course.Deinitialize();
            Multiplayer.CurrentCourse = null;
            Menus.SetSelectedCourseName("");
            CourseEnded?.Invoke();
            // After the local bots have sent their retirement from it, no rider keeps the course.
            RemotePlayers.ClearCourse(course);
            course = null;
        }

        partial void TickCourses()
        {
            if (course != null)
            {
                Ped rider = Game.Player.Character;
                // The lap is checked first: on a loop the start can lie within the range of the
                // first waypoint, which becomes the target again once the last one is passed.
                course.CheckCompleted(rider.Position, rider.Speed);
                if (course.IsCloseToCurrentWaypoint(rider.Position, rider.Speed))
                {
                    Log.Information($"Waypoint {course.CurrentWaypointIndex} of {course.Name} passed");
                    course.GoNextWaypoint();
                }
                course.RenderNearbyProps(rider.Position);
            }
            AutoPilot();
        }

        /// <summary>
        /// While the autopilot is on, the rider's ped drives the bike to the GPS waypoint at the
        /// speed from the sensors.
        /// </summary>
        private void AutoPilot()
        {
            Ped rider = Game.Player.Character;
            bool driving = Menus.AutoPilot && Riding && Game.IsWaypointActive;
            if (driving && (World.WaypointPosition != autoPilotTarget || !SubTaskUtils.IsSubTaskActive(rider, SubTaskUtils.SubTask.CTaskControlVehicle)))
            {
                autoPilotTarget = World.WaypointPosition;
                rider.Task.DriveTo(bike, World.WaypointPosition, DataTransceiver.Speed_ms,
                    Menus.AvoidObstacles ? Utils.CustomDrivingStyle : Utils.CustomDrivingStyle & ~OBSTACLE_AVOIDANCE, AUTOPILOT_ARRIVAL_RADIUS);
            }
            else if (!driving && autoPilotTarget != null)
            {
                autoPilotTarget = null;
                rider.Task.ClearAll();
            }
            if (driving)
                rider.DrivingSpeed = DataTransceiver.Speed_ms;
        }
    }
}
