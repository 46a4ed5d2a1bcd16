// Vendor steering service of the Sterzo: the angle notified as a signed 16-bit number of tenths of a degree.
using System;

namespace Ble.Devices.Services
{
    /// <summary>
    /// Steering angle of a Sterzo.
    /// </summary>
    public class SterzoService : BLEBaseService
    {
        /// <summary>
        /// Marker for "no angle received", returned by Angle and RawValue.
        /// </summary>
        public const int INVALID_STEERING_ANGLE = 32767;
        public static readonly Guid Angle_UUID = ServiceFactory.Vendor(0x0301);

        /// <summary>
        /// Angle in tenths of a degree, positive to the right.
        /// </summary>
        public int RawValue { get; private set; } = INVALID_STEERING_ANGLE;
        /// <summary>
        /// Angle in degrees.
        /// </summary>
        public float Angle => RawValue == INVALID_STEERING_ANGLE ? INVALID_STEERING_ANGLE : RawValue / 10f;

        protected internal override void OnValue(Guid characteristic, byte[] value)
        {
            if (characteristic == Angle_UUID)
                RawValue = BitConverter.ToInt16(value, 0);
        }
    }
}
