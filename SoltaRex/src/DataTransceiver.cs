// DataTransceiver: the sensor hub. It reads the sensors through the Bluetooth library, holds the
// readings, drives the player's virtual trainer and gears, and sends grade, ERG target and road feel
// to the trainer.
using System;
using System.Collections.Generic;
using System.Linq;
using Ble.Devices;
using Ble.Devices.Services;
using GTA.Native;
using SoltaRex.Devices;

namespace SoltaRex
{
    public static class DataTransceiver
    {
        public enum SportType
        {
            SPORT_TYPE_CYCLING,
            SPORT_TYPE_RUNNING,
            SPORT_TYPE_CYCLING_FE_ERG
        }

        public enum ERGStatus
        {
            Engaged,
            Disengaged,
            FreeRide,
            Off,
            Unavailable
        }

        /// <summary>
        /// Sensor kinds, numbered as Devices.SensorDeviceType.
        /// </summary>
        public enum SENSOR_DEVICE_TYPE
        {
            FEC = 0x11,
            CTRLS = 0x10,
            CPS = 0x0B,
            HR = 0x78,
            CAD = 0x7A,
            SPD = 0x7B,
            FPOD = 0x7C,
            BTS = 0x54,
            STZ = 0x13,
            KICKR = 0x60,
        }

        /// <summary>
        /// An ANT sensor's identity. No ANT receiver exists, so none is ever present.
        /// </summary>
        public class ANTDeviceInfo
        {
            public bool Present;
            public ushort DeviceId;
            public ushort ManufacturerId;
            public ushort ModelNum;
            public ushort SerialNum;
            public byte SwVersion;
        }

        public class Atmosphere
        {
            public float windResCoeff;
            public float realWindSpeed_kmh;
        }

        private const float AIR_DENSITY_SEA_LEVEL = 1.225f;
        private const float AIR_SCALE_HEIGHT_M = 8434f;
        private const float DEFAULT_FRONTAL_AREA_DRAG = 0.4f;

        private static BLE_Receiver.BLEReceiver receiver;
        private static VirtualTrainer virtualTrainer;
        private static bool ergEnabled = true;
        private static int lastTargetPower = -1;
        private static float lastGrade = float.NaN;
        private static RoadFeel? lastRoadFeel;

        /// <summary>
        /// The mod is active: the receiver is started.
        /// </summary>
        public static bool IsDTOK { get; private set; }
        public static bool IsBLEOK => IsDTOK;
        public static bool IsANTOK => false;
        /// <summary>
        /// No ANT stick is present.
        /// </summary>
        public static bool ANTReceiverError => true;

        /// <summary>
        /// Watts; -1 when no source gives power.
        /// </summary>
        public static int Power_w { get; private set; } = -1;
        /// <summary>
        /// 255 when no source gives cadence.
        /// </summary>
        public static byte Cadence_rpm { get; private set; } = 255;
        /// <summary>
        /// 255 when no heart-rate sensor reads.
        /// </summary>
        public static byte HeartRate { get; private set; } = 255;
        public static float Speed_ms { get; private set; }
        public static float TotalDistance_m { get; private set; }
        public static long RidingTime_ms { get; private set; }
        /// <summary>
        /// Steering in 0.1 degree; 32767 when no steering device reads.
        /// </summary>
        public static int SteeringAngle { get; private set; } = SterzoService.INVALID_STEERING_ANGLE;
        public static SportType Sport { get; private set; }

        /// <summary>
        /// Target power of the running workout: -1 without a workout, 0 in a free-ride segment.
        /// </summary>
        public static int WorkoutTargetPower = -1;

        internal static VirtualGearBox VirtualGearBox => Config.VirtualGears;
        public static bool IsUsingVirtualGears => VirtualGearBox.Enabled;

        private static TrainerDevice Trainer => DeviceInfo.GetDevice<TrainerDevice>(DeviceFunctionType.Resistance);
        private static bool TrainerControlled => Trainer != null && Config.TrainerDifficulty != Config.TRAINER_CONTROL_DISABLED_DIFFICULTY;

        public static ERGStatus ERGMode
        {
            get
            {
                if (!TrainerControlled)
                    return ERGStatus.Unavailable;
                if (WorkoutTargetPower == 0)
                    return ERGStatus.FreeRide;
                if (WorkoutTargetPower > 0 || (IsUsingVirtualGears && VirtualGearBox.CurrentGearingType != VirtualGearBox.GearingType.Native))
                    return ergEnabled ? ERGStatus.Engaged : ERGStatus.Disengaged;
                return ERGStatus.Off;
            }
        }

