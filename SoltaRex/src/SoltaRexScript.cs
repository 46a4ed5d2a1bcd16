// SoltaRexScript: the mod's start. The script host instantiates it; it creates the mod's parts and
// wires every hook that nothing else calls. This file holds the start, the keys and the riding; the
// other SoltaRexScript.*.cs files hold the menus, courses, workouts, activities, multiplayer and logs.
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using SoltaRex.UI;

namespace SoltaRex
{
    /// <summary>
    /// The script class that the host loads. Everything the mod does starts from here.
    /// </summary>
    public partial class SoltaRexScript : Script
    {
        private const int MULTI_GEAR_SHIFT = 3;
        private const float MIN_DRAFTING_FACTOR = 0.65f;
        private const float DRAFT_LANE_WIDTH = 1.5f;
        private const int CAMERA_VIEW_MODES = 5;

        /// <summary>
        /// Rockstar ID of the local player, read once at start.
        /// </summary>
        public static string CurrentPlayerRockstarID { get; private set; }

        private Vehicle bike;
        private readonly Clock clock;
        private float climb;
        private float lastAltitude = float.NaN;
        private int steerCenter = int.MinValue;
        private bool lookingBehind;
        private bool hudVisible = true;
        private int screenshotSequence;
        private readonly ConcurrentQueue<Action> nextTick = new ConcurrentQueue<Action>();
        /// <summary>
        /// Road grade under the bike in percent, measured by the last ride frame.
        /// </summary>
        private float slope;
        /// <summary>
        /// The course library, and the course being ridden (null for none); kept by the courses part.
        /// </summary>
        private Courses.CourseRetriever courseRetriever;
        private Courses.Course course;
        /// <summary>
        /// The selected workout (null for none); kept by the workouts part.
        /// </summary>
        private Workouts.Workout workout;

        public SoltaRexScript()
        {
            SHVDNReflectionAccess.SHVDNAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "ScriptHookVDotNet");
            Log.LogLevel = Config.LogLevel;
            Log.Information($"SoltaRex {Config.ModVersion} starting");
            CurrentPlayerRockstarID = Game.Player.GetRockstarId();

            clock = new Clock(new PointF(0.01f * GTA.UI.Screen.Width, 0.01f * GTA.UI.Screen.Height), new SizeF(0.06f, 0.04f));
            HUD.Hide();
            AddKeyActions();
            InitMenus();
            InitCourses();
            InitWorkouts();
            InitActivities();
            InitMultiplayer();
            InitLogs();

            KeyDown += KeyInputManager.OnKeyBoardKeyDown;
            KeyUp += KeyInputManager.OnKeyBoardKeyUp;
            Tick += OnTick;
            Aborted += OnAborted;
        }

        partial void InitMenus();
        partial void InitCourses();
        partial void InitWorkouts();
        partial void InitActivities();
        partial void InitMultiplayer();
        partial void InitLogs();
        partial void TickMenus();
        partial void TickCourses();
        partial void TickWorkouts();
        partial void TickActivities();
        partial void TickMultiplayer();
        partial void TickLogs();

        /// <summary>
        /// Raised when the mod is activated, deactivated from the menu, and when the script stops.
        /// </summary>
        private event Action ModActivated, ModDeactivated, ScriptStopping;
        /// <summary>
        /// Raised by the courses part once a course is loaded and the rider is at its start, and
        /// when the course is left.
        /// </summary>
        private event Action<Courses.Course> CourseStarted;
        private event Action CourseEnded;

        /// <summary>
        /// Runs an action on the script thread at the next tick; for handlers raised on other threads.
        /// </summary>
        private void RunOnNextTick(Action action)
        {
            nextTick.Enqueue(action);
        }

        private bool Riding => DataTransceiver.IsDTOK && bike != null && bike.Exists() && Game.Player.Character.IsInVehicle(bike);

        /// <summary>
        /// Starts the sensors and puts the rider on the bike.
        /// </summary>
        private void Activate()
        {
            DataTransceiver.Start();
            MountBike();
            if (hudVisible)
                HUD.Show();
            ModActivated?.Invoke();
        }

        private void Deactivate()
        {
            DataTransceiver.Stop();
            HUD.Hide();
            ModDeactivated?.Invoke();
        }

        /// <summary>
        /// Takes the rider, on the bike when riding, to the given place.
        /// </summary>
        private void TeleportRider(Vector3 position, float heading)
        {
            Entity entity = Riding ? (Entity)bike : Game.Player.Character;
            entity.Position = position;
            entity.Heading = heading;
        }

