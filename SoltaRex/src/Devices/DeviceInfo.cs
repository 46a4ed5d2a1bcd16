/*
 * Picks which found Bluetooth sensor feeds each riding function, and shows each sensor through one
 * common interface. Candidates takes the present receiver devices that can serve a function and
 * wraps each in a cached BLEDeviceInfo. GetCurrentDeviceFor filters those by the function's ini
 * setting, read through Setting, and takes the first match. Configure writes that setting back.
 * The queries reread the setting, the device list or both on every call, so the only thing kept
 * between calls is the wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dynastream.Fit;

namespace SoltaRex.Devices
{
    /// <summary>
    /// A common view of one found sensor, including the values a FIT device record needs.
    /// </summary>
    internal interface IDeviceInfo
    {
        string Name { get; }
        byte[] Address { get; }
        ulong DeviceId { get; }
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
    /// BLEDeviceInfo.SensorType casts the receiver's device type byte straight to this enum, so a
    /// code not listed here comes through as an unnamed value.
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

namespace SoltaRex.Devices
{
    /// <summary>
    /// A choice made on the device selection screen for one function.
    /// </summary>
    internal class DeviceSelectionConfig
    {
        public DeviceFunctionType DeviceFunction;
        public IDeviceInfo DeviceInfo;
        /// <summary>
        /// With Lock and a null DeviceInfo, Configure stores a bare "Lock", which then matches no
        /// device; with Skip and a null DeviceInfo it changes nothing.
        /// </summary>
        public DeviceSelectionAction Action;
    }

    /// <summary>
    /// A Bluetooth sensor found by the receiver, seen through IDeviceInfo.
    /// </summary>
    internal class BLEDeviceInfo : IDeviceInfo
    {
        public readonly BLE_Receiver.BLEReceiverDeviceInfo Info;

        public BLEDeviceInfo(BLE_Receiver.BLEReceiverDeviceInfo info)
        {
            Info = info;
        }

        public string Name => Info.Name;
        /// <summary>
        /// Never null: a missing receiver address becomes an empty array, which keeps DeviceId and
        /// AddressText from failing.
        /// </summary>
        public byte[] Address => Info.DeviceAddress ?? new byte[0];
        /// <summary>
        /// The address is padded with eight zero bytes and cut to eight, then read in machine byte
        /// order; for example 01 02 03 04 05 06 gives 0x060504030201 on a little-endian machine,
        /// and an empty address gives 0.
        /// </summary>
        public ulong DeviceId => BitConverter.ToUInt64(Address.Concat(new byte[8]).Take(8).ToArray(), 0);
        public SensorDeviceType SensorType => (SensorDeviceType)Info.DeviceType;
        public DataSource DataSourceType => DataSource.BLE;
        public bool Present => Info.Present;
        public ushort ManufacturerId => Info.ManufacturerId;
        public string ManufacturerName => "";
        public byte FitDeviceType => Info.DeviceType;
        /// <summary>
        /// A serial that does not parse as a decimal number falls back to the low 32 bits of
        /// DeviceId.
        /// </summary>
        public uint FitSerialNumber => uint.TryParse(Info.SerialNum, out uint serial) ? serial : (uint)DeviceId;
        public ushort FitProductNumber => ushort.TryParse(Info.ModelNum, out ushort model) ? model : (ushort)0;
        public SourceType FitSourceType => SourceType.BluetoothLowEnergy;
        public string SwVersion => Info.SwVersion;
    }

    /// <summary>
    /// Which device serves each function: the first present one (Auto, minus the skipped ones), or
    /// one locked device. The choice is kept in the ini [devices] section under the function name,
    /// as "Auto[,skipped address...]" or "Lock[,address]".
    /// </summary>
    internal static class DeviceInfo
    {
        /// <summary>
        /// The titles are formatted once, when the class is first used.
        /// </summary>
        public static Dictionary<DeviceFunctionType, string> DataProviderTypeName = new Dictionary<DeviceFunctionType, string>
        {
            { DeviceFunctionType.Power, Utils.Format(Properties.Strings.PowerSourceTitle) },
            { DeviceFunctionType.Resistance, Utils.Format(Properties.Strings.ResistanceUnitSourceTitle) },
            { DeviceFunctionType.Cadence, Utils.Format(Properties.Strings.CadenceSourceTitle) },
            { DeviceFunctionType.HeartRate, Utils.Format(Properties.Strings.HeartRateSourceTitle) },
            { DeviceFunctionType.Steering, Utils.Format(Properties.Strings.SteeringSourceTitle) },
            { DeviceFunctionType.Controls, Utils.Format(Properties.Strings.ControllerSourceTitle) },
            { DeviceFunctionType.RunningSpeed, Utils.Format(Properties.Strings.RunningSpeedSourceTitle) },
        };

        /// <summary>
        /// Icon file under Scripts/mod_textures for each function.
        /// </summary>
        public static Dictionary<DeviceFunctionType, string> DataProviderIconName = new Dictionary<DeviceFunctionType, string>
        {
            { DeviceFunctionType.Power, "cps-icon.png" },
            { DeviceFunctionType.Resistance, "fec-icon.png" },
            { DeviceFunctionType.Cadence, "cad-icon.png" },
            { DeviceFunctionType.HeartRate, "hr-icon.png" },
            { DeviceFunctionType.Steering, "stz-icon.png" },
            { DeviceFunctionType.Controls, "ctrls-icon.png" },
            { DeviceFunctionType.RunningSpeed, "fpod-icon.png" },
        };

        /// <summary>
        /// Keyed by the receiver entry, so repeated calls hand out the same wrapper for the same
        /// device; nothing removes entries.
        /// </summary>
        private static readonly Dictionary<BLE_Receiver.BLEReceiverDeviceInfo, BLEDeviceInfo> known = new Dictionary<BLE_Receiver.BLEReceiverDeviceInfo, BLEDeviceInfo>();

        /// <summary>
        /// True when the device can serve the function.
        /// </summary>
        public static bool Provides(Ble.Devices.BLEBaseDevice device, DeviceFunctionType function)
        {
            // RunningSpeed and any value not listed fall to the default, which only footpods
            // serve.
            switch (function)
            {
                case DeviceFunctionType.Power: return device is Ble.Devices.TrainerDevice || device is Ble.Devices.CadenceSpeedDevice;
                case DeviceFunctionType.Resistance: return device is Ble.Devices.TrainerDevice;
                case DeviceFunctionType.Cadence: return device is Ble.Devices.TrainerDevice || device is Ble.Devices.CadenceSpeedDevice || device is Ble.Devices.FootpodDevice;
                case DeviceFunctionType.HeartRate: return device is Ble.Devices.HeartRateDevice;
                case DeviceFunctionType.Steering: return device is Ble.Devices.SterzoDevice;
                case DeviceFunctionType.Controls: return device is Ble.Devices.ControllerDevice;
                default: return device is Ble.Devices.FootpodDevice;
            }
        }

        private static List<BLEDeviceInfo> Candidates(DeviceFunctionType function)
        {
            // Holding the lock makes the lookup and insertion into known one step when calls
            // overlap.
            lock (known)
            {
                // Candidates keep the order of GetDevices, and that order decides which device
                // Auto picks first.
                return DataTransceiver.GetDevices().Where(d => d.Present && Provides(d.Device, function))
                    .Select(d => known.TryGetValue(d, out BLEDeviceInfo i) ? i : known[d] = new BLEDeviceInfo(d)).ToList();
            }
        }

        private static string[] Setting(DeviceFunctionType function)
        {
            string setting = Config.GetSourceDevices(function.ToString());
            // A missing or empty setting counts as "Auto". Otherwise the first element is the
            // action, and the rest are addresses.
            return string.IsNullOrEmpty(setting) ? new[] { "Auto" } : setting.Split(',');
        }

        private static string AddressText(IDeviceInfo device)
        {
            // The address is written as uppercase hex without separators, for example {0xA1, 0x02}
            // becomes "A102". This form is what the ini setting stores and compares.
            return BitConverter.ToString(device.Address).Replace("-", "");
        }

        /// <summary>
        /// The device that serves the function now, or null.
        /// </summary>
        public static IDeviceInfo GetCurrentDeviceFor(DeviceFunctionType function)
        {
            string[] setting = Setting(function);
            // When locked, only the address stored after "Lock" matches, and it gives null if that
            // device is absent. Otherwise the first candidate not in the skip list wins. For
            // example, "Auto,A1B2" with candidates A1B2 and C3D4 gives C3D4.
            return Candidates(function).FirstOrDefault(d => IsDeviceFunctionLocked(function) ? setting.Length > 1 && setting[1] == AddressText(d) : !setting.Contains(AddressText(d)));
        }

        public static bool IsDeviceFunctionLocked(DeviceFunctionType function)
        {
            // Only the first element counts, so any value other than "Lock" is treated as Auto.
            return Setting(function)[0] == "Lock";
        }

        public static bool IsDeviceFunctionAuto(DeviceFunctionType function)
        {
            return !IsDeviceFunctionLocked(function);
        }

        /// <summary>
        /// True when skipping the current device leaves another one to choose.
        /// </summary>
        public static bool IsDeviceFunctionSkippable(DeviceFunctionType function)
        {
            string[] setting = Setting(function);
            // More than one unskipped candidate is needed, because skipping removes the one now in
            // use.
            return IsDeviceFunctionAuto(function) && Candidates(function).Count(d => !setting.Contains(AddressText(d))) > 1;
        }

        public static bool IsPresentAny(DeviceFunctionType function)
        {
            // Counts present devices whether they are skipped or not, and regardless of any lock.
            return Candidates(function).Count > 0;
        }

        /// <summary>
        /// Applies a choice from the device selection screen and keeps it in the ini.
        /// </summary>
        public static void Configure(DeviceSelectionConfig config)
        {
            string function = config.DeviceFunction.ToString();
            switch (config.Action)
            {
                // Auto clears the skip list, so every skipped device becomes eligible again.
                case DeviceSelectionAction.Auto:
                    Config.SetSourceDevice(function, "Auto");
                    break;
                case DeviceSelectionAction.Lock:
                    Config.SetSourceDevice(function, config.DeviceInfo == null ? "Lock" : "Lock," + AddressText(config.DeviceInfo));
                    break;
                case DeviceSelectionAction.Skip:
                    // Skip appends to the current setting and keeps its action. "Auto" becomes
                    // "Auto,ADDR", but "Lock,X" becomes "Lock,X,ADDR" and stays locked to X.
                    // Skipping the same device twice stores it twice.
                    if (config.DeviceInfo != null)
                        Config.SetSourceDevice(function, string.Join(",", Setting(config.DeviceFunction)) + "," + AddressText(config.DeviceInfo));
                    break;
            }
            Log.Information($"Device for {function}: {Config.GetSourceDevices(function)}");
        }

        /// <summary>
        /// The device object that serves the function now, when it is of type T.
        /// </summary>
        public static T GetDevice<T>(DeviceFunctionType function) where T : Ble.Devices.BLEBaseDevice
        {
            // Gives null when no device serves the function or when the device is of another type.
            return (GetCurrentDeviceFor(function) as BLEDeviceInfo)?.Info.Device as T;
        }
    }
}