        /// <summary>
        /// Starts the receiver; the mod is active from then on.
        /// </summary>
        public static void Start()
        {
            if (IsDTOK)
                return;
            if (receiver == null)
            {
                receiver = new BLE_Receiver.BLEReceiver();
                receiver.KeyPadKeyDown += UI.KeyInputManager.OnKeyPadKeyDown;
                receiver.KeyPadKeyUp += UI.KeyInputManager.OnKeyPadKeyUp;
            }
            if (virtualTrainer == null)
                virtualTrainer = new VirtualTrainer();
            receiver.Start();
            IsDTOK = true;
            Log.Information("Data transceiver started");
        }

        public static void Stop()
        {
            if (!IsDTOK)
                return;
            receiver.Stop();
            IsDTOK = false;
            lastTargetPower = -1;
            lastGrade = float.NaN;
            lastRoadFeel = null;
            Log.Information("Data transceiver stopped");
        }

        /// <summary>
        /// Every device the receiver has found, present or not.
        /// </summary>
        public static List<BLE_Receiver.BLEReceiverDeviceInfo> GetDevices()
        {
            return receiver?.GetDevices() ?? new List<BLE_Receiver.BLEReceiverDeviceInfo>();
        }

        public static void ToggleERG()
        {
            ergEnabled = !ergEnabled;
            lastTargetPower = -1;
            lastGrade = float.NaN;
        }

        public static void SetBraking(float level)
        {
            virtualTrainer?.SetBraking(level);
        }

        public static bool IsNativeGearingDevicePresent()
        {
            return GetDevices().Any(d => d.Present && d.Device is KickrDevice);
        }

        public static void SendGearRatio(float ratio)
        {
            (Trainer as KickrDevice)?.SetGearRatio(ratio);
        }

        /// <summary>
        /// Reads the sensors, moves the bike one frame and sends the trainer its load.
        /// </summary>
        /// <param name="dt">Frame time in seconds</param>
        /// <param name="slope">Road grade in percent</param>
        /// <param name="friction">Rolling friction of the surface</param>
        /// <param name="headWind_kmh">Wind against the rider</param>
        /// <param name="drafting">Air resistance factor, 1 without draft</param>
        /// <param name="altitude">Height in metres</param>
        /// <param name="roadFeel">Feel of the surface under the wheels</param>
        public static void Update(float dt, float slope, float friction, float headWind_kmh, float drafting, float altitude, RoadFeel roadFeel)
        {
            if (!IsDTOK)
                return;
            ReadSensors();

            virtualTrainer.SetUserSettings(Config.UserWeight, Config.SelectedBike.Mass);
            virtualTrainer.SetTerrainResistance(slope, friction);
            virtualTrainer.SetWindResistance(AtmosphericCalculation(altitude).windResCoeff * 0.5f, (sbyte)Math.Max(-128, Math.Min(127, headWind_kmh)), drafting);
            virtualTrainer.Power = (ushort)Math.Max(0, Power_w);
            virtualTrainer.Cadence = Cadence_rpm;
            virtualTrainer.Update(IsUsingVirtualGears);

            // Read once: a trainer may connect or go while this frame runs.
            TrainerDevice trainer = Trainer;
            bool trainerControlled = trainer != null && TrainerControlled;
            FootpodDevice footpod = DeviceInfo.GetDevice<FootpodDevice>(DeviceFunctionType.RunningSpeed);
            if (Sport == SportType.SPORT_TYPE_RUNNING)
                Speed_ms = footpod?.Speed ?? 0;
            else if (IsUsingVirtualGears && VirtualGearBox.CurrentGearingType != VirtualGearBox.GearingType.Native)
                Speed_ms = VirtualGearBox.GearedSpeed;
            else if (!trainerControlled || !trainer.HasSpeed || ERGMode == ERGStatus.Engaged)
                Speed_ms = virtualTrainer.GetSpeed();
            else
                Speed_ms = trainer.Speed;

            if (Speed_ms > 0)
            {
                TotalDistance_m += Speed_ms * dt;
                RidingTime_ms += (long)(dt * 1000);
            }

            if (trainerControlled)
            {
                if (ERGMode == ERGStatus.Engaged)
                {
                    int target = WorkoutTargetPower > 0 ? WorkoutTargetPower : VirtualGearBox.TargetPower;
                    if (target != lastTargetPower && trainer.SetTargetPower(target))
                        lastTargetPower = target;
                    lastGrade = float.NaN;
                }
                else
                {
                    float grade = (float)Math.Round(slope * Config.DEFAULT_SLOPE_SCALE * Config.TrainerDifficulty / 100f, 1);
                    if (grade != lastGrade && trainer.SetGrade(grade))
                        lastGrade = grade;
                    lastTargetPower = -1;
                }
                if (Config.ActivateRoadFeel && roadFeel != lastRoadFeel && trainer.SetRoadFeel(roadFeel))
                    lastRoadFeel = roadFeel;
            }
        }