        /// <summary>
        /// The rider becomes Config.SelectedPed on a new Config.SelectedBike.
        /// </summary>
        private void MountBike()
        {
            Game.Player.ChangeModel(new Model(Config.SelectedPed));
            Ped rider = Game.Player.Character;
            Vector3 position = bike != null && bike.Exists() ? bike.Position : rider.Position;
            float heading = bike != null && bike.Exists() ? bike.Heading : rider.Heading;
            bike?.Delete();
            bike = World.CreateVehicle(Config.SelectedBike.Model, position, heading);
            rider.SetIntoVehicle(bike, VehicleSeat.Driver);
            Log.Information($"Riding {Config.SelectedBikeName} as {Config.SelectedPedName}");
        }

        private void AddKeyActions()
        {
            KeyInputManager.AddKeyAction(KeyAction.GearUpKey, p => DataTransceiver.VirtualGearBox.GearUp());
            KeyInputManager.AddKeyAction(KeyAction.GearDownKey, p => DataTransceiver.VirtualGearBox.GearDown());
            KeyInputManager.AddKeyAction(KeyAction.MultiGearUpKey, p => { for (int i = 0; i < MULTI_GEAR_SHIFT; i++) DataTransceiver.VirtualGearBox.GearUp(); });
            KeyInputManager.AddKeyAction(KeyAction.MultiGearDownKey, p => { for (int i = 0; i < MULTI_GEAR_SHIFT; i++) DataTransceiver.VirtualGearBox.GearDown(); });
            KeyInputManager.AddKeyAction(KeyAction.BrakeReleaseKey, p => DataTransceiver.SetBraking(0));
            KeyInputManager.AddKeyAction(KeyAction.ExtraBrakeKey, p => DataTransceiver.SetBraking(Math.Max(p, 1) / (float)Config.BrakingDivisor));
            KeyInputManager.AddKeyAction(KeyAction.ERGToggleKey, p => DataTransceiver.ToggleERG());
            KeyInputManager.AddKeyAction(KeyAction.SteerCenterKey, p => steerCenter = DataTransceiver.SteeringAngle);
            KeyInputManager.AddKeyAction(KeyAction.HUDKey, p => { hudVisible = !hudVisible; if (hudVisible) HUD.Show(); else HUD.Hide(); });
            KeyInputManager.AddKeyAction(KeyAction.DebugKey, p => Debug.Toggle());
            KeyInputManager.AddKeyAction(KeyAction.ScreenshotKey, p => Utils.ScreenShot(activity?.StartDateLocal ?? DateTime.Now, Config.ScreenshotXOffset, ++screenshotSequence));
            KeyInputManager.AddKeyAction(KeyAction.RadioKey, p => { Function.Call(Hash.SKIP_RADIO_FORWARD); GTA.UI.Notification.PostTicker(Utils.Format(Properties.Strings.RadioStationChanged), true, true); });
            KeyInputManager.AddKeyAction(KeyAction.LookBehindKey, p => { lookingBehind = !lookingBehind; GameplayCamera.RelativeHeading = lookingBehind ? 180 : 0; });
            KeyInputManager.AddKeyAction(KeyAction.NextCamKey, p => Function.Call(Hash.SET_FOLLOW_PED_CAM_VIEW_MODE, (Function.Call<int>(Hash.GET_FOLLOW_PED_CAM_VIEW_MODE) + 1) % CAMERA_VIEW_MODES));
            KeyInputManager.AddKeyAction(KeyAction.SelectNextBikeKey, p =>
            {
                var names = Config.AvailableBicycles.Keys.ToList();
                Config.SelectedBikeName = names[(names.IndexOf(Config.SelectedBikeName) + 1) % names.Count];
                if (DataTransceiver.IsDTOK)
                    MountBike();
            });
        }

        private void OnTick(object sender, EventArgs e)
        {
            Timer.Update();
            while (nextTick.TryDequeue(out Action action))
                action();
            KeyInputManager.ExecutePendingTasks(sender, e);

            if (Riding)
                Ride();
            TickCourses();
            TickWorkouts();
            TickActivities();
            TickMultiplayer();
            TickLogs();
            TickMenus();
            if (Config.ShowRTC)
                clock.Draw();
        }

