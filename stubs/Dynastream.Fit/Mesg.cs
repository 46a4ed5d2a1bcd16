// Stand-in for the Garmin FIT SDK (Dynastream.Fit): the message base with its field store, the FIT base-type
// codec and the FIT date_time, written from the public FIT protocol.
using System;
using System.Collections.Generic;
using System.Text;

namespace Dynastream.Fit
{
    /// <summary>
    /// A FIT message: its global number, its profile name and its raw (unscaled) field values by field number.
    /// </summary>
    public class Mesg
    {
        /// <summary>Byte size of each base type, indexed by base type number (type byte &amp; 0x1F).</summary>
        static readonly byte[] sizes = { 1, 1, 1, 2, 2, 4, 4, 1, 4, 8, 1, 2, 4, 1, 8, 8, 8 };

        internal readonly SortedDictionary<byte, (byte Type, object[] Values)> Fields = new SortedDictionary<byte, (byte Type, object[] Values)>();

        /// <summary>The message type name, e.g. "WorkoutStep".</summary>
        public string Name { get; }

        /// <summary>The global message number.</summary>
        public ushort Num { get; }

        /// <summary>Creates an empty message of the given type.</summary>
        protected internal Mesg(string name, ushort num)
        {
            Name = name;
            Num = num;
        }

        internal static Mesg Create(ushort num)
        {
            switch (num)
            {
                case 0: return new FileIdMesg();
                case 20: return new RecordMesg();
                case 23: return new DeviceInfoMesg();
                case 26: return new WorkoutMesg();
                case 27: return new WorkoutStepMesg();
                default: return new Mesg("Unknown", num);
            }
        }

        /// <summary>First raw value of a field; null when the field is absent or holds its invalid value.</summary>
        protected double? Get(byte num) => Fields.TryGetValue(num, out var f) ? f.Values[0] as double? : null;

        /// <summary>First value of a field as raw / scale - offset.</summary>
        protected float? Get(byte num, double scale, double offset) => (float?)(Get(num) / scale - offset);

        /// <summary>A string field; null when absent or empty.</summary>
        protected string GetString(byte num) => Fields.TryGetValue(num, out var f) ? f.Values[0] as string : null;

        /// <summary>Stores (value + offset) * scale as one value of the base type; null removes the field.</summary>
        protected void Set(byte num, byte type, double? value, double scale = 1, double offset = 0)
        {
            double? raw = (value + offset) * scale;
            if (raw == null)
                Fields.Remove(num);
            else
                Fields[num] = (type, new object[] { type == 0x88 || type == 0x89 ? raw.Value : Math.Round(raw.Value) });
        }

        /// <summary>Stores a string field; null removes it.</summary>
        protected void SetString(byte num, string value)
        {
            if (value == null)
                Fields.Remove(num);
            else
                Fields[num] = (0x07, new object[] { value });
        }

        internal void ReadField(byte num, byte type, byte[] b, int p, int size, bool bigEndian)
        {
            int t = type & 0x1F;
            if (size == 0)
                return;
            if (t == 7)
            {
                int end = Array.IndexOf(b, (byte)0, p, size);
                string s = Encoding.UTF8.GetString(b, p, (end < 0 ? p + size : end) - p);
                Fields[num] = (type, new object[] { s.Length == 0 ? null : s });
                return;
            }
            int w = t < sizes.Length ? sizes[t] : 1;
            if (t >= sizes.Length || size % w != 0)
            {
                t = 13;
                w = 1;
                type = 0x0D;
            }
            var values = new object[size / w];
            for (int i = 0; i < values.Length; i++)
            {
                ulong raw = 0;
                for (int k = 0; k < w; k++)
                    raw |= (ulong)b[p + i * w + (bigEndian ? w - 1 - k : k)] << (8 * k);
                if (raw != Invalid(t, w))
                    values[i] = t == 8 ? BitConverter.ToSingle(BitConverter.GetBytes((uint)raw), 0)
                        : t == 9 ? BitConverter.Int64BitsToDouble((long)raw)
                        : Signed(t) ? (long)(raw << (64 - 8 * w)) >> (64 - 8 * w)
                        : (double)raw;
            }
            Fields[num] = (type, values);
        }

        internal static byte[] FieldBytes((byte Type, object[] Values) field)
        {
            int t = field.Type & 0x1F;
            if (t == 7)
                return Encoding.UTF8.GetBytes((string)field.Values[0] + "\0");
            int w = sizes[t];
            var bytes = new byte[field.Values.Length * w];
            for (int i = 0; i < field.Values.Length; i++)
            {
                double? v = field.Values[i] as double?;
                ulong raw = v == null ? Invalid(t, w)
                    : t == 8 ? BitConverter.ToUInt32(BitConverter.GetBytes((float)v.Value), 0)
                    : t == 9 ? (ulong)BitConverter.DoubleToInt64Bits(v.Value)
                    : (ulong)(long)v.Value;
                for (int k = 0; k < w; k++)
                    bytes[i * w + k] = (byte)(raw >> (8 * k));
            }
            return bytes;
        }

        static bool Signed(int t) => t == 1 || t == 3 || t == 5 || t == 14;

        /// <summary>The invalid value of a base type: all ones, all ones but the sign bit (signed) or zero (the z types).</summary>
        static ulong Invalid(int t, int w)
        {
            ulong ones = w == 8 ? ulong.MaxValue : (1UL << (8 * w)) - 1;
            return Signed(t) ? ones >> 1 : (t >= 10 && t <= 12) || t == 16 ? 0 : ones;
        }
    }

    /// <summary>
    /// A FIT date_time: whole seconds since the FIT epoch, 1989-12-31T00:00:00Z.
    /// </summary>
    public class DateTime
    {
        static readonly System.DateTime epoch = new System.DateTime(1989, 12, 31, 0, 0, 0, DateTimeKind.Utc);
        readonly uint timeStamp;

        /// <summary>Converts a .NET time (a local or unspecified time is taken as local) to FIT time.</summary>
        public DateTime(System.DateTime dateTime)
        {
            timeStamp = (uint)(dateTime.ToUniversalTime() - epoch).TotalSeconds;
        }

        /// <summary>Seconds since the FIT epoch.</summary>
        public uint GetTimeStamp() => timeStamp;
    }
}
