// Trainer services: Fitness Machine (Indoor Bike Data, Control Point), and the vendor road feel and gear ratio.
using System;

namespace Ble.Devices.Services
{
    /// <summary>
    /// Vibration level of the road surface, from smooth to the strongest hazard; written as its number.
    /// </summary>
    public enum RoadFeel : byte
    {
        smooth,
        hazard,
        hazard_2,
        hazard_3,
        hazard_4,
        hazard_5,
        hazard_6,
        hazard_7,
        hazard_8,
        hazard_9,
    }

    /// <summary>
    /// Fitness Machine Service: reads Indoor Bike Data and sends target power and simulation grade.
    /// </summary>
    public class FitnessMachineService : BLEBaseService
    {
        public static readonly Guid IndoorBikeData_UUID = ServiceFactory.Sig(0x2AD2);
        public static readonly Guid ControlPoint_UUID = ServiceFactory.Sig(0x2AD9);

        public int Power { get; private set; }
        public float Cadence { get; private set; }
        public float Speed { get; private set; }
        /// <summary>
        /// Whether the last Indoor Bike Data carried the field.
        /// </summary>
        public bool HasPower { get; private set; }
        public bool HasCadence { get; private set; }
        public bool HasSpeed { get; private set; }

        protected internal override void OnValue(Guid characteristic, byte[] value)
        {
            if (characteristic != IndoorBikeData_UUID)
                return;
            int flags = BitConverter.ToUInt16(value, 0), i = 2;
            // Flag bit 0 ("more data") clear means instantaneous speed (0.01 km/h) is present.
            HasSpeed = (flags & 0x01) == 0;
            if (HasSpeed)
            {
                Speed = BitConverter.ToUInt16(value, i) / 360f;
                i += 2;
            }
            if ((flags & 0x02) != 0)
                i += 2;
            HasCadence = (flags & 0x04) != 0;
            if (HasCadence)
            {
                Cadence = BitConverter.ToUInt16(value, i) / 2f;
                i += 2;
            }
            i += ((flags & 0x08) != 0 ? 2 : 0) + ((flags & 0x10) != 0 ? 3 : 0) + ((flags & 0x20) != 0 ? 2 : 0);
            HasPower = (flags & 0x40) != 0;
            if (HasPower)
                Power = BitConverter.ToInt16(value, i);
        }

        /// <summary>
        /// Requests control of the machine, which the other control point commands need.
        /// </summary>
        protected internal override void OnReady()
        {
            Write(ControlPoint_UUID, new byte[] { 0x00 });
        }

        /// <summary>
        /// Set Target Power (ERG), in watts.
        /// </summary>
        public bool SetTargetPower(int watts)
        {
            return Write(ControlPoint_UUID, new byte[] { 0x05, (byte)watts, (byte)(watts >> 8) });
        }

        /// <summary>
        /// Set Indoor Bike Simulation Parameters with this grade in percent, no wind, Crr 0.004 and Cw 0.51 kg/m.
        /// </summary>
        public bool SetGrade(float percent)
        {
            short grade = (short)Math.Round(percent * 100);
            return Write(ControlPoint_UUID, new byte[] { 0x11, 0, 0, (byte)grade, (byte)(grade >> 8), 40, 51 });
        }
    }

    /// <summary>
    /// Vendor road feel service: one written byte, the RoadFeel number.
    /// </summary>
    public class RoadFeelService : BLEBaseService
    {
        public static readonly Guid RoadFeel_UUID = ServiceFactory.Vendor(0x0101);

        public bool SetRoadFeel(RoadFeel feel)
        {
            return Write(RoadFeel_UUID, new[] { (byte)feel });
        }
    }

    /// <summary>
    /// Vendor native gearing service: the gear ratio written as an unsigned 16-bit number of hundredths.
    /// </summary>
    public class GearService : BLEBaseService
    {
        public static readonly Guid GearRatio_UUID = ServiceFactory.Vendor(0x0201);

        public bool SetGearRatio(float ratio)
        {
            return Write(GearRatio_UUID, BitConverter.GetBytes((ushort)Math.Round(ratio * 100)));
        }
    }
}
