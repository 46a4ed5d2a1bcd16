// Stand-in for the Garmin FIT SDK (Dynastream.Fit): the FIT file decoder and the message broadcaster, written
// from the public FIT protocol.
using System;
using System.IO;
using System.Text;

namespace Dynastream.Fit
{
    /// <summary>Handles a decoded message.</summary>
    public delegate void MesgEventHandler(object sender, MesgEventArgs e);

    /// <summary>Handles a decoded definition message.</summary>
    public delegate void MesgDefinitionEventHandler(object sender, MesgDefinitionEventArgs e);

    /// <summary>Carries a decoded message, typed (RecordMesg, WorkoutMesg, ...) where the stand-in knows its type.</summary>
    public class MesgEventArgs : EventArgs
    {
        /// <summary>The decoded message.</summary>
        public Mesg mesg;

        /// <summary>Wraps a message.</summary>
        public MesgEventArgs(Mesg mesg)
        {
            this.mesg = mesg;
        }
    }

    /// <summary>Raised for each definition message read.</summary>
    public class MesgDefinitionEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Reads FIT files: 12- or 14-byte headers, chained files, both byte orders, redefined local types,
    /// compressed-timestamp headers and developer fields (skipped).
    /// </summary>
    public class Decode
    {
        class Definition
        {
            public ushort Num;
            public bool BigEndian;
            public byte[] Fields;
            public int DevSize;
        }

        /// <summary>Raised for each data message.</summary>
        public event MesgEventHandler MesgEvent;

        /// <summary>Raised for each definition message.</summary>
        public event MesgDefinitionEventHandler MesgDefinitionEvent;

        /// <summary>True when the stream starts with a FIT header; the stream is left at its start.</summary>
        public bool IsFIT(Stream stream)
        {
            var b = new byte[14];
            stream.Position = 0;
            int n = stream.Read(b, 0, b.Length);
            stream.Position = 0;
            return IsHeader(b, 0, n);
        }

        /// <summary>
        /// True when every (chained) file in the stream has a good file CRC, and a good header CRC where one is
        /// set; the stream is left at its start.
        /// </summary>
        public bool CheckIntegrity(Stream stream)
        {
            byte[] b = ReadAll(stream);
            stream.Position = 0;
            long p = 0;
            while (p < b.Length)
            {
                if (!IsHeader(b, (int)p, b.Length))
                    return false;
                long end = p + b[p] + BitConverter.ToUInt32(b, (int)p + 4) + 2;
                if (end > b.Length || Crc(b, (int)p, (int)(end - p)) != 0
                    || (b[p] == 14 && (b[p + 12] | b[p + 13]) != 0 && Crc(b, (int)p, 14) != 0))
                    return false;
                p = end;
            }
            return b.Length > 0;
        }

        /// <summary>Reads the whole stream from its start and raises the events; throws on malformed data.</summary>
        public bool Read(Stream stream)
        {
            byte[] b = ReadAll(stream);
            int p = 0;
            while (p < b.Length)
            {
                if (!IsHeader(b, p, b.Length))
                    throw new InvalidDataException("Not a FIT header at byte " + p);
                int end = p + b[p] + (int)BitConverter.ToUInt32(b, p + 4);
                var definitions = new Definition[16];
                uint lastTime = 0;
                for (p += b[p]; p < end;)
                {
                    byte h = b[p++];
                    if ((h & 0xC0) == 0x40)
                    {
                        bool big = b[p + 1] == 1;
                        var d = new Definition { BigEndian = big, Num = (ushort)(big ? b[p + 2] << 8 | b[p + 3] : b[p + 3] << 8 | b[p + 2]), Fields = new byte[b[p + 4] * 3] };
                        Array.Copy(b, p + 5, d.Fields, 0, d.Fields.Length);
                        p += 5 + d.Fields.Length;
                        if ((h & 0x20) != 0)
                            for (int n = b[p++]; n > 0; n--, p += 3)
                                d.DevSize += b[p + 1];
                        definitions[h & 0x0F] = d;
                        MesgDefinitionEvent?.Invoke(this, new MesgDefinitionEventArgs());
                        continue;
                    }
                    bool compressed = (h & 0x80) != 0;
                    Definition def = definitions[compressed ? (h >> 5) & 3 : h & 0x0F] ?? throw new InvalidDataException("Undefined local message type at byte " + (p - 1));
                    Mesg mesg = Mesg.Create(def.Num);
                    for (int i = 0; i < def.Fields.Length; p += def.Fields[i + 1], i += 3)
                        mesg.ReadField(def.Fields[i], def.Fields[i + 2], b, p, def.Fields[i + 1], def.BigEndian);
                    p += def.DevSize;
                    if (compressed)
                    {
                        uint offset = h & 0x1Fu;
                        lastTime = (lastTime & ~0x1Fu) + offset + (offset < (lastTime & 0x1F) ? 0x20u : 0);
                        mesg.Fields[253] = (0x86, new object[] { (double)lastTime });
                    }
                    else if (mesg.Fields.TryGetValue(253, out var t) && t.Values[0] is double time)
                        lastTime = (uint)time;
                    MesgEvent?.Invoke(this, new MesgEventArgs(mesg));
                }
                p = end + 2;
            }
            return true;
        }

        static bool IsHeader(byte[] b, int p, int n) =>
            n - p >= 12 && (b[p] == 12 || b[p] == 14) && n - p >= b[p] && Encoding.ASCII.GetString(b, p + 8, 4) == ".FIT";

        static byte[] ReadAll(Stream stream)
        {
            var copy = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        /// <summary>The FIT CRC-16 (polynomial 0xA001, reflected, initial 0).</summary>
        internal static ushort Crc(byte[] b, int p, int n)
        {
            ushort crc = 0;
            for (int i = p; i < p + n; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }

    /// <summary>Passes the decoder's messages on by type.</summary>
    public class MesgBroadcaster
    {
        /// <summary>Raised for every message.</summary>
        public event MesgEventHandler MesgEvent;

        /// <summary>Raised for record messages (RecordMesg).</summary>
        public event MesgEventHandler RecordMesgEvent;

        /// <summary>Raised for workout messages (WorkoutMesg).</summary>
        public event MesgEventHandler WorkoutMesgEvent;

        /// <summary>Raised for workout_step messages (WorkoutStepMesg).</summary>
        public event MesgEventHandler WorkoutStepMesgEvent;

        /// <summary>Takes a decoded message and raises MesgEvent and the event of its type.</summary>
        public void OnMesg(object sender, MesgEventArgs e)
        {
            MesgEvent?.Invoke(this, e);
            switch (e.mesg.Num)
            {
                case 20: RecordMesgEvent?.Invoke(this, e); break;
                case 26: WorkoutMesgEvent?.Invoke(this, e); break;
                case 27: WorkoutStepMesgEvent?.Invoke(this, e); break;
            }
        }

        /// <summary>Takes a definition message; the decoder already types the messages, so nothing is kept.</summary>
        public void OnMesgDefinition(object sender, MesgDefinitionEventArgs e)
        {
        }
    }
}
