// Stand-in for the Garmin FIT SDK (Dynastream.Fit): the FIT file encoder, written from the public FIT protocol.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Dynastream.Fit
{
    /// <summary>FIT protocol version written in the file header.</summary>
    public enum ProtocolVersion
    {
        V10 = 0x10,
        V20 = 0x20
    }

    /// <summary>
    /// Writes a FIT file: a 14-byte header, little-endian messages on local type 0 (a definition whenever the
    /// field set changes) and the file CRC. The stream must be readable and seekable.
    /// </summary>
    public class Encode
    {
        const ushort ProfileVersion = 2100;
        readonly ProtocolVersion version;
        Stream stream;
        long start;
        byte[] lastDefinition;

        /// <summary>Creates an encoder for the given protocol version.</summary>
        public Encode(ProtocolVersion version)
        {
            this.version = version;
        }

        /// <summary>Starts a file at the stream's position, with room for the header.</summary>
        public void Open(Stream stream)
        {
            this.stream = stream;
            start = stream.Position;
            lastDefinition = null;
            stream.Write(new byte[14], 0, 14);
        }

        /// <summary>Writes a message, preceded by its definition when that differs from the last one written.</summary>
        public void Write(Mesg mesg)
        {
            var definition = new List<byte> { 0x40, 0, 0, (byte)mesg.Num, (byte)(mesg.Num >> 8), (byte)mesg.Fields.Count };
            var data = new List<byte> { 0 };
            foreach (var field in mesg.Fields)
            {
                byte[] bytes = Mesg.FieldBytes(field.Value);
                definition.AddRange(new[] { field.Key, (byte)bytes.Length, field.Value.Type });
                data.AddRange(bytes);
            }
            if (lastDefinition == null || !lastDefinition.SequenceEqual(definition))
            {
                lastDefinition = definition.ToArray();
                stream.Write(lastDefinition, 0, lastDefinition.Length);
            }
            stream.Write(data.ToArray(), 0, data.Count);
        }

        /// <summary>Writes the header (data size, header CRC) and appends the file CRC; the stream stays open.</summary>
        public void Close()
        {
            long end = stream.Position;
            var header = new byte[14];
            header[0] = 14;
            header[1] = (byte)version;
            BitConverter.GetBytes(ProfileVersion).CopyTo(header, 2);
            BitConverter.GetBytes((uint)(end - start - 14)).CopyTo(header, 4);
            Encoding.ASCII.GetBytes(".FIT").CopyTo(header, 8);
            BitConverter.GetBytes(Decode.Crc(header, 0, 12)).CopyTo(header, 12);
            stream.Position = start;
            stream.Write(header, 0, header.Length);
            var file = new byte[end - start];
            stream.Position = start;
            for (int n = 0; n < file.Length;)
                n += stream.Read(file, n, file.Length - n);
            stream.Write(BitConverter.GetBytes(Decode.Crc(file, 0, file.Length)), 0, 2);
        }
    }
}