        /// <summary>
        /// One frame of riding: the road and the air go to the sensor hub, its speed and the
        /// steering go to the bike, and the dashboard shows the figures.
        /// </summary>
        private void Ride()
        {
            Vector3 position = bike.Position;
            Vector3 forward = bike.ForwardVector;

            World.GetGroundHeight(position, out float ground);
            World.GetGroundHeight(position + forward * Config.SLOPE_CALCULATION_DISTANCE, out float groundAhead);
            slope = (groundAhead - ground) / Config.SLOPE_CALCULATION_DISTANCE * 100f;

            RaycastResult surface = World.Raycast(position + new Vector3(0, 0, 1), position - new Vector3(0, 0, 20), IntersectFlags.Map, bike);
            MaterialHash material = surface.DidHit ? surface.MaterialHash : MaterialHash.None;

            DataTransceiver.Atmosphere atmosphere = DataTransceiver.AtmosphericCalculation(position.Z);
            Vector3 windDirection = Function.Call<Vector3>(Hash.GET_WIND_DIRECTION);
            float headWind = windDirection == Vector3.Zero ? 0 : -atmosphere.realWindSpeed_kmh * Vector3.Dot(windDirection.Normalized, forward);

            float drafting = DraftingFactor(position, forward);
            DataTransceiver.Update(Game.LastFrameTime, slope, Material.GetMaterialFriction(material), headWind, drafting, position.Z, Material.getMaterialFeelIndex(material));
            if (autoPilotTarget == null)
                bike.ForwardSpeed = DataTransceiver.Speed_ms;
            Menus.SetEnvironmentParameters(slope / 100f, atmosphere.realWindSpeed_kmh, (float)(Math.Atan2(windDirection.Y, windDirection.X) - Math.Atan2(forward.Y, forward.X)));

            if (DataTransceiver.SteeringAngle != Ble.Devices.Services.SterzoService.INVALID_STEERING_ANGLE)
                bike.SteeringAngle = SteeringFromSensor(DataTransceiver.SteeringAngle);

            if (!float.IsNaN(lastAltitude) && position.Z > lastAltitude && DataTransceiver.Speed_ms > 0)
                climb += position.Z - lastAltitude;
            lastAltitude = position.Z;

            HUD.DrawDashboard(new HUD.HUDData
            {
                distance = DataTransceiver.TotalDistance_m,
                time = DataTransceiver.RidingTime_ms,
                speed = DataTransceiver.Speed_ms,
                power = DataTransceiver.Power_w,
                cadence = DataTransceiver.Cadence_rpm,
                heartRate = DataTransceiver.HeartRate,
                draftingFactor = drafting,
                sport = DataTransceiver.Sport,
                gearIndex = DataTransceiver.VirtualGearBox.GearIndex,
                climb = (int)climb,
                braking = DataTransceiver.VirtualGearBox.BrakesApplied,
                autogear = DataTransceiver.VirtualGearBox.CurrentGearingType == VirtualGearBox.GearingType.Auto
            });
        }

        /// <summary>
        /// Air resistance factor from the closest rider ahead in the same lane: 1 without draft,
        /// down to MIN_DRAFTING_FACTOR right behind a wheel.
        /// </summary>
        private float DraftingFactor(Vector3 position, Vector3 forward)
        {
            float closest = float.MaxValue;
            foreach (Vehicle other in World.GetNearbyVehicles(position, Config.MAX_DRAFT_DISTANCE))
            {
                Vector3 offset = other.Position - position;
                float ahead = Vector3.Dot(offset, forward);
                float aside = (offset - forward * ahead).Length();
                if (other != bike && ahead > 0 && aside < DRAFT_LANE_WIDTH)
                    closest = Math.Min(closest, ahead);
            }
            return closest > Config.MAX_DRAFT_DISTANCE ? 1f : 1f - (1f - MIN_DRAFTING_FACTOR) * (1f - closest / Config.MAX_DRAFT_DISTANCE);
        }

        /// <summary>
        /// Bike steering angle in degrees from the sensor's 0.1 degree reading, through the ini
        /// calibration "min,center,max,sign" and the fine steering factor.
        /// </summary>
        private float SteeringFromSensor(int raw)
        {
            string[] calibration = Config.SteerCalibration.Split(',');
            if (steerCenter == int.MinValue)
                steerCenter = int.Parse(calibration[1]);
            float min = float.Parse(calibration[0]), max = float.Parse(calibration[2]), sign = float.Parse(calibration[3]);
            float angle = Math.Max(min, Math.Min(max, raw - steerCenter)) / 10f * sign * Config.FineSteeringValue;
            return Math.Max(-Config.SelectedBike.MaxSteeringAngle, Math.Min(Config.SelectedBike.MaxSteeringAngle, angle));
        }

        private void OnAborted(object sender, EventArgs e)
        {
            ScriptStopping?.Invoke();
            DataTransceiver.Stop();
            Log.Information("SoltaRex stopped");
            Log.Close();
        }
    }
}
