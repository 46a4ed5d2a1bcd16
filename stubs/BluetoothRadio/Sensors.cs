// Stand-in for the sensors themselves: the GATT table of each kind of simulated peripheral, the bytes of its
// characteristics built from the values of its line (standard profile layouts), and the decoding of what is
// written to it, printed as "[ble] NAME <- ...".
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BluetoothRadio
{
    internal static class Sensors
    {
        private const double WHEEL_CIRCUMFERENCE_M = 2.096;
        // Key ids of the controller's key characteristic: the index in this list.
        private static readonly string[] KeyNames = ("ZP_A ZP_B ZP_Y ZP_Z ZP_UpArrow ZP_DownArrow ZP_LeftArrow ZP_RightArrow ZP_Left_On " +
            "ZP_Left_Shift ZP_Right_Shift ZP_Left_Brake ZP_Right_Brake ZP_Left_Joy ZP_Right_Joy " +
            "ZR_A ZR_B ZR_Y ZR_Z ZR_UpArrow ZR_DownArrow ZR_LeftArrow ZR_RightArrow ZR_Left_On " +
            "ZR_Left_Shift_Up ZR_Left_Shift_Down ZR_Right_Shift_Up ZR_Right_Shift_Down ZR_Left_Joy ZR_Right_Joy " +
            "ZC_Left_Shift ZC_Right_Shift " +
            "WH_Left_Up WH_Left_Down WH_Right_Up WH_Right_Down WH_Left_Shift_Up WH_Left_Shift_Down WH_Left WH_Right").Split(' ');

        /// <summary>
        /// Adds the services of a kind (trainer, kickr, hr, csc, footpod, sterzo, controller) and the Device
        /// Information service; false for an unknown kind.
        /// </summary>
        internal static bool Build(BlePeripheral p, string kind, Stopwatch clock)
        {
            switch (kind)
            {
                case "trainer":
                case "kickr":
                    // Fitness Machine: Indoor Bike Data with speed (0.01 km/h) when the line gives one (flag bit 0 clear),
                    // cadence (0.5 rpm) and power (W).
                    p.Add(Sig(0x1826),
                        Notified(Sig(0x2AD2), () => Pack(w =>
                        {
                            w.Write((ushort)(p.Values.ContainsKey("speed") ? 0x0044 : 0x0045));
                            if (p.Values.ContainsKey("speed"))
                                w.Write((ushort)Math.Round(p.Get("speed") * 360));
                            w.Write((ushort)Math.Round(p.Get("cadence") * 2));
                            w.Write((short)Math.Round(p.Get("power")));
                        })),
                        ControlPoint(p));
                    p.Add(Vendor(0x0100), Written(Vendor(0x0101), v => p.Log("road feel " + (v[0] == 0 ? "smooth" : v[0] == 1 ? "hazard" : "hazard_" + v[0]))));
                    if (kind == "kickr")
                        p.Add(Vendor(0x0200), Written(Vendor(0x0201), v => p.Log("gear ratio " + (BitConverter.ToUInt16(v, 0) / 100f).ToString("0.00", CultureInfo.InvariantCulture))));
                    break;
                case "hr":
                    p.Add(Sig(0x180D), Notified(Sig(0x2A37), () => new byte[] { 0, (byte)p.Get("bpm") }));
                    break;
                case "csc":
                    // Cycling Speed and Cadence: cumulative revolutions and the time of the last one (1/1024 s).
                    var wheel = new Revolutions();
                    var crank = new Revolutions();
                    p.Add(Sig(0x1816),
                        Notified(Sig(0x2A5B), () =>
                        {
                            wheel.Advance(p.Get("speed") / WHEEL_CIRCUMFERENCE_M, clock.Elapsed.TotalSeconds);
                            crank.Advance(p.Get("cadence") / 60, clock.Elapsed.TotalSeconds);
                            return Pack(w =>
                            {
                                w.Write((byte)CscFeatures(p));
                                if (p.Values.ContainsKey("speed"))
                                {
                                    w.Write(wheel.Count);
                                    w.Write(wheel.EventTime);
                                }
                                if (p.Values.ContainsKey("cadence"))
                                {
                                    w.Write((ushort)crank.Count);
                                    w.Write(crank.EventTime);
                                }
                            });
                        }),
                        Readable(Sig(0x2A5C), () => BitConverter.GetBytes((ushort)CscFeatures(p))));
                    break;
                case "footpod":
                    // Running Speed and Cadence: speed (1/256 m/s) and cadence (steps/min).
                    p.Add(Sig(0x1814), Notified(Sig(0x2A53), () => Pack(w =>
                    {
                        w.Write((byte)0);
                        w.Write((ushort)Math.Round(p.Get("speed") * 256));
                        w.Write((byte)p.Get("cadence"));
                    })));
                    break;
                case "sterzo":
                    // Steering angle in 0.1 degree.
                    p.Add(Vendor(0x0300), Notified(Vendor(0x0301), () => BitConverter.GetBytes((short)Math.Round(p.Get("angle") * 10))));
                    break;
                case "controller":
                    // Held keys: a (key id, value) byte pair for each.
                    p.Add(Vendor(0x0400), Notified(Vendor(0x0401), () => p.Text("pressed").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(k => Array.IndexOf(KeyNames, k)).Where(i => i >= 0).SelectMany(i => new[] { (byte)i, (byte)1 }).ToArray()));
                    break;
                default:
                    return false;
            }
            p.Add(Sig(0x180A),
                Readable(Sig(0x2A24), () => Encoding.UTF8.GetBytes(p.Text("model", "1"))),
                Readable(Sig(0x2A25), () => Encoding.UTF8.GetBytes(p.Text("serial", (p.Address & 0xFFFF).ToString()))),
                Readable(Sig(0x2A28), () => Encoding.UTF8.GetBytes(p.Text("sw", "1"))),
                Readable(Sig(0x2A50), () => Pack(w =>
                {
                    w.Write((byte)1);
                    w.Write((ushort)p.Get("manufacturer"));
                    w.Write((ushort)0);
                    w.Write((ushort)0);
                })));
            return true;
        }

        /// <summary>
        /// Fitness Machine Control Point: prints request control (0x00), target power (0x05) and the grade of the
        /// simulation parameters (0x11), and indicates the response.
        /// </summary>
        private static GattCharacteristic ControlPoint(BlePeripheral p)
        {
            GattCharacteristic cp = null;
            cp = new GattCharacteristic(Sig(0x2AD9), null, v =>
            {
                string text = v[0] == 0x00 ? "request control"
                    : v[0] == 0x05 ? "target power " + BitConverter.ToInt16(v, 1) + " W"
                    : v[0] == 0x11 ? "grade " + (BitConverter.ToInt16(v, 3) / 100f).ToString("0.0", CultureInfo.InvariantCulture) + " %"
                    : null;
                p.Log(text ?? "op code " + v[0]);
                cp.Notify(new byte[] { 0x80, v[0], (byte)(text != null ? 1 : 2) });
            }, true);
            return cp;
        }

        private static int CscFeatures(BlePeripheral p)
        {
            return (p.Values.ContainsKey("speed") ? 1 : 0) | (p.Values.ContainsKey("cadence") ? 2 : 0);
        }

        private class Revolutions
        {
            public uint Count;
            public ushort EventTime;
            private double next = double.NaN;

            /// <summary>
            /// Counts the whole revolutions made up to now at this rate and keeps the time of the last one.
            /// </summary>
            public void Advance(double perSecond, double now)
            {
                if (perSecond <= 0)
                {
                    next = double.NaN;
                    return;
                }
                if (double.IsNaN(next) || next < now - 2)
                    next = now;
                for (; next <= now; next += 1 / perSecond)
                {
                    Count++;
                    EventTime = (ushort)(long)(next * 1024);
                }
            }
        }

        private static GattCharacteristic Notified(Guid uuid, Func<byte[]> value) => new GattCharacteristic(uuid, value, null, true);
        private static GattCharacteristic Readable(Guid uuid, Func<byte[]> value) => new GattCharacteristic(uuid, value, null, false);
        private static GattCharacteristic Written(Guid uuid, Action<byte[]> written) => new GattCharacteristic(uuid, null, written, false);

        private static Guid Sig(ushort id) => new Guid((uint)id, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5f, 0x9b, 0x34, 0xfb);
        private static Guid Vendor(ushort id) => new Guid(0xa3c80000u | id, 0x4f1e, 0x4b7a, 0x9c, 0x2d, 0x5e, 0x6f, 0x7a, 0x8b, 0x9c, 0x0d);

        private static byte[] Pack(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
                write(writer);
            return stream.ToArray();
        }
    }
}
