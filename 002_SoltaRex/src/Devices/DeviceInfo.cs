using Dynastream.Fit;

namespace SoltaRex.Devices
{
    /// <summary>
    /// Identity, source and FIT metadata for one sensor, read only.
    /// </summary>
    internal interface IDeviceInfo
    {
        string Name { get; }
        byte[] Address { get; }
        ulong DeviceId { get; }
        /// <summary>
        /// Present tells whether the device is currently there.
        /// </summary>
        SensorDeviceType SensorType { get; }
        DataSource DataSourceType { get; }
        bool Present { get; }
        ushort ManufacturerId { get; }
        string ManufacturerName { get; }
        byte FitDeviceType { get; }
        uint FitSerialNumber { get; }
        ushort FitProductNumber { get; }
        SourceType FitSourceType { get; }
        string SwVersion { get; }
    }

    /// <summary>
    /// The explicit values are not in declaration order, so code must use the numbers and never
    /// member positions.
    /// </summary>
    public enum SensorDeviceType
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
}
