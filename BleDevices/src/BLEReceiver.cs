// The receiver the mod uses: scans for the sensor classes, lists the devices, and raises controller key events.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Ble.Devices;
using Ble.Devices.Services;
using Ble.Win10;

namespace BLE_Receiver
{
    /// <summary>
    /// A controller key went down: longPress is false at once, then true when still held after the long-press time.
    /// </summary>
    public delegate void KeyPadKeyDownHandler(BLEReceiverDeviceInfo deviceInfo, Guid serviceUuid, GamePadKeyMap.GamePadKey key, bool longPress);

    /// <summary>
    /// A controller key went up, after a short or a long press; timePressed in ms.
    /// </summary>
    public delegate void KeyPadKeyUpHandler(BLEReceiverDeviceInfo deviceInfo, Guid serviceUuid, GamePadKeyMap.GamePadKey key, long timePressed);

    /// <summary>
    /// A found device: identity, presence, Device Information values and the device object.
    /// </summary>
    public class BLEReceiverDeviceInfo
    {
        public BLEBaseDevice Device { get; }
        public string Name => Device.Name;
        public byte[] DeviceAddress => Device.Address;
        /// <summary>
        /// SensorDeviceType number.
        /// </summary>
        public byte DeviceType => Device.DeviceType;
        /// <summary>
        /// True while the device is connected.
        /// </summary>
        public bool Present => Device != null && Device.IsConnected;
        public ushort ManufacturerId => Device.ManufacturerId;
        public string ModelNum => Device.ModelNum;
        public string SerialNum => Device.SerialNum;
        public string SwVersion => Device.SwVersion;

        /// <summary>
        /// A null device stands for a type with no device: it is not present.
        /// </summary>
        public BLEReceiverDeviceInfo(BLEBaseDevice device)
        {
            Device = device;
        }
    }

    /// <summary>
    /// Finds and connects the sensors, and turns controller key changes into key down/long press/up events.
    /// </summary>
    public class BLEReceiver
    {
        private class HeldKey
        {
            public BLEReceiverDeviceInfo Info;
            public GamePadKeyMap.GamePadKey Key;
            public Stopwatch Time;
            public bool Long;
        }

        private readonly BleScanner scanner = new BleScanner(typeof(KickrDevice), typeof(TrainerDevice), typeof(HeartRateDevice),
            typeof(CadenceSpeedDevice), typeof(FootpodDevice), typeof(SterzoDevice), typeof(ControllerDevice));
        private readonly List<BLEReceiverDeviceInfo> devices = new List<BLEReceiverDeviceInfo>();
        private readonly List<HeldKey> held = new List<HeldKey>();
        private Timer longPressTimer;

        /// <summary>
        /// Hold time after which a key counts as a long press.
        /// </summary>
        private const int LongPressTime_ms = 1000;

        /// <summary>
        /// Raised on press with longPress false, and again with true once held for LongPressTime_ms.
        /// </summary>
        public event KeyPadKeyDownHandler KeyPadKeyDown;
        /// <summary>
        /// Raised on release, after a long press too.
        /// </summary>
        public event KeyPadKeyUpHandler KeyPadKeyUp;

        public BLEReceiver()
        {
            scanner.DeviceFound += OnDeviceFound;
        }

        public void Start()
        {
            scanner.Start();
            longPressTimer = new Timer(_ => CheckLongPress(), null, 50, 50);
        }

        /// <summary>
        /// Stops scanning and disconnects the devices.
        /// </summary>
        public void Stop()
        {
            longPressTimer?.Dispose();
            scanner.Stop();
        }

        /// <summary>
        /// Every device found so far; Present tells which are connected.
        /// </summary>
        public List<BLEReceiverDeviceInfo> GetDevices()
        {
            lock (devices)
                return new List<BLEReceiverDeviceInfo>(devices);
        }

        private void OnDeviceFound(BLEBaseDevice device)
        {
            var info = new BLEReceiverDeviceInfo(device);
            lock (devices)
                devices.Add(info);
            if (device.GetService(ServiceFactory.GamePadService_UUID) is GamePadService keys)
                keys.KeyChanged += (key, down) => OnKeyChanged(info, key, down);
        }

        private void OnKeyChanged(BLEReceiverDeviceInfo info, GamePadKeyMap.GamePadKey key, bool down)
        {
            HeldKey h;
            lock (held)
            {
                h = held.Find(x => x.Info == info && x.Key.Name == key.Name);
                if (down == (h != null))
                    return;
                if (down)
                    held.Add(new HeldKey { Info = info, Key = key, Time = Stopwatch.StartNew() });
                else
                    held.Remove(h);
            }
            if (down)
                KeyPadKeyDown?.Invoke(info, ServiceFactory.GamePadService_UUID, key, false);
            else
                KeyPadKeyUp?.Invoke(info, ServiceFactory.GamePadService_UUID, h.Key, h.Time.ElapsedMilliseconds);
        }

        private void CheckLongPress()
        {
            List<HeldKey> due;
            lock (held)
            {
                due = held.FindAll(h => !h.Long && h.Time.ElapsedMilliseconds >= LongPressTime_ms);
                due.ForEach(h => h.Long = true);
            }
            foreach (HeldKey h in due)
                KeyPadKeyDown?.Invoke(h.Info, ServiceFactory.GamePadService_UUID, h.Key, true);
        }
    }
}
