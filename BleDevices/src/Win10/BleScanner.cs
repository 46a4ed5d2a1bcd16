// Scanner: matches advertisements against the device classes' filters, creates and connects the devices,
// and attaches and subscribes their services (through the radio; on Windows the OS Bluetooth API).
using System;
using System.Collections.Generic;
using System.Linq;
using Ble.Devices;
using Ble.Devices.Services;
using BluetoothRadio;

namespace Ble.Win10
{
    public class BleScanner
    {
        private readonly List<Tuple<Type, DeviceFilter>> filters;
        private readonly Dictionary<ulong, BLEBaseDevice> devices = new Dictionary<ulong, BLEBaseDevice>();
        private readonly BleAdapter adapter = BleAdapter.Default;

        /// <summary>
        /// Raised on the radio's thread when a new device has been connected and its services attached.
        /// </summary>
        public event Action<BLEBaseDevice> DeviceFound;

        /// <summary>
        /// Scans for these BLEBaseDevice classes; the first whose filter matches an advertisement is created.
        /// </summary>
        public BleScanner(params Type[] deviceClasses)
        {
            filters = deviceClasses.Select(t => Tuple.Create(t, ((BLEBaseDevice)Activator.CreateInstance(t)).BuildDeviceFilter())).ToList();
        }

        public void Start()
        {
            adapter.AdvertisementReceived += OnAdvertisement;
            adapter.StartScan();
        }

        /// <summary>
        /// Stops scanning and disconnects the devices.
        /// </summary>
        public void Stop()
        {
            adapter.StopScan();
            adapter.AdvertisementReceived -= OnAdvertisement;
            foreach (BLEBaseDevice device in Devices)
                device.Peripheral?.Disconnect();
        }

        public List<BLEBaseDevice> Devices
        {
            get
            {
                lock (devices)
                    return devices.Values.ToList();
            }
        }

        /// <summary>
        /// Creates and connects a new matching device, or reconnects a known one that advertises again.
        /// </summary>
        private void OnAdvertisement(BleAdvertisement advertisement)
        {
            BLEBaseDevice device;
            lock (devices)
                devices.TryGetValue(advertisement.Address, out device);
            if (device != null && device.IsConnected)
                return;
            Type type = device?.GetType() ?? filters.FirstOrDefault(f => f.Item2.Matches(advertisement.Name, advertisement.ServiceUuids))?.Item1;
            BlePeripheral peripheral = type == null ? null : adapter.Connect(advertisement.Address);
            if (peripheral == null)
                return;
            bool found = device == null;
            if (found)
            {
                device = (BLEBaseDevice)Activator.CreateInstance(type);
                device.Name = advertisement.Name;
                device.Address = BitConverter.GetBytes(advertisement.Address).Take(6).ToArray();
            }
            device.Peripheral = peripheral;
            foreach (GattService gatt in peripheral.Services)
            {
                BLEBaseService service = device.GetService(gatt.Uuid) ?? ServiceFactory.Create(gatt.Uuid);
                if (service == null)
                    continue;
                service.Device = device;
                service.Gatt = gatt;
                lock (device.Services)
                    device.Services[gatt.Uuid] = service;
                foreach (GattCharacteristic c in gatt.Characteristics)
                {
                    if (c.CanNotify)
                        c.ValueChanged += (ch, value) => service.OnValue(ch.Uuid, value);
                    if (c.CanRead)
                        service.OnValue(c.Uuid, c.Read());
                }
                service.Subscribed = true;
                service.OnReady();
            }
            if (found)
            {
                lock (devices)
                    devices[advertisement.Address] = device;
                DeviceFound?.Invoke(device);
            }
        }
    }
}
