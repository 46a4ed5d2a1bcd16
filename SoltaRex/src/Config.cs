/*
 * Loads the mod's settings from an INI file under the user's Documents folder and exposes them as
 * typed static properties. On first use of the class, the static constructor calls readConfig.
 * readConfig creates the data folders and opens the file. It then rebuilds an unversioned file
 * from defaults, or migrates an older versioned one step by step. Every getter reads the loaded
 * ScriptSettings on each access. Every setter writes its value and saves the whole file at once.
 * Fixed tables of bikes, peds and weather friction factors sit beside the settings and are chosen
 * by names stored in the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;

using GTA;
using GTA.UI;

using SoltaRex.Courses;

namespace SoltaRex
{
    /// <summary>
    /// All state is static and shared by every caller. The static constructor runs readConfig on
    /// the first access to any non-const member, so that first access may create folders and
    /// rewrite the settings file. Reading a const does not trigger it, because consts are compiled
    /// into the caller.
    /// </summary>
    public static class Config
    {
        public const float SMOOTH_FACTOR = 0.02f;	// maximum physics dT allowed
        public const float SLOPE_CALCULATION_DISTANCE = 2f; // meters from front wheel to calc inclination
        public const float SLOPE_ANTICIPATION = 1f; // meters from front wheel for supension anticipation
        public const int MAX_DRAFT_DISTANCE = 10; // meters
        public const int MAX_OVER_STEERING_MS = 2500; // milliseconds
        /// <summary>
        /// Zero also marks a file that has no ConfigVersion key, or no file at all. readConfig
        /// treats that case as a full rebuild from defaults, not as a migration.
        /// </summary>
        private const int DEFAULT_CONFIG_VERSION = 0;
        /// <summary>
        /// Computed from the assembly version in the static constructor, so it cannot be const.
        /// readConfig compares the stored ConfigVersion against it to choose between rebuilding,
        /// migrating or doing nothing.
        /// </summary>
        public static int CURRENT_CONFIG_VERSION;

        /* Default Values */
        private const string DEFAULT_BASE_URL = "https://www.ridemod.example/files";
        /// <summary>
        /// The library URLs below are written to the file URL-encoded and decoded again by their
        /// getters, so a hand-edited value may be stored either encoded or plain.
        /// </summary>
        private const string DEFAULT_COURSE_LIBRARY_URL = DEFAULT_BASE_URL + "/courses/";
        private const string DEFAULT_WORKOUT_LIBRARY_URL = DEFAULT_BASE_URL + "/workouts/";
        private const string DEFAULT_VERSION_FILE_URL = DEFAULT_BASE_URL + "/LastSoftwareVersions.txt";
        private const string DEFAULT_LOG_SERVER_URL = "https://www.logserver.example/wp-json/cyclelogs/v1/receive_logs";
        private const string DEFAULT_MULTIPLAYER_SERVER_URL = "multiplayer.ridemod.example:4499";
        private const string DEFAULT_STRAVA_URL = "https://www.strava.com";
        private const string DEFAULT_TELEMETRY_URL = "https://telemetry.example/api/LogTelemetryData";
        /// <summary>
        /// Must stay a key of AvailableBicycles, because SelectedBike indexes the table with it
        /// directly when the stored name is unknown.
        /// </summary>
        private const string DEFAULT_BIKE = "Road";
        /// <summary>
        /// Must stay a key of AvailablePeds, because SelectedPed indexes the table with it directly
        /// as its fallback.
        /// </summary>
        private const string DEFAULT_PED = "Michael";
        public const float DEFAULT_SLOPE_SCALE = 0.5f;
        /// <summary>
        /// Accepted difficulties are 0 to 100, plus the special value below. Both the
        /// TrainerDifficulty setter and the startup check in readConfig enforce this.
        /// </summary>
        public const byte DEFAULT_TRAINER_DIFFICULTY = 100;
        public const byte TRAINER_CONTROL_DISABLED_DIFFICULTY = 255; // Disable Trainer control (Virtual brake and gears)
        private const float DEFAULT_FINE_STEERING = 0.7f;
        private const string DEFAULT_WPT_COLOR = "FFADFF2F";
        private const float DEFAULT_WPT_RADIUS = 20;
        /// <summary>
        /// Not const because PointF is a struct. It is assigned in the static constructor before
        /// readConfig runs, since readConfig writes it into a fresh file. X holds the latitude and
        /// Y the longitude, as the keys used by InitialGPSPoint show.
        /// </summary>
        public static PointF DEFAULT_INITIAL_GPS_POINT;
        public const float DEFAULT_USER_FTP = 100; // watts
        public const byte DEFAULT_USER_HRMAX = 150; // bpm
        /// <summary>
        /// Only the UserWeight, UserFTP and UserHRMax setters check these bounds. The getters
        /// return whatever the file holds, including hand-edited values outside the range.
        /// </summary>
        public const float DEFAULT_USER_WEIGHT = 75;
        public const float MAX_USER_WEIGHT = 150;
        public const float MIN_USER_WEIGHT = 40;
        public const float MAX_USER_FTP = 500;
        public const float MIN_USER_FTP = 50;
        public const byte MAX_USER_HRMAX = 220;
        public const byte MIN_USER_HRMAX = 50;
        public const int DEFAULT_SCREENSHOT_INTERVAL_KM = 5;
        /// <summary>
        /// Both values are passed to callers as raw strings, and this class does not parse them.
        /// </summary>
        public const string DEFAULT_CARS_FOR_BIKES = "50,NORMAL";
        public const string DEFAULT_CHEERING_CROWDS = "True, 6, 50";
        /// <summary>
        /// Each key setting is a comma-separated list of bindings, returned unparsed by
        /// GetKeyByActionName. Spacing around the commas varies between defaults (see the HUD and
        /// LookBehind keys), so whatever parses them has to accept spaces on either side of a
        /// comma.
        /// </summary>
        private const string DEFAULT_MENU_KEY = "F5, ZP_Left_On, ZR_Left_On, WH_Left_Down(L)";
        private const string DEFAULT_MENU_SELECT_KEY = "ZP_A, ZR_A, WH_Right_Up";
        private const string DEFAULT_MENU_CANCEL_KEY = "Escape, ZP_B, ZR_B, WH_Right_Down";
        private const string DEFAULT_MENU_UP_KEY = "ZP_UpArrow, ZR_UpArrow, WH_Left_Up";
        private const string DEFAULT_MENU_DOWN_KEY = "ZP_DownArrow, ZR_DownArrow, WH_Left_Down";
        private const string DEFAULT_MENU_RIGHT_KEY = "ZP_RightArrow, ZR_RightArrow, WH_Left_Shift_Up(L)";
        private const string DEFAULT_MENU_LEFT_KEY = "ZP_LeftArrow, ZR_LeftArrow, WH_Left_Shift_Down(L)";
        private const string DEFAULT_DIALOG_OK_KEY = "ZP_A, ZR_A, WH_Right_Up";
        private const string DEFAULT_DIALOG_CANCEL_KEY = "Escape, ZP_B, ZR_B, WH_Right_Down";
        private const string DEFAULT_DEBUG_KEY = "F11";
        private const string DEFAULT_SCREENSHOT_KEY = "NumPad0, ZP_Y(L), ZR_Y(L), WH_Right_Up(L)";
        private const string DEFAULT_AUTOPILOT_KEY = "NumPad1, ZP_Y(U), ZR_Y(U), WH_Right_Down(L)";
        private const string DEFAULT_RADIO_KEY = "NumPad8, ZP_Z(L), ZR_Z(L)";
        private const string DEFAULT_HUD_KEY = "NumPad3 , ZP_Z(U), ZR_Z(U)";
        private const string DEFAULT_DESTINATION_KEY = "NumPad2, ZP_B, ZR_B, WH_Left_Up(L)";
        private const string DEFAULT_STEER_CENTER_KEY = "NumPad4(U), NumPad6(U), ZP_Left_Joy(U), ZP_Right_Joy(U), ZR_Left_Joy(U), ZR_Right_Joy(U), WH_Right(U), WH_Left(U)";
        private const string DEFAULT_ERG_TOGGLE_KEY = "NumPad5, ZP_Right_Shift(L), ZR_Right_Shift_Up(L), ZR_Left_Shift_Up(L)";
        private const string DEFAULT_LOOK_BEHIND_KEY = "ZP_Right_Joy(D),ZP_Right_Joy(U),ZR_Right_Joy(D),ZR_Right_Joy(U)";
        private const string DEFAULT_NEXT_CAM_KEY = "ZP_DownArrow, ZR_DownArrow";
        private const string DEFAULT_GEAR_UP_KEY = "NumPad9(U), ZP_Right_Shift(U), ZR_Right_Shift_Down(U), ZC_Right_Shift(U)";
        private const string DEFAULT_GEAR_DOWN_KEY = "NumPad7(U), ZP_Left_Shift(U), ZR_Right_Shift_Up(U), ZC_Left_Shift(U)";
        private const string DEFAULT_BRAKE_RELEASE_KEY = "ZP_Right_Brake(U), ZP_Left_Brake(U), ZR_Right_Joy(U), ZR_Left_Joy(U) , ZP_Left_Joy(U)";
        private const string DEFAULT_EXTRA_BRAKE_KEY = "ZP_Left_Joy(D), ZR_Left_Joy(D)";
        private const string DEFAULT_MULTI_GEAR_DOWN_KEY = "ZP_Left_Shift(L), ZR_Left_Shift_Down(U), ZC_Left_Shift(L)";
        private const string DEFAULT_MULTI_GEAR_UP_KEY = "ZR_Left_Shift_Up(U), ZC_Right_Shift(L)";
        private const string DEFAULT_SELECT_NEXT_BIKE_KEY = "ZR_UpArrow, WH_Left_Shift_Up(L)";
        private const string DEFAULT_CHAT_KEY = "MpTextChatAll";
        /// <summary>
        /// Three comma-separated entries. readConfig restores this default whenever the stored
        /// definition splits into more than MAX_BOT_COUNT entries.
        /// </summary>
        private const string DEFAULT_BOT_DEFINITION = "1,0,0";
        /// <summary>
        /// Passed unparsed to the VirtualGearBox constructor: a leading "None" entry followed by 24
        /// ratios.
        /// </summary>
        private const string DEFAULT_VIRTUAL_GEARS_STRING = "None, 0.75, 0.87, 0.99, 1.11, 1.23, 1.38, 1.53, 1.68, 1.86, 2.04, 2.22, 2.40, 2.61, 2.82, 3.03, 3.24, 3.49, 3.74, 3.99, 4.24, 4.54, 4.84, 5.14, 5.49";
        /// <summary>
        /// Upper limit on the number of comma-separated entries in BotDefinition, checked once at
        /// startup by readConfig.
        /// </summary>
        private const int MAX_BOT_COUNT = 10;
        private const ushort DEFAULT_LOG_LEVEL = 3;
        /// <summary>
        /// BrakingDivisor only accepts stored values from 1 to 19 and falls back to this default
        /// otherwise.
        /// </summary>
        private const byte DEFAULT_BRAKING_DIVISOR = 6;
        private const byte DEFAULT_DEFENSIVE_LEVEL = 1;
        /* END Default values */

        private static ScriptSettings _settings;
        /// <summary>
        /// Cache for VirtualGears. It is built from the file on the first read and replaced only by
        /// the setter.
        /// </summary>
        private static VirtualGearBox _gearBox;
        /// <summary>
        /// These paths are filled by readConfig. Each one ends in a slash so that file names can be
        /// appended directly.
        /// </summary>
        public static string UserDataPath;
        public static string UserSettingsPath;
        public static string UserActivitiesPath;
        public static string UserWorkoutsPath;
        public static string UserLogsPath;
        /// <summary>
        /// Read from the executing assembly in the static constructor and used to derive
        /// CURRENT_CONFIG_VERSION.
        /// </summary>
        public static Version ModVersion;

        /// <summary>
        /// Physical parameters of one selectable bike, held as plain public fields that callers
        /// read directly.
        /// </summary>
        public class Bicycle
        {
            public Model Model;
            public float Mass;
            public float FrontalArea;
            public float DragCoeff;
            public float GripFactor;
            public float WheelBase_m;
            public float StaticFrictionCoefficient;
            public float MaxSteeringAngle;
            public float ZCenterMass;

            /// <summary>
            /// Arguments map to fields in declaration order: model, mass, frontal area, drag
            /// coefficient, grip, wheelbase, static friction, maximum steering angle and
            /// centre-of-mass height. Entries in AvailableBicycles must follow the same order.
            /// </summary>
            public Bicycle(Model m, float s, float f, float d, float g, float w, float fc, float a ,float zcm)
            {
                this.Model = m;
                this.Mass = s;
                this.FrontalArea = f;
                this.DragCoeff = d;
                this.GripFactor = g;
                this.WheelBase_m = w;
                this.StaticFrictionCoefficient = fc;
                this.MaxSteeringAngle = a;
                this.ZCenterMass = zcm;
            }
        }

        /// <summary>
        /// Maps the name stored in main/SelectedBike to its parameters. For example, the
        /// DEFAULT_BIKE entry uses the TRIBIKE model with a mass of 6.9. Removing the DEFAULT_BIKE
        /// entry would make SelectedBike throw whenever the stored name is unknown.
        /// </summary>
        public static Dictionary<string, Bicycle> AvailableBicycles = new Dictionary<string, Bicycle>
        {
            { "Mountain", new Bicycle(new Model("SCORCHER"), 12.5f, 0.51f, 1.2f, 0.4f, 1.4f, 1.3f, 34f, -1.0f) },
            { DEFAULT_BIKE, new Bicycle(new Model("TRIBIKE"), 6.9f, 0.4f, 0.89f, 0.1f, 0.95f, 0.85f, 37f, -0.35f ) },
            { "Gravel", new Bicycle(new Model("TRIBIKE2"), 9f, 0.45f, 0.9f, 0.2f, 1.1f, 1.1f, 23f, -0.6f) },
            { "Tribike", new Bicycle(new Model("TRIBIKE3"), 8f, 0.37f, 0.88f, 0.1f, 1.2f, 0.7f, 23f, -0.24f) },
            { "Fixie", new Bicycle(new Model("FIXTER"), 10f, 0.47f, 0.95f, 0.2f, 1.1f, 0.7f, 37f, -0.35f) },
            { "Commuter", new Bicycle(new Model("CRUISER"), 15f, 0.55f, 1.15f, 0.3f, 1.3f, 0.9f, 37f, -0.4f) },
            { "BMX", new Bicycle(new Model("BMX"), 5f, 0.6f, 1.2f, 0.4f, 1.0f, 1.1f, 37f, -1.0f) }
        };

        /// <summary>
        /// Friction multipliers for wet, snowy or foggy weather. For example, Blizzard gives 0.4.
        /// Any weather not listed gets 1.0 from WeatherFrictionModifier.
        /// </summary>
        private static Dictionary<Weather, float> staticFrictionModifier = new Dictionary<Weather, float>
        {
            {Weather.Raining, 0.7f},
            {Weather.ThunderStorm, 0.7f},
            {Weather.Snowing, 0.5f},
            {Weather.Snowlight, 0.6f},
            { Weather.Blizzard, 0.4f },
            { Weather.Christmas, 0.6f },
            { Weather.Clearing, 0.9f },
            { Weather.Foggy, 0.9f },
        };
        /// <summary>
        /// Stores any string without checking it against AvailableBicycles. The setter saves the
        /// file straight away.
        /// </summary>
        public static string SelectedBikeName
        {
            get
            {
                return _settings.GetValue<string>("main", "SelectedBike", DEFAULT_BIKE);
            }
            set
            {
                _settings.SetValue("main", "SelectedBike", value);
                _settings.Save();
            }
        }
        /// <summary>
        /// An unknown stored name falls back to the default bike without correcting the file. For
        /// example, a stored "Tandem" returns the DEFAULT_BIKE entry on every read, and the file
        /// still says "Tandem".
        /// </summary>
        public static Bicycle SelectedBike
        {
            get
            {
                if (AvailableBicycles.ContainsKey(SelectedBikeName))
                {
                    return AvailableBicycles[SelectedBikeName];
                }
                else
                {
                    return AvailableBicycles[DEFAULT_BIKE];
                }
            }
        }

        /// <summary>
        /// Keyed by the name stored in user/SelectedPed. The negative literals need unchecked,
        /// because converting a negative constant to this enum type is otherwise a compile-time
        /// error.
        /// </summary>
        public static Dictionary<string, PedHash> AvailablePeds = new Dictionary<string, PedHash>
        {
            { DEFAULT_PED, PedHash.Michael },
            { "Franklin", PedHash.Franklin },
            { "Trevor", PedHash.Trevor },
            { "Albert", (PedHash)755956971 },
            { "Robert", unchecked((PedHash)(-37334073)) },
            { "Daniel", unchecked((PedHash)(-178150202)) },
            { "Chad", (PedHash)623927022 },
            { "Timoty", unchecked((PedHash)(-2076336881)) },
            { "Karen", unchecked((PedHash)(-173013091)) },
            { "Stacy", (PedHash)1165780219 },
            { "Diane", (PedHash)331645324 },
            { "Sarah", unchecked((PedHash)(-951490775)) },
            { "Lily", unchecked((PedHash)(-1004861906)) },
            { "Serena", (PedHash)1426880966 },
            { "Maryann", unchecked((PedHash)(-1552967674)) },
            { "Chimp", (PedHash)2114741418 }
        };

        /// <summary>
        /// Kept in the [user] section, unlike SelectedBike, which lives in [main]. Any string is
        /// accepted and saved at once.
        /// </summary>
        public static string SelectedPedName
        {
            get
            {
                return _settings.GetValue<string>("user", "SelectedPed", DEFAULT_PED);
            }
            set
            {
                _settings.SetValue("user", "SelectedPed", value);
                _settings.Save();
            }
        }

        /// <summary>
        /// Same fallback as SelectedBike: an unknown stored name yields the DEFAULT_PED entry, and
        /// the file is left unchanged.
        /// </summary>
        public static PedHash SelectedPed
        {
            get
            {
                if (AvailablePeds.ContainsKey(SelectedPedName))
                {
                    return AvailablePeds[SelectedPedName];
                }
                else
                {
                    return AvailablePeds[DEFAULT_PED];
                }
            }
        }
        /// <summary>
        /// Taken from the game's own measurement setting on each read, never from the settings
        /// file.
        /// </summary>
        public static bool Imperial { get { return Game.MeasurementSystem == MeasurementSystem.Imperial; } }

        /// <summary>
        /// The setter replaces an out-of-range value with the default and does not reject it. The
        /// bounds are inclusive. For example, 30 is stored as 75, while 40 and 150 are stored as
        /// given.
        /// </summary>
        public static float UserWeight
        {
            get
            {
                return _settings.GetValue<float>("user", "UserWeightKg", DEFAULT_USER_WEIGHT);
            }
            set
            {
                if (value < MIN_USER_WEIGHT || value > MAX_USER_WEIGHT)
                {
                    value = DEFAULT_USER_WEIGHT;
                }
                _settings.SetValue("user", "UserWeightKg", value);
                _settings.Save();
            }
        }
        /// <summary>
        /// An out-of-range value is stored as the default. For example, 600 becomes 100, and 50 and
        /// 500 are kept.
        /// </summary>
        public static float UserFTP
        {
            get
            {
                    return _settings.GetValue<float>("user", "UserFTP", DEFAULT_USER_FTP);
            }
            set
            {
                if (value < MIN_USER_FTP || value > MAX_USER_FTP)
                {
                    value = DEFAULT_USER_FTP;
                }
                _settings.SetValue("user", "UserFTP", value);
                _settings.Save();
            }
        }
        /// <summary>
        /// Stored as a byte. An out-of-range value is stored as the default. For example, 230
        /// becomes 150, and 49 also becomes 150.
        /// </summary>
        public static byte UserHRMax
        {
            get
            {
                return _settings.GetValue<byte>("user", "UserHRMax", DEFAULT_USER_HRMAX);
            }
            set
            {
                if (value < MIN_USER_HRMAX || value > MAX_USER_HRMAX)
                {
                    value = DEFAULT_USER_HRMAX;
                }
                _settings.SetValue("user", "UserHRMax", value);
                _settings.Save();
            }
        }
        /// <summary>
        /// Defaults to true when the key is missing. The setter saves the file immediately.
        /// </summary>
        public static bool ActivateRoadFeel
        {
            get { return _settings.GetValue<bool>("devices", "RoadFeel", true); }
            set
            {
                _settings.SetValue("devices", "RoadFeel", value);
                _settings.Save();
            }
        }
        public static bool MenuAutoOpen
        {
            get { return _settings.GetValue<bool>("main", "MenuAutoOpen", true); }
            set
            {
                _settings.SetValue("main", "MenuAutoOpen", value);
                _settings.Save();
            }
        }
        /// <summary>
        /// Read-only here. The raw string is parsed by callers, and a fresh file holds
        /// DEFAULT_CARS_FOR_BIKES.
        /// </summary>
        public static string ChangeCarsForBikes
        {
            get { return _settings.GetValue<string>("main", "ChangeCarsForBikes", DEFAULT_CARS_FOR_BIKES); }
        }

        public static string CheeringCrowds
        {
            get { return _settings.GetValue<string>("main", "CheeringCrowds", DEFAULT_CHEERING_CROWDS); }
        }

        /// <summary>
        /// Decoding a value that contains no '%' or '+' leaves it unchanged. This is why the plain
        /// and the encoded forms of these URLs both read back correctly.
        /// </summary>
        public static string CourseLibraryURL
        {
            get { return WebUtility.UrlDecode(_settings.GetValue<string>("network", "CourseLibraryURL", DEFAULT_COURSE_LIBRARY_URL)); }
        }

		/// <summary>
		/// A fresh file stores this host:port value without encoding it. Decoding leaves it
		/// unchanged because it contains no '%' or '+'.
		/// </summary>
		public static string MultiplayerServerURL
		{
			get { return WebUtility.UrlDecode(_settings.GetValue<string>("network", "MultiplayerServerURL", DEFAULT_MULTIPLAYER_SERVER_URL)); }
		}

		public static string WorkoutLibraryURL
        {
            get { return WebUtility.UrlDecode(_settings.GetValue<string>("network", "WorkoutLibraryURL", DEFAULT_WORKOUT_LIBRARY_URL)); }
        }
        public static string StravaURL
        {
            get { return WebUtility.UrlDecode(_settings.GetValue<string>("network", "StravaURL", DEFAULT_STRAVA_URL)); }
        }
        public static string TelemetryURL
        {
            get { return WebUtility.UrlDecode(_settings.GetValue<string>("network", "TelemetryURL", DEFAULT_TELEMETRY_URL)); }
        }
        /// <summary>
        /// The linked Strava account's tokens, kept in [strava]; empty when no account is linked.
        /// </summary>
        public static string StravaAccessToken { get { return _settings.GetValue<string>("strava", "AccessToken", ""); } }
        public static string StravaRefreshToken { get { return _settings.GetValue<string>("strava", "RefreshToken", ""); } }
        /// <summary>
        /// Unix time, in seconds, at which the access token expires.
        /// </summary>
        public static long StravaTokenExpiresAt { get { return _settings.GetValue<long>("strava", "ExpiresAt", 0); } }
        /// <summary>
        /// Keeps the tokens of the linked Strava account.
        /// </summary>
        public static void SetStravaTokens(string accessToken, string refreshToken, long expiresAt)
        {
            // All three keys are set in memory before a single Save, so one write to disk carries
            // the token pair and its expiry together.
            _settings.SetValue("strava", "AccessToken", accessToken);
            _settings.SetValue("strava", "RefreshToken", refreshToken);
            _settings.SetValue("strava", "ExpiresAt", expiresAt);
            _settings.Save();
        }
        /// <summary>
        /// Decoded like the other network URLs. A missing key yields the decoded default.
        /// </summary>
        public static string VersionFileURL
        {
            get { return WebUtility.UrlDecode(_settings.GetValue<string>("network", "VersionFileURL", DEFAULT_VERSION_FILE_URL)); }
        }
        public static string LogServerURL
        {
            get { return WebUtility.UrlDecode(_settings.GetValue<string>("network", "LogServerURL", DEFAULT_LOG_SERVER_URL)); }
        }
        /// <summary>
        /// Builds a point from the same two keys and defaults as the two getters below: X is the
        /// latitude and Y is the longitude.
        /// </summary>
        public static PointF InitialGPSPoint { get { return new PointF(_settings.GetValue<float>("main", "InitialGPSPointLat", DEFAULT_INITIAL_GPS_POINT.X), _settings.GetValue<float>("main", "InitialGPSPointLong", DEFAULT_INITIAL_GPS_POINT.Y)); } }
        public static float InitialGPSPointLat { get { return _settings.GetValue<float>("main", "InitialGPSPointLat", DEFAULT_INITIAL_GPS_POINT.X); } }
        public static float InitialGPSPointLong { get { return _settings.GetValue<float>("main", "InitialGPSPointLong", DEFAULT_INITIAL_GPS_POINT.Y); } }
        /// <summary>
        /// Neither screenshot value is range-checked, so zero or negative numbers from a
        /// hand-edited file pass through unchanged.
        /// </summary>
        public static int ScreenshotXOffset { get { return _settings.GetValue<int>("main", "ScreenshotXOffset", 0); } }
        public static int ScreenshotIntervalKm { get { return _settings.GetValue<int>("main", "ScreenshotIntervalKm", DEFAULT_SCREENSHOT_INTERVAL_KM); } }
        public static bool TelemetryReporting { get { return _settings.GetValue<bool>("network", "TelemetryReporting", true); } }
        public static bool ShowRTC { get { return _settings.GetValue<bool>("main", "ShowRTC", true); } }
        /// <summary>
        /// Returned raw. The default is four comma-separated numbers, and the same string is
        /// written by readConfig and by migrations below 50 and 74.
        /// </summary>
        public static string SteerCalibration { get { return _settings.GetValue<string>("devices", "STEERCalibration", "-350,0,350,1"); } }
        public static string BotDefinition { get { return _settings.GetValue<string>("main", "BotDefinition", DEFAULT_BOT_DEFINITION); } }
        /// <summary>
        /// The getter does not validate. readConfig has already clamped the stored value at
        /// startup.
        /// </summary>
        public static byte TrainerDifficulty
        {
            get { return _settings.GetValue<byte>("devices", "TrainerDifficulty", DEFAULT_TRAINER_DIFFICULTY); }
            set
            {
                // A byte cannot be negative, so the setter in effect keeps 0 to 100 and 255. For
                // example, 150 is stored as DEFAULT_TRAINER_DIFFICULTY, which is 100.
                if ((value < 0 || value > 100) && value != TRAINER_CONTROL_DISABLED_DIFFICULTY) value = DEFAULT_TRAINER_DIFFICULTY;
                _settings.SetValue("devices", "TrainerDifficulty", value);
                _settings.Save();
            }
        }

        /// <summary>
        /// Builds a new PowerCurvePoly on every read, so the file is parsed each time. A malformed
        /// string yields a curve whose fields are all zero.
        /// </summary>
        public static PowerCurvePoly PowerCurve
        {
            get { return new PowerCurvePoly(_settings.GetValue<string>("devices", "PowerCurve", "-0.08411716,1.785549,8.569629,3.836372,250")); }
        }

        internal static VirtualGearBox VirtualGears
        {
            get
            {
                // Lazy creation. Later changes to devices/VirtualGears in the file are not seen
                // until the setter replaces the cached box.
                if (_gearBox == null)
                {
                    _gearBox = new VirtualGearBox(_settings.GetValue<string>("devices", "VirtualGears", DEFAULT_VIRTUAL_GEARS_STRING));
                }
                return _gearBox;
            }
            set
            {
                // Assigning null is ignored, so the cache and the file keep their current gear
                // box.
                if (value != null)
                {
                    _gearBox = value;
                    // The box's ToString output is persisted, so it must be a string the
                    // VirtualGearBox constructor accepts on the next load.
                    _settings.SetValue("devices", "VirtualGears", _gearBox.ToString());
                    _settings.Save();
                }
            }
        }

        public static Log.LogLevels LogLevel
        {
            get
            {
                // Values above 5 are clamped to 5 before the cast. For example, 9 becomes 5 and 3
                // stays 3. A value that does not fit a ushort falls back to the default through
                // GetValue.
                ushort loglevel = _settings.GetValue<ushort>("main", "LogLevel", DEFAULT_LOG_LEVEL);
                if (loglevel > 5)
                {
                    loglevel = 5;
                }
                else if (loglevel < 0)
                {
                    loglevel = 0;
                }
                return (Log.LogLevels)loglevel;
            }
        }

        /// <summary>
        /// Only 1 to 19 is accepted. For example, a stored 0 or 25 returns DEFAULT_BRAKING_DIVISOR,
        /// which is 6. The bad value stays in the file.
        /// </summary>
        public static byte BrakingDivisor
        {
            get
            {
                byte bd = _settings.GetValue<byte>("devices", "BrakingDivisor", DEFAULT_BRAKING_DIVISOR);
                if (bd > 0 && bd < 20)
                {
                    return bd;
                }
                else return DEFAULT_BRAKING_DIVISOR;
            }
        }

        /// <summary>
        /// Returned without any range check.
        /// </summary>
        public static byte DefensiveLevel
        {
            get
            {
                return _settings.GetValue<byte>("main", "DefensiveLevel", DEFAULT_DEFENSIVE_LEVEL);
            }
        }

        /// <summary>
        /// Reads the current game weather on each call, so the result follows live weather changes.
        /// </summary>
        public static float WeatherFrictionModifier
        {
            get
            {
                float v;
                if (!staticFrictionModifier.TryGetValue(World.Weather, out v))
                {
                    v = 1.0f;
                }
                return v;
            }
        }

        /// <summary>
        /// The three languages listed get ChaletLondon, and every other language gets
        /// ChaletComprimeCologne. CommonTextFont below applies the same rule.
        /// </summary>
        public static GTA.UI.Font TitleFont
        {
            get
            {
                if (Game.Language == GTA.Language.Korean || Game.Language == GTA.Language.Japanese || Game.Language == GTA.Language.ChineseSimplified)
                    return GTA.UI.Font.ChaletLondon;
                return GTA.UI.Font.ChaletComprimeCologne;
            }
        }

        public static GTA.UI.Font CommonTextFont
        {
            get
            {
                if (Game.Language == GTA.Language.Korean || Game.Language == GTA.Language.Japanese || Game.Language == GTA.Language.ChineseSimplified)
                    return GTA.UI.Font.ChaletLondon;
                return GTA.UI.Font.ChaletComprimeCologne;
            }
        }

        public static GTA.UI.Font HUDMagnitudesFont
        {
            get
            {
                return GTA.UI.Font.Pricedown;
            }
        }

        public static GTA.UI.Font NameTagFont
        {
            get
            {
                return GTA.UI.Font.ChaletLondon;
            }
        }

        public static GTA.UI.Font ButtonFont
        {
            get
            {
                return GTA.UI.Font.ChaletLondon;
            }
        }


        public static GTA.UI.Font DebugFont
        {
            get
            {
                return GTA.UI.Font.HouseScript;
            }
        }

        /// <summary>
        /// Scale factor paired with the font choice above: 0.5 for the three listed languages and 1
        /// for all others.
        /// </summary>
        public static float LanguageFontAdjust
        {
            get
            {
                if (Game.Language == GTA.Language.Korean || Game.Language == GTA.Language.Japanese || Game.Language == GTA.Language.ChineseSimplified)
                    return 0.5f;
                return 1f;
            }
        }

        /// <summary>
        /// Defaults to 0 when the key is absent. Migration below version 76 resets it to 0.
        /// </summary>
        public static long LastGTAVCrashTime
        {
            get
            {
                return _settings.GetValue<long>("main", "LastGTAVCrashTime", 0);
            }
            set
            {
                _settings.SetValue<long>("main", "LastGTAVCrashTime", value);
                _settings.Save();
            }
        }

        /// <summary>
        /// Order matters here. The default GPS point and CURRENT_CONFIG_VERSION must exist before
        /// readConfig, which writes the first and compares against the second.
        /// </summary>
        static Config()
        {
            DEFAULT_INITIAL_GPS_POINT = new PointF(-19.10637F, -169.87097F);
            // This result is also exposed as ModVersion for callers that need the full version.
            ModVersion = Assembly.GetExecutingAssembly().GetName().Version;
            CURRENT_CONFIG_VERSION = ModVersion.Major * 100 + ModVersion.Minor * 10 + ModVersion.Build; // For version 1.0.17 the value will be 117
            readConfig();
        }

        /// <summary>
        /// Passing null clears a device selection: the key is removed, then rewritten as an empty
        /// string, so it stays present but empty. The file is saved in both cases.
        /// </summary>
        public static void SetSourceDevice(string sourceType, string sourceDeviceInfo)
        {
            if (sourceDeviceInfo == null)
            {
                _settings.RemoveKey("devices", sourceType);
                _settings.SetValue<string>("devices", sourceType, "");
            }
            else
            {
                _settings.SetValue<string>("devices", sourceType, sourceDeviceInfo);
            }
            _settings.Save();
        }

        /// <summary>
        /// Returns null only when the key is absent. It returns "" after SetSourceDevice cleared
        /// the key, and "Auto" for the defaults written by readConfig.
        /// </summary>
        public static string GetSourceDevices(string sourceType)
        {
            return _settings.GetValue<string>("devices", sourceType, null);
        }

        /// <summary>
        /// Runs once, from the static constructor. It sets up the folders, loads or rebuilds the
        /// file, applies any migrations and corrects bad values. It then pushes waypoint defaults
        /// and the debug window state to their consumers.
        /// </summary>
        private static void readConfig()
        {
            // An empty culture name gives the invariant culture. Number formatting and parsing
            // that rely on the current culture, such as the ushort.Parse in PowerCurvePoly, then
            // use '.' as the decimal point.
            CultureInfo.CurrentCulture = new CultureInfo("", false);

            // All four folders hang off the user's Documents folder. Each path ends in a slash
            // because later code builds file names by plain concatenation.
            UserDataPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"/Rockstar Games/GTA V/";
            // All four folders are created below if missing. CreateDirectory also creates any
            // missing parent folders, such as UserDataPath itself.
            UserSettingsPath = UserDataPath + @"ModSettings/";
            UserActivitiesPath = UserDataPath + @"Activities/";
            UserWorkoutsPath = UserDataPath + @"Workouts/";
            UserLogsPath = UserDataPath + @"Logs/";

            /* Create Folders */
            if (!Directory.Exists(UserSettingsPath))
            {
                Directory.CreateDirectory(UserSettingsPath);
            }
            if (!Directory.Exists(UserActivitiesPath))
            {
                Directory.CreateDirectory(UserActivitiesPath);
            }
            if (!Directory.Exists(UserWorkoutsPath))
            {
                Directory.CreateDirectory(UserWorkoutsPath);
            }
            if (!Directory.Exists(UserLogsPath))
            {
                Directory.CreateDirectory(UserLogsPath);
            }

            /* Create Config file if doesn't exists, or backup and recreate if is using old format */
            string settingsFilePath = UserSettingsPath + @"SoltaRexConfig.ini";

            // Loaded before the existence check. A missing file gives an empty set, so the
            // ConfigVersion lookup below returns DEFAULT_CONFIG_VERSION and takes the rebuild
            // branch.
            _settings = ScriptSettings.Load(settingsFilePath);
            // A rebuild happens when the file is missing or has no usable ConfigVersion. A file
            // that does have a version skips this block and is only migrated below.
            if (!File.Exists(settingsFilePath) || _settings.GetValue<int>("main", "ConfigVersion", DEFAULT_CONFIG_VERSION) == DEFAULT_CONFIG_VERSION)
            {
                /* Oldconfiguration exists. Create a backup and write new file from scratch */
                ScriptSettings oldSettings = null;
                if (File.Exists(settingsFilePath))
                {
                    // Picks the first unused backup name. For example, if SoltaRexConfig.ini.0.bak
                    // already exists, the loop ends at i = 1 and the file moves to .1.bak.
                    int i = 0;
                    string newConfigName;
                    do
                    {
                        newConfigName = $"{settingsFilePath}.{i}.bak";
                        i++;
                    } while (File.Exists(newConfigName));
                    // The old file is moved aside and then read back from its backup name, so its
                    // values can be copied after the defaults are written.
                    File.Move(settingsFilePath, newConfigName);
                    oldSettings = ScriptSettings.Load(newConfigName);
                    // The path no longer exists after the move, so this reload starts from an
                    // empty set instead of the old contents.
                    _settings = ScriptSettings.Load(settingsFilePath);
                }

                /* main values */
                _settings.SetValue("main", "ConfigVersion", CURRENT_CONFIG_VERSION);
                // Every known key is written with its default. A rebuilt file therefore holds the
                // full current layout, even when nothing was copied over from an old file.
                _settings.SetValue("main", "SelectedBike", DEFAULT_BIKE);
                _settings.SetValue("main", "DebugWindow", false);
                _settings.SetValue("main", "LogLevel", DEFAULT_LOG_LEVEL);
                _settings.SetValue("main", "InitialGPSPointLat", DEFAULT_INITIAL_GPS_POINT.X);
                _settings.SetValue("main", "InitialGPSPointLong", DEFAULT_INITIAL_GPS_POINT.Y);
                _settings.SetValue("main", "WayPointDefaultColor", DEFAULT_WPT_COLOR);
                _settings.SetValue("main", "WayPointDefaultRadius", DEFAULT_WPT_RADIUS);
                _settings.SetValue("main", "FineSteeringValue", DEFAULT_FINE_STEERING);
                _settings.SetValue("main", "ScreenshotIntervalKm", DEFAULT_SCREENSHOT_INTERVAL_KM);
                _settings.SetValue("main", "ScreenshotXOffset", 0);
                _settings.SetValue("main", "MenuAutoOpen", true);
                _settings.SetValue("main", "ChangeCarsForBikes", DEFAULT_CARS_FOR_BIKES);
                _settings.SetValue("main", "CheeringCrowds", DEFAULT_CHEERING_CROWDS);
            _settings.SetValue("main", "DefensiveLevel", DEFAULT_DEFENSIVE_LEVEL);
                _settings.SetValue("main", "BotDefinition", DEFAULT_BOT_DEFINITION);
                _settings.SetValue("main", "ShowRTC", true);
                _settings.SetValue<long>("main", "LastGTAVCrashTime", 0);

                /* user values */
                _settings.SetValue("user", "UserWeightKg", DEFAULT_USER_WEIGHT);
                _settings.SetValue("user", "UserFTP", DEFAULT_USER_FTP);
                _settings.SetValue("user", "UserHRMax", DEFAULT_USER_HRMAX);
                _settings.SetValue("user", "SelectedPed", DEFAULT_PED);

                /* Network values */
                _settings.SetValue("network", "TelemetryReporting", true);
                // URLs are stored encoded. The getters decode them on read.
                _settings.SetValue("network", "CourseLibraryURL", WebUtility.UrlEncode(DEFAULT_COURSE_LIBRARY_URL));
                // Stored unencoded, unlike the URLs around it. Decoding on read still returns the
                // same host:port value.
                _settings.SetValue("network", "MultiplayerServerURL", DEFAULT_MULTIPLAYER_SERVER_URL);
                _settings.SetValue("network", "WorkoutLibraryURL", WebUtility.UrlEncode(DEFAULT_WORKOUT_LIBRARY_URL));
                _settings.SetValue("network", "StravaURL", WebUtility.UrlEncode(DEFAULT_STRAVA_URL));
                _settings.SetValue("network", "TelemetryURL", WebUtility.UrlEncode(DEFAULT_TELEMETRY_URL));
                _settings.SetValue("network", "VersionFileURL", WebUtility.UrlEncode(DEFAULT_VERSION_FILE_URL));
                _settings.SetValue("network", "LogServerURL", WebUtility.UrlEncode(DEFAULT_LOG_SERVER_URL));

                /* Devices values */
                _settings.SetValue("devices", "Resistance", "Auto");
                _settings.SetValue("devices", "Power", "Auto");
                _settings.SetValue("devices", "Cadence", "Auto");
                _settings.SetValue("devices", "Steering", "Auto");
                _settings.SetValue("devices", "Controls", "Auto");
                _settings.SetValue("devices", "HeartRate", "Auto");
                _settings.SetValue("devices", "STEERCalibration", "-350,0,350,1");
                _settings.SetValue("devices", "RoadFeel", true);
                _settings.SetValue("devices", "TrainerDifficulty", DEFAULT_TRAINER_DIFFICULTY);
                _settings.SetValue("devices", "PowerCurve", "-0.08411716,1.785549,8.569629,3.836372,250");
                _settings.SetValue("devices", "VirtualGears", DEFAULT_VIRTUAL_GEARS_STRING);
                _settings.SetValue("devices", "BrakingDivisor", DEFAULT_BRAKING_DIVISOR);

                /* keys values */
                _settings.SetValue("keys", "MenuKey", DEFAULT_MENU_KEY);
                _settings.SetValue("keys", "MenuSelectKey", DEFAULT_MENU_SELECT_KEY);
                _settings.SetValue("keys", "MenuCancelKey", DEFAULT_MENU_CANCEL_KEY);
                _settings.SetValue("keys", "MenuUpKey", DEFAULT_MENU_UP_KEY);
                _settings.SetValue("keys", "MenuDownKey", DEFAULT_MENU_DOWN_KEY);
                _settings.SetValue("keys", "MenuRightKey", DEFAULT_MENU_RIGHT_KEY);
                _settings.SetValue("keys", "MenuLeftKey", DEFAULT_MENU_LEFT_KEY);
                _settings.SetValue("keys", "DialogOkKey", DEFAULT_DIALOG_OK_KEY);
                _settings.SetValue("keys", "DialogCancelKey", DEFAULT_DIALOG_CANCEL_KEY);
                _settings.SetValue("keys", "DebugKey", DEFAULT_DEBUG_KEY);
                _settings.SetValue("keys", "ScreenShotKey", DEFAULT_SCREENSHOT_KEY);
                _settings.SetValue("keys", "AutoPilotKey", DEFAULT_AUTOPILOT_KEY);
                _settings.SetValue("keys", "RadioKey", DEFAULT_RADIO_KEY);
                _settings.SetValue("keys", "HUDKey", DEFAULT_HUD_KEY);
                _settings.SetValue("keys", "DestinationKey", DEFAULT_DESTINATION_KEY);
                _settings.SetValue("keys", "SteerCenterKey", DEFAULT_STEER_CENTER_KEY);
                _settings.SetValue("keys", "ERGToggleKey", DEFAULT_ERG_TOGGLE_KEY);
                _settings.SetValue("keys", "LookBehindKey", DEFAULT_LOOK_BEHIND_KEY);
                _settings.SetValue("keys", "NextCamKey", DEFAULT_NEXT_CAM_KEY);
                _settings.SetValue("keys", "GearUpKey", DEFAULT_GEAR_UP_KEY);
                _settings.SetValue("keys", "GearDownKey", DEFAULT_GEAR_DOWN_KEY);
                _settings.SetValue("keys", "MultiGearDownKey", DEFAULT_MULTI_GEAR_DOWN_KEY);
                _settings.SetValue("keys", "MultiGearUpKey", DEFAULT_MULTI_GEAR_UP_KEY);
                _settings.SetValue("keys", "BrakeReleaseKey", DEFAULT_BRAKE_RELEASE_KEY);
                _settings.SetValue("keys", "ExtraBrakeKey", DEFAULT_EXTRA_BRAKE_KEY);
                _settings.SetValue("keys", "SelectNextBikeKey", DEFAULT_SELECT_NEXT_BIKE_KEY);
                _settings.SetValue("keys", "ChatKey", DEFAULT_CHAT_KEY);

                // The copy runs after the defaults so that any value recovered from the old file
                // overwrites its default.
                if (oldSettings != null)
                {
                    ConvertFromOldVersion(oldSettings);
                }

                // One Save writes the whole rebuilt file, including any converted values.
                _settings.Save();
            }
            else if (_settings.GetValue<int>("main", "ConfigVersion", DEFAULT_CONFIG_VERSION) < CURRENT_CONFIG_VERSION)
            {
                // Only a file whose stored version is lower than the running one is migrated. A
                // newer or equal version is left alone.
                UpdateChanges(_settings.GetValue<int>("main", "ConfigVersion", DEFAULT_CONFIG_VERSION));
            }

            // Runs on every start, whatever branch ran above. A stored difficulty of 101 to 254 is
            // clamped to 100, while 255, the disabled marker, is kept.
            byte td = _settings.GetValue<byte>("devices", "TrainerDifficulty", DEFAULT_TRAINER_DIFFICULTY);
            if (td > 100 && td != TRAINER_CONTROL_DISABLED_DIFFICULTY)
            {
                td = 100;
                _settings.SetValue("devices", "TrainerDifficulty", td);
                _settings.Save();
            }
            var botDefinition= _settings.GetValue<string>("main", "BotDefinition", DEFAULT_BOT_DEFINITION);
            // Counts comma-separated entries. For example, "1,0,0" counts 3, and an empty string
            // counts 1. More than MAX_BOT_COUNT entries resets the whole definition.
            var cnt = botDefinition.Split(',').Length;
            if (cnt > MAX_BOT_COUNT)
            {
                _settings.SetValue("main", "BotDefinition", DEFAULT_BOT_DEFINITION);
                _settings.Save();
            }
            // Shows or hides the debug window from the stored flag. The flag is only read here, so
            // changing it takes effect on the next load.
            if (_settings.GetValue<bool>("main", "DebugWindow", false)){Debug.Show();} else {Debug.Hide();}
            // These values are pushed into static fields of Course once, after the file is final.
            // Later edits to the file do not reach Course until the next load.
            Courses.Course.DefaultWaypointColor = _settings.GetValue<string>("main", "WayPointDefaultColor", DEFAULT_WPT_COLOR);
            Courses.Course.DefaultWaypointRadius = _settings.GetValue<float>("main", "WayPointDefaultRadius", DEFAULT_WPT_RADIUS);
            Courses.Course.DefaultUserSettingsPath = UserSettingsPath;
        }

        /// <summary>
        /// Returned without a range check. Migration below 74 resets it to DEFAULT_FINE_STEERING.
        /// </summary>
        public static float FineSteeringValue { get { return _settings.GetValue<float>("main", "FineSteeringValue", DEFAULT_FINE_STEERING); } }

        /// <summary>
        /// The action name is the key name in [keys], such as "MenuKey". An unknown action returns
        /// an empty string, not null.
        /// </summary>
        public static string GetKeyByActionName(string actionName)
        {
            return _settings.GetValue<string>("keys", actionName, "");
        }

        /// <summary>
        /// Copies the values worth keeping from a pre-versioned file into the freshly defaulted
        /// settings. All old values are read from the [main] section, even those that now live in
        /// [user], [network] or [devices].
        /// </summary>
        private static void ConvertFromOldVersion(ScriptSettings oldSettings)
        {
            _settings.SetValue("main", "SelectedBike", oldSettings.GetValue<string>("main", "SelectedBike", DEFAULT_BIKE));
            _settings.SetValue("main", "DebugWindow", oldSettings.GetValue<bool>("main", "DebugWindow", false));
            _settings.SetValue("main", "InitialGPSPointLat", oldSettings.GetValue<float>("main", "InitialGPSPointLat", DEFAULT_INITIAL_GPS_POINT.X));
            _settings.SetValue("main", "InitialGPSPointLong", oldSettings.GetValue<float>("main", "InitialGPSPointLong", DEFAULT_INITIAL_GPS_POINT.Y));
            _settings.SetValue("main", "WayPointDefaultColor", oldSettings.GetValue<string>("main", "WayPointDefaultColor", DEFAULT_WPT_COLOR));
            _settings.SetValue("main", "WayPointDefaultRadius", oldSettings.GetValue<float>("main", "WayPointDefaultRadius", DEFAULT_WPT_RADIUS));
            _settings.SetValue("main", "FineSteeringValue", oldSettings.GetValue<float>("main", "FineSteeringValue", DEFAULT_FINE_STEERING));
            _settings.SetValue("main", "ScreenshotIntervalKm", oldSettings.GetValue<int>("main", "ScreenshotIntervalKm", DEFAULT_SCREENSHOT_INTERVAL_KM));
            // The old key was named ScreenshotOffset, and its value moves to ScreenshotXOffset.
            _settings.SetValue("main", "ScreenshotXOffset", oldSettings.GetValue<int>("main", "ScreenshotOffset", 0));
            _settings.SetValue("main", "MenuAutoOpen", oldSettings.GetValue<bool>("main", "MenuAutoOpen", true));

            _settings.SetValue("user", "UserWeightKg", oldSettings.GetValue<float>("main", "UserWeightKg", DEFAULT_USER_WEIGHT));

            _settings.SetValue("network", "TelemetryReporting", oldSettings.GetValue<bool>("main", "TelemetryReporting", true));
            // The old value is copied exactly as stored. Only the fallback is encoded here, and
            // the getter decodes either form.
            _settings.SetValue("network", "CourseLibraryURL", oldSettings.GetValue<string>("main", "CourseLibraryURL", WebUtility.UrlEncode(DEFAULT_COURSE_LIBRARY_URL)));

            _settings.SetValue("devices", "STEERCalibration", oldSettings.GetValue<string>("main", "STEERCalibration", "-350,0,350,1"));
            _settings.SetValue("devices", "RoadFeel", oldSettings.GetValue<bool>("main", "RoadFeel", true));
        }

        /// <summary>
        /// The migration steps are cumulative. Every block whose threshold exceeds the stored
        /// version runs, in ascending order, and later blocks overwrite earlier ones. For example,
        /// a stored 74 runs the 75, 76 and 80 blocks, so BrakeReleaseKey and NextCamKey are
        /// rewritten by the 75 block.
        /// </summary>
        private static void UpdateChanges(int version)
        {
            // The current version is set first and saved by the first block that runs.
            _settings.SetValue("main", "ConfigVersion", CURRENT_CONFIG_VERSION);

            /* Migrating from version 4.X */
            if (version < 50)
            {
                // Migration from versions below 50 resets the bike, the steering calibration, the
                // car and bot settings, and the log level to their defaults. Any user choices for
                // these are lost.
                _settings.SetValue("main", "SelectedBike", DEFAULT_BIKE);
                _settings.SetValue("devices", "STEERCalibration", "-350,0,350,1");
                _settings.SetValue("main", "ChangeCarsForBikes", DEFAULT_CARS_FOR_BIKES);
                _settings.SetValue("main", "BotDefinition", DEFAULT_BOT_DEFINITION);
                _settings.SetValue("main", "LogLevel", DEFAULT_LOG_LEVEL);
                _settings.Save();
            }

            /* Migrating from version 5.X */
            if (version < 60)
            {
                // The 80 block rewrites this key again, unencoded, so files migrated from below 60
                // end up with the plain form.
                _settings.SetValue("network", "MultiplayerServerURL", WebUtility.UrlEncode(DEFAULT_MULTIPLAYER_SERVER_URL));
                _settings.SetValue("devices", "TrainerDifficulty", DEFAULT_TRAINER_DIFFICULTY);
                _settings.SetValue("devices", "PowerCurve", "-0.08411716,1.785549,8.569629,3.836372,250");
                _settings.Save();
            }
            if (version < 61)
            {
                _settings.SetValue("network", "CourseLibraryURL", WebUtility.UrlEncode(DEFAULT_COURSE_LIBRARY_URL));
                _settings.Save();
            }
            if (version < 62)
            {
                // The 62 block sets the ERG toggle default. The 73 block sets it again.
                _settings.SetValue("keys", "ERGToggleKey", DEFAULT_ERG_TOGGLE_KEY);
                _settings.SetValue("network", "WorkoutLibraryURL", WebUtility.UrlEncode(DEFAULT_WORKOUT_LIBRARY_URL));
                _settings.Save();
            }
            if (version < 73)
            {
                // Resets the ped choice and all menu, dialog and action key bindings to defaults.
                // Any custom bindings made before version 73 are replaced.
                _settings.SetValue("user", "SelectedPed", DEFAULT_PED);
                _settings.SetValue("main", "ShowRTC", true);
                _settings.SetValue("keys", "MenuKey", DEFAULT_MENU_KEY);
                _settings.SetValue("keys", "MenuSelectKey", DEFAULT_MENU_SELECT_KEY);
                _settings.SetValue("keys", "MenuCancelKey", DEFAULT_MENU_CANCEL_KEY);
                _settings.SetValue("keys", "MenuUpKey", DEFAULT_MENU_UP_KEY);
                _settings.SetValue("keys", "MenuDownKey", DEFAULT_MENU_DOWN_KEY);
                _settings.SetValue("keys", "MenuRightKey", DEFAULT_MENU_RIGHT_KEY);
                _settings.SetValue("keys", "MenuLeftKey", DEFAULT_MENU_LEFT_KEY);
                _settings.SetValue("keys", "DialogOkKey", DEFAULT_DIALOG_OK_KEY);
                _settings.SetValue("keys", "DialogCancelKey", DEFAULT_DIALOG_CANCEL_KEY);
                _settings.SetValue("keys", "DebugKey", DEFAULT_DEBUG_KEY);
                _settings.SetValue("keys", "ScreenShotKey", DEFAULT_SCREENSHOT_KEY);
                _settings.SetValue("keys", "AutoPilotKey", DEFAULT_AUTOPILOT_KEY);
                _settings.SetValue("keys", "RadioKey", DEFAULT_RADIO_KEY);
                _settings.SetValue("keys", "HUDKey", DEFAULT_HUD_KEY);
                _settings.SetValue("keys", "DestinationKey", DEFAULT_DESTINATION_KEY);
                _settings.SetValue("keys", "SteerCenterKey", DEFAULT_STEER_CENTER_KEY);
                _settings.SetValue("keys", "ERGToggleKey", DEFAULT_ERG_TOGGLE_KEY);
                _settings.SetValue("keys", "LookBehindKey", DEFAULT_LOOK_BEHIND_KEY);
                _settings.SetValue("keys", "NextCamKey", DEFAULT_NEXT_CAM_KEY);
                _settings.Save();
            }
            if (version < 74)
            {
                // The cached _gearBox is still null at this point, so the next VirtualGears read
                // builds it from this default string.
                _settings.SetValue("devices", "VirtualGears", DEFAULT_VIRTUAL_GEARS_STRING);
                _settings.SetValue("keys", "GearUpKey", DEFAULT_GEAR_UP_KEY);
                _settings.SetValue("keys", "GearDownKey", DEFAULT_GEAR_DOWN_KEY);
                _settings.SetValue("keys", "MultiGearDownKey", DEFAULT_MULTI_GEAR_DOWN_KEY);
                _settings.SetValue("keys", "RadioKey", DEFAULT_RADIO_KEY);
                _settings.SetValue("keys", "BrakeReleaseKey", DEFAULT_BRAKE_RELEASE_KEY);
                _settings.SetValue("devices", "BrakingDivisor", DEFAULT_BRAKING_DIVISOR);
                _settings.SetValue("main", "FineSteeringValue", DEFAULT_FINE_STEERING);
                _settings.SetValue("devices", "STEERCalibration", "-350,0,350,1");
                _settings.Save();
            }
			if (version < 75)
			{
                // Sets the new brake, camera and crowd keys. BrakeReleaseKey and NextCamKey
                // overwrite the values set by earlier blocks.
                _settings.SetValue("keys", "ExtraBrakeKey", DEFAULT_EXTRA_BRAKE_KEY);
                _settings.SetValue("keys", "BrakeReleaseKey", DEFAULT_BRAKE_RELEASE_KEY);
                _settings.SetValue("keys", "NextCamKey", DEFAULT_NEXT_CAM_KEY);
                _settings.SetValue("main", "CheeringCrowds", DEFAULT_CHEERING_CROWDS);
                _settings.SetValue("main", "DefensiveLevel", DEFAULT_DEFENSIVE_LEVEL);
                _settings.Save();
            }
            if (version < 76)
            {
                // Adds the crash-time key and the multi-gear-up binding that older files lack.
                _settings.SetValue<long>("main", "LastGTAVCrashTime", 0);
                _settings.SetValue("keys", "MultiGearUpKey", DEFAULT_MULTI_GEAR_UP_KEY);
                _settings.Save();
            }
            if (version < 80)
            {
                // Every device source is reset to "Auto", and the old per-device ID and address
                // keys are removed below. Source selections now live under the device-type keys
                // that SetSourceDevice writes.
                _settings.SetValue("network", "MultiplayerServerURL", DEFAULT_MULTIPLAYER_SERVER_URL);
                _settings.SetValue("devices", "Resistance", "Auto");
                _settings.SetValue("devices", "Power", "Auto");
                _settings.SetValue("devices", "Cadence", "Auto");
                _settings.SetValue("devices", "Steering", "Auto");
                _settings.SetValue("devices", "Controls", "Auto");
                _settings.SetValue("devices", "HeartRate", "Auto");
                _settings.SetValue("keys", "SelectNextBikeKey", DEFAULT_SELECT_NEXT_BIKE_KEY);
                _settings.SetValue("keys", "MenuCancelKey", DEFAULT_MENU_CANCEL_KEY);
                _settings.SetValue("keys", "DialogCancelKey", DEFAULT_DIALOG_CANCEL_KEY);
                _settings.SetValue("keys", "ChatKey", DEFAULT_CHAT_KEY);
                _settings.SetValue("keys", "MenuKey", DEFAULT_MENU_KEY);
                // After these removals, lookups of these keys fall back to their defaults.
                _settings.RemoveKey("devices", "FECDeviceId");
                _settings.RemoveKey("devices", "PWRDeviceId");
                _settings.RemoveKey("devices", "HRDeviceId");
                _settings.RemoveKey("devices", "CADDeviceId");
                _settings.RemoveKey("devices", "FPODDeviceId");
                _settings.RemoveKey("devices", "SPDDeviceId");
                _settings.RemoveKey("devices", "STEERDeviceId");
                _settings.RemoveKey("devices", "BFTMSDeviceAddr");
                _settings.RemoveKey("devices", "BPWRDeviceAddr");
                _settings.RemoveKey("devices", "BHRDeviceAddr");
                _settings.RemoveKey("devices", "BCADDeviceAddr");
                _settings.RemoveKey("devices", "BFPODDeviceAddr");
                _settings.RemoveKey("devices", "BSPDDeviceAddr");
                _settings.RemoveKey("devices", "BSTEERDeviceAddr");
                _settings.RemoveKey("devices", "BKeyPadDeviceAddr");
                _settings.Save();
            }
        }

        /// <summary>
        /// Coefficients A to D and a maximum power parsed from one comma-separated string. How they
        /// are used is decided by callers.
        /// </summary>
        public class PowerCurvePoly
        {
            public float A;
            public float B;
            public float C;
            public float D;
            public ushort MaxPower;

            public PowerCurvePoly(string DefinitionString)
            {
                // Any count of parts other than exactly five skips parsing, and every field keeps
                // its zero default. For example, "1,2,3,4" yields all zeros.
                string[] parameters = DefinitionString.Split(',');
                if (parameters.Length == 5)
                {
                    try
                    {
                        // The four coefficients are parsed with the invariant format, so '.' is
                        // always the decimal point, whatever the culture.
                        A = float.Parse(parameters[0], CultureInfo.InvariantCulture.NumberFormat);
                        B = float.Parse(parameters[1], CultureInfo.InvariantCulture.NumberFormat);
                        C = float.Parse(parameters[2], CultureInfo.InvariantCulture.NumberFormat);
                        D = float.Parse(parameters[3], CultureInfo.InvariantCulture.NumberFormat);
                        // Parsed with the current culture, which readConfig sets to invariant. A
                        // value above 65535, such as 70000, throws and sends every field to zero.
                        MaxPower = ushort.Parse(parameters[4]);
                    }
                    catch
                    {
                        // Any parse failure resets all five fields, including those parsed before
                        // the failing part, so a partly valid string never yields a mixed curve.
                        MaxPower = 0;
                        A = 0;
                        B = 0;
                        C = 0;
                        D = 0;
                    }
                }
            }
        }
    }
}
