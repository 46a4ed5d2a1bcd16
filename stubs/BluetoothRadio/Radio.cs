// Stand-in for the Bluetooth LE radio (on Windows the OS Bluetooth API): scanning with advertisements,
// connection, GATT services and characteristics with read, write and notify. The peripherals are the
// simulated sensors listed in a text file (see Sensors.cs), re-read when it changes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace BluetoothRadio
{
    /// <summary>
    /// One advertisement received while scanning.
    /// </summary>
    public class BleAdvertisement
    {
        public ulong Address;
        public string Name;
        public List<Guid> ServiceUuids;
    }

    /// <summary>
    /// The PC's radio. Every 250 ms it re-reads the device file if it changed, reports an advertisement of
    /// each peripheral while scanning, and notifies the subscribed characteristics of connected ones.
    /// </summary>
    public class BleAdapter
    {
        /// <summary>
        /// File listing the simulated peripherals, one per line; relative to the game folder.
        /// </summary>
        public static string DeviceFile = "devices.txt";
        /// <summary>
        /// The radio of the PC.
        /// </summary>
        public static readonly BleAdapter Default = new BleAdapter();

        /// <summary>
        /// Raised for each advertisement while scanning, on the radio's thread.
        /// </summary>
        public event Action<BleAdvertisement> AdvertisementReceived;

        private readonly Dictionary<string, BlePeripheral> peripherals = new Dictionary<string, BlePeripheral>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private Timer timer;
        private DateTime fileTime;
        private bool scanning;

        public void StartScan()
        {
            scanning = true;
            if (timer == null)
                timer = new Timer(_ => Tick(), null, 0, 250);
        }

        public void StopScan()
        {
            scanning = false;
        }

        /// <summary>
        /// Connects the peripheral with this address, or returns null when none is in range.
        /// </summary>
        public BlePeripheral Connect(ulong address)
        {
            lock (peripherals)
            {
                BlePeripheral p = peripherals.Values.FirstOrDefault(x => x.Address == address);
                if (p != null && !p.Connected)
                {
                    p.Connected = true;
                    Console.WriteLine("[ble] " + p.Name + " connected");
                }
                return p;
            }
        }

        private void Tick()
        {
            if (!Monitor.TryEnter(peripherals))
                return;
            try
            {
                Reload();
                foreach (BlePeripheral p in peripherals.Values)
                {
                    if (scanning)
                        AdvertisementReceived?.Invoke(new BleAdvertisement { Address = p.Address, Name = p.Name, ServiceUuids = p.Services.Select(s => s.Uuid).ToList() });
                    if (p.Connected)
                        foreach (GattCharacteristic c in p.Services.SelectMany(s => s.Characteristics))
                            c.NotifyValue();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[ble] " + e);
            }
            finally
            {
                Monitor.Exit(peripherals);
            }
        }

        /// <summary>
        /// Adds, updates and removes peripherals after the file changed. A line is "name, kind, key=value, ...";
        /// blank lines and lines starting with # are skipped.
        /// </summary>
        private void Reload()
        {
            DateTime time = File.Exists(DeviceFile) ? File.GetLastWriteTimeUtc(DeviceFile) : DateTime.MinValue;
            if (time == fileTime)
                return;
            fileTime = time;
            var listed = new HashSet<string>();
            foreach (string line in time == DateTime.MinValue ? new string[0] : File.ReadAllLines(DeviceFile))
            {
                string[] fields = line.Split(',').Select(f => f.Trim()).ToArray();
                if (fields[0].Length == 0 || fields[0].StartsWith("#"))
                    continue;
                string kind = fields.Length > 1 ? fields[1].ToLowerInvariant() : "";
                string key = fields[0] + "|" + kind;
                if (!peripherals.TryGetValue(key, out BlePeripheral p))
                {
                    p = new BlePeripheral(fields[0]);
                    if (!Sensors.Build(p, kind, clock))
                    {
                        Console.WriteLine("[ble] unknown device kind: " + line);
                        continue;
                    }
                    peripherals[key] = p;
                }
                var values = new Dictionary<string, string>();
                foreach (string f in fields.Skip(2))
                    if (f.IndexOf('=') > 0)
                        values[f.Substring(0, f.IndexOf('=')).Trim().ToLowerInvariant()] = f.Substring(f.IndexOf('=') + 1).Trim();
                p.Values = values;
                listed.Add(key);
            }
            foreach (string key in peripherals.Keys.Where(k => !listed.Contains(k)).ToList())
            {
                peripherals[key].Disconnect();
                peripherals.Remove(key);
            }
        }
    }

    /// <summary>
    /// A simulated sensor in range of the radio.
    /// </summary>
    public class BlePeripheral
    {
        public string Name { get; }
        public ulong Address { get; }
        public bool Connected { get; internal set; }
        public List<GattService> Services { get; } = new List<GattService>();
        internal Dictionary<string, string> Values = new Dictionary<string, string>();

        internal BlePeripheral(string name)
        {
            Name = name;
            // A static random address (top two bits set) derived from the name, so it stays the same across runs.
            ulong hash = 14695981039346656037;
            foreach (char ch in name)
                hash = (hash ^ ch) * 1099511628211;
            Address = 0xC00000000000 | (hash & 0x3FFFFFFFFFFF);
        }

        /// <summary>
        /// Drops the connection and its subscriptions.
        /// </summary>
        public void Disconnect()
        {
            if (Connected)
                Console.WriteLine("[ble] " + Name + " disconnected");
            Connected = false;
            foreach (GattCharacteristic c in Services.SelectMany(s => s.Characteristics))
                c.Unsubscribe();
        }

        internal void Add(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Services.Add(new GattService { Uuid = uuid, Characteristics = characteristics.ToList() });
        }

        internal string Text(string key, string fallback = "")
        {
            return Values.TryGetValue(key, out string s) ? s : fallback;
        }

        internal float Get(string key)
        {
            return float.TryParse(Text(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0;
        }

        internal void Log(string written)
        {
            Console.WriteLine("[ble] " + Name + " <- " + written);
        }
    }

    /// <summary>
    /// A GATT service of a peripheral.
    /// </summary>
    public class GattService
    {
        public Guid Uuid { get; internal set; }
        public List<GattCharacteristic> Characteristics { get; internal set; }
    }

    /// <summary>
    /// A GATT characteristic. A notifying one with a value sends it every 250 ms while subscribed.
    /// </summary>
    public class GattCharacteristic
    {
        private readonly Func<byte[]> value;
        private readonly Action<byte[]> written;

        public Guid Uuid { get; }
        public bool CanRead => value != null && !CanNotify;
        public bool CanWrite => written != null;
        public bool CanNotify { get; }
        /// <summary>
        /// Notifications and indications; subscribing enables them until the connection drops.
        /// </summary>
        public event Action<GattCharacteristic, byte[]> ValueChanged;

        internal GattCharacteristic(Guid uuid, Func<byte[]> value, Action<byte[]> written, bool notify)
        {
            Uuid = uuid;
            this.value = value;
            this.written = written;
            CanNotify = notify;
        }

        public byte[] Read()
        {
            return CanRead ? value() : null;
        }

        public void Write(byte[] data)
        {
            written?.Invoke(data);
        }

        internal void Notify(byte[] data)
        {
            ValueChanged?.Invoke(this, data);
        }

        internal void NotifyValue()
        {
            if (CanNotify && value != null && ValueChanged != null)
                Notify(value());
        }

        internal void Unsubscribe()
        {
            ValueChanged = null;
        }
    }
}
