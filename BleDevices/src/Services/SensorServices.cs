// Standard sensor services: Heart Rate, Cycling Speed and Cadence, Running Speed and Cadence, Device Information.
using System;
using System.Text;

namespace Ble.Devices.Services
{
    /// <summary>
    /// Heart Rate Service: the Heart Rate Measurement in bpm.
    /// </summary>
    public class HeartRateService : BLEBaseService
    {
        public static readonly Guid Measurement_UUID = ServiceFactory.Sig(0x2A37);

        public int HeartRate { get; private set; }
        public bool HasHeartRate { get; private set; }

        protected internal override void OnValue(Guid characteristic, byte[] value)
        {
            if (characteristic != Measurement_UUID)
                return;
            // Flag bit 0 selects a 16-bit value.
            HeartRate = (value[0] & 0x01) != 0 ? BitConverter.ToUInt16(value, 1) : value[1];
            HasHeartRate = true;
        }
    }

    /// <summary>
    /// Cycling Speed and Cadence Service: speed and cadence from the cumulative wheel and crank revolutions and
    /// the times of their last events.
    /// </summary>
    public class CyclingSpeedCadenceService : BLEBaseService
    {
        public static readonly Guid Measurement_UUID = ServiceFactory.Sig(0x2A5B);
        public static readonly Guid Feature_UUID = ServiceFactory.Sig(0x2A5C);
        // A rate falls to 0 when no new revolution came for this long.
        private const double STOP_TIMEOUT_S = 3;
        private const float WHEEL_CIRCUMFERENCE_M = 2.096f;

        private uint wheelRevs;
        private ushort wheelTime, crankRevs, crankTime;
        private DateTime wheelChanged, crankChanged;

        /// <summary>
        /// CSC Feature bits: 1 = wheel revolutions, 2 = crank revolutions.
        /// </summary>
        public int Features { get; private set; }
        /// <summary>
        /// Speed in m/s.
        /// </summary>
        public float Speed { get; private set; }
        /// <summary>
        /// Cadence in rpm.
        /// </summary>
        public float Cadence { get; private set; }
        public bool HasSpeed { get; private set; }
        public bool HasCadence { get; private set; }

        protected internal override void OnValue(Guid characteristic, byte[] value)
        {
            if (characteristic == Feature_UUID)
                Features = BitConverter.ToUInt16(value, 0);
            if (characteristic != Measurement_UUID)
                return;
            int i = 1;
            if ((value[0] & 0x01) != 0)
            {
                uint revs = BitConverter.ToUInt32(value, i);
                ushort time = BitConverter.ToUInt16(value, i + 4);
                Speed = Rate(revs - wheelRevs, (ushort)(time - wheelTime), HasSpeed, ref wheelChanged, Speed / WHEEL_CIRCUMFERENCE_M) * WHEEL_CIRCUMFERENCE_M;
                wheelRevs = revs;
                wheelTime = time;
                HasSpeed = true;
                i += 6;
            }
            if ((value[0] & 0x02) != 0)
            {
                ushort revs = BitConverter.ToUInt16(value, i), time = BitConverter.ToUInt16(value, i + 2);
                Cadence = Rate((ushort)(revs - crankRevs), (ushort)(time - crankTime), HasCadence, ref crankChanged, Cadence / 60) * 60;
                crankRevs = revs;
                crankTime = time;
                HasCadence = true;
            }
        }

        /// <summary>
        /// Revolutions per second since the previous event (times in 1/1024 s, wrapped); the previous rate while
        /// no new event came, and 0 on the first measurement or after STOP_TIMEOUT_S without one.
        /// </summary>
        private static float Rate(uint revs, ushort time, bool seen, ref DateTime changed, float previous)
        {
            if (!seen || (revs > 0 && time > 0))
                changed = DateTime.UtcNow;
            if (!seen)
                return 0;
            if (revs > 0 && time > 0)
                return revs * 1024f / time;
            return (DateTime.UtcNow - changed).TotalSeconds > STOP_TIMEOUT_S ? 0 : previous;
        }
    }

    /// <summary>
    /// Running Speed and Cadence Service: speed in m/s and cadence in steps per minute.
    /// </summary>
    public class RunningSpeedCadenceService : BLEBaseService
    {
        public static readonly Guid Measurement_UUID = ServiceFactory.Sig(0x2A53);

        public float Speed { get; private set; }
        public int Cadence { get; private set; }
        /// <summary>
        /// Whether a measurement came; it always carries both speed and cadence.
        /// </summary>
        public bool HasMeasurement { get; private set; }

        protected internal override void OnValue(Guid characteristic, byte[] value)
        {
            if (characteristic != Measurement_UUID)
                return;
            Speed = BitConverter.ToUInt16(value, 1) / 256f;
            Cadence = value[3];
            HasMeasurement = true;
        }
    }

    /// <summary>
    /// Device Information Service: fills the device's model, serial, software version and manufacturer id.
    /// </summary>
    public class DeviceInformationService : BLEBaseService
    {
        public static readonly Guid ModelNumber_UUID = ServiceFactory.Sig(0x2A24);
        public static readonly Guid SerialNumber_UUID = ServiceFactory.Sig(0x2A25);
        public static readonly Guid SoftwareRevision_UUID = ServiceFactory.Sig(0x2A28);
        public static readonly Guid PnpId_UUID = ServiceFactory.Sig(0x2A50);

        protected internal override void OnValue(Guid characteristic, byte[] value)
        {
            if (characteristic == ModelNumber_UUID)
                Device.ModelNum = Encoding.UTF8.GetString(value);
            else if (characteristic == SerialNumber_UUID)
                Device.SerialNum = Encoding.UTF8.GetString(value);
            else if (characteristic == SoftwareRevision_UUID)
                Device.SwVersion = Encoding.UTF8.GetString(value);
            else if (characteristic == PnpId_UUID)
                Device.ManufacturerId = BitConverter.ToUInt16(value, 1);
        }
    }
}
