// Base of the Bluetooth LE sensor classes: identity, connection, device information and services.
using System;
using System.Collections.Generic;
using Ble.Devices.Services;

namespace Ble.Devices
{
    /// <summary>
    /// A Bluetooth LE sensor. The scanner creates one for each advertising peripheral that matches the
    /// class's filter, connects it and attaches the services that ServiceFactory knows.
    /// </summary>
    public abstract class BLEBaseDevice
    {
        internal readonly Dictionary<Guid, BLEBaseService> Services = new Dictionary<Guid, BLEBaseService>();
        internal BluetoothRadio.BlePeripheral Peripheral;

        /// <summary>
        /// SensorDeviceType number of the sensor kind.
        /// </summary>
        public abstract byte DeviceType { get; }
        /// <summary>
        /// Advertised name.
        /// </summary>
        public string Name { get; internal set; }
        /// <summary>
        /// 6-byte address, least significant byte first.
        /// </summary>
        public byte[] Address { get; internal set; }
        /// <summary>
        /// True while connected; the scanner reconnects the device when it advertises again.
        /// </summary>
        public bool IsConnected => Peripheral != null && Peripheral.Connected;
        /// <summary>
        /// Device Information values (Bluetooth company id of the PnP ID, model number, serial number and
        /// software revision), read on connection.
        /// </summary>
        public ushort ManufacturerId { get; internal set; }
        public string ModelNum { get; internal set; }
        public string SerialNum { get; internal set; }
        public string SwVersion { get; internal set; }

        /// <summary>
        /// The attached service with this UUID, or null.
        /// </summary>
        public BLEBaseService GetService(Guid uuid)
        {
            lock (Services)
                return Services.TryGetValue(uuid, out BLEBaseService service) ? service : null;
        }

        /// <summary>
        /// What an advertisement must carry for the scanner to create this kind of device.
        /// </summary>
        public abstract DeviceFilter BuildDeviceFilter();

        /// <summary>
        /// The service with this UUID when it is of type T and ready, or null.
        /// </summary>
        protected T ReadyService<T>(Guid uuid) where T : BLEBaseService
        {
            return GetService(uuid) is T service && service.IsReady ? service : null;
        }
    }
}
