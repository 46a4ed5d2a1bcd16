// Base of the GATT service classes, the scan filter of a device class, and the UUID-to-service factory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ble.Devices.Services
{
    /// <summary>
    /// A GATT service of a device: decodes the characteristic values it receives and writes commands.
    /// </summary>
    public abstract class BLEBaseService
    {
        internal BluetoothRadio.GattService Gatt;
        internal bool Subscribed;

        /// <summary>
        /// Device the service belongs to.
        /// </summary>
        public BLEBaseDevice Device { get; internal set; }
        /// <summary>
        /// True once the service is subscribed and while its device is connected.
        /// </summary>
        public bool IsReady => Subscribed && Device.IsConnected;

        /// <summary>
        /// Takes a notified, indicated or read characteristic value.
        /// </summary>
        protected internal virtual void OnValue(Guid characteristic, byte[] value)
        {
        }

        /// <summary>
        /// Called when the service has been subscribed after a connection.
        /// </summary>
        protected internal virtual void OnReady()
        {
        }

        /// <summary>
        /// Writes a characteristic of the service; false when the device is not connected or lacks it.
        /// </summary>
        protected bool Write(Guid characteristic, byte[] value)
        {
            BluetoothRadio.GattCharacteristic c = Gatt?.Characteristics.Find(x => x.Uuid == characteristic);
            if (c == null || !c.CanWrite || !Device.IsConnected)
                return false;
            c.Write(value);
            return true;
        }
    }

    /// <summary>
    /// Matches an advertisement by name prefix or by one of its service UUIDs.
    /// </summary>
    public class DeviceFilter
    {
        public string ByName { get; set; }
        public List<Guid> ByServiceUUID { get; } = new List<Guid>();

        public bool Matches(string name, IEnumerable<Guid> serviceUuids)
        {
            return (ByName != null && name != null && name.StartsWith(ByName, StringComparison.OrdinalIgnoreCase))
                || serviceUuids.Any(ByServiceUUID.Contains);
        }
    }

    /// <summary>
    /// Service UUIDs and the service class for each.
    /// </summary>
    public static class ServiceFactory
    {
        public static readonly Guid DeviceInformationService_UUID = Sig(0x180A);
        public static readonly Guid FitnessMachineService_UUID = Sig(0x1826);
        public static readonly Guid HeartRateService_UUID = Sig(0x180D);
        public static readonly Guid CyclingSpeedCadenceService_UUID = Sig(0x1816);
        public static readonly Guid RunningSpeedCadenceService_UUID = Sig(0x1814);
        public static readonly Guid RoadFeelService_UUID = Vendor(0x0100);
        public static readonly Guid GearService_UUID = Vendor(0x0200);
        public static readonly Guid SterzoService_UUID = Vendor(0x0300);
        public static readonly Guid GamePadService_UUID = Vendor(0x0400);

        private static readonly Dictionary<Guid, Func<BLEBaseService>> Factories = new Dictionary<Guid, Func<BLEBaseService>>
        {
            { DeviceInformationService_UUID, () => new DeviceInformationService() },
            { FitnessMachineService_UUID, () => new FitnessMachineService() },
            { HeartRateService_UUID, () => new HeartRateService() },
            { CyclingSpeedCadenceService_UUID, () => new CyclingSpeedCadenceService() },
            { RunningSpeedCadenceService_UUID, () => new RunningSpeedCadenceService() },
            { RoadFeelService_UUID, () => new RoadFeelService() },
            { GearService_UUID, () => new GearService() },
            { SterzoService_UUID, () => new SterzoService() },
            { GamePadService_UUID, () => new GamePadService() },
        };

        /// <summary>
        /// A new service object for this UUID, or null for a service the library does not use.
        /// </summary>
        public static BLEBaseService Create(Guid uuid)
        {
            return Factories.TryGetValue(uuid, out Func<BLEBaseService> create) ? create() : null;
        }

        /// <summary>
        /// UUID of a 16-bit Bluetooth SIG assigned number.
        /// </summary>
        public static Guid Sig(ushort id)
        {
            return new Guid((uint)id, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5f, 0x9b, 0x34, 0xfb);
        }

        /// <summary>
        /// UUID of the library's own vendor services and characteristics (road feel, gear, steering, keys).
        /// </summary>
        public static Guid Vendor(ushort id)
        {
            return new Guid(0xa3c80000u | id, 0x4f1e, 0x4b7a, 0x9c, 0x2d, 0x5e, 0x6f, 0x7a, 0x8b, 0x9c, 0x0d);
        }
    }
}