        private static void ReadSensors()
        {
            BLEBaseDevice power = (DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.Power) as BLEDeviceInfo)?.Info.Device;
            if (power is TrainerDevice t && t.HasPower)
                Power_w = t.Power;
            else if (power is CadenceSpeedDevice s && s.HasSpeed && Config.PowerCurve.MaxPower > 0)
                Power_w = PowerFromCurve(s.Speed);
            else
                Power_w = -1;

            BLEBaseDevice cadence = (DeviceInfo.GetCurrentDeviceFor(DeviceFunctionType.Cadence) as BLEDeviceInfo)?.Info.Device;
            float? rpm = cadence is TrainerDevice ct && ct.HasCadence ? ct.Cadence
                : cadence is CadenceSpeedDevice cs && cs.HasCadence ? cs.Cadence
                : cadence is FootpodDevice cf && cf.HasCadence ? cf.Cadence : (float?)null;
            Cadence_rpm = rpm.HasValue ? (byte)Math.Min(254, Math.Round(rpm.Value)) : (byte)255;

            HeartRateDevice hr = DeviceInfo.GetDevice<HeartRateDevice>(DeviceFunctionType.HeartRate);
            HeartRate = hr != null && hr.HasHeartRate ? (byte)Math.Min(254, hr.HeartRate) : (byte)255;

            SteeringAngle = DeviceInfo.GetDevice<SterzoDevice>(DeviceFunctionType.Steering)?.RawValue ?? SterzoService.INVALID_STEERING_ANGLE;

            Sport = DeviceInfo.IsPresentAny(DeviceFunctionType.RunningSpeed) && !DeviceInfo.IsPresentAny(DeviceFunctionType.Resistance) ? SportType.SPORT_TYPE_RUNNING : SportType.SPORT_TYPE_CYCLING;
        }

        /// <summary>
        /// Power from the speed sensor through the trainer's power curve A·v³ + B·v² + C·v + D (v in m/s),
        /// capped at its MaxPower.
        /// </summary>
        public static int PowerFromCurve(float speed)
        {
            Config.PowerCurvePoly c = Config.PowerCurve;
            double p = ((c.A * speed + c.B) * speed + c.C) * speed + c.D;
            return speed <= 0 ? 0 : (int)Math.Max(0, Math.Min(c.MaxPower, Math.Round(p)));
        }

        /// <summary>
        /// Air resistance coefficient (density × frontal area × drag) at the given height, and the
        /// game's wind speed.
        /// </summary>
        public static Atmosphere AtmosphericCalculation(float altitude)
        {
            float density = AIR_DENSITY_SEA_LEVEL * (float)Math.Exp(-altitude / AIR_SCALE_HEIGHT_M);
            return new Atmosphere
            {
                windResCoeff = density * DEFAULT_FRONTAL_AREA_DRAG,
                realWindSpeed_kmh = Function.Call<float>(Hash.GET_WIND_SPEED) * Utils.MPS_TO_KMH
            };
        }

        /// <summary>
        /// The first present Bluetooth device of each type; a not-present entry where there is none.
        /// </summary>
        public static Dictionary<SENSOR_DEVICE_TYPE, BLE_Receiver.BLEReceiverDeviceInfo> GetBLEDeviceInfoDictionary()
        {
            List<BLE_Receiver.BLEReceiverDeviceInfo> devices = GetDevices();
            return Enum.GetValues(typeof(SENSOR_DEVICE_TYPE)).Cast<SENSOR_DEVICE_TYPE>().ToDictionary(t => t,
                t => devices.FirstOrDefault(d => d.Present && d.DeviceType == (byte)t) ?? new BLE_Receiver.BLEReceiverDeviceInfo(null));
        }

        public static Dictionary<SENSOR_DEVICE_TYPE, ANTDeviceInfo> GetANTDeviceInfoDictionary()
        {
            return Enum.GetValues(typeof(SENSOR_DEVICE_TYPE)).Cast<SENSOR_DEVICE_TYPE>().ToDictionary(t => t, t => new ANTDeviceInfo());
        }
    }
}
