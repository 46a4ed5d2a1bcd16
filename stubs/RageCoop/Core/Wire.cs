// Wire format of the RageCoop stand-in, linked into its client and its relay server. Each frame is an Int32 length
// (little-endian) and that many bytes: a FrameKind byte and its fields, written with BinaryWriter.
using System;
using System.IO;
using System.Linq;

namespace RageCoop.Core
{
    /// <summary>
    /// Frame kinds and their fields. Hello: name (client to server). Welcome: own id, count, then id, name, x, y, z
    /// per player, own entry included. Join: id, name. Leave: id. Position: x, y, z from a client, id, x, y, z from
    /// the server. CustomEvent: hash, args (WriteArgs); the server forwards it unchanged.
    /// </summary>
    public enum FrameKind : byte
    {
        Hello,
        Welcome,
        Join,
        Leave,
        Position,
        CustomEvent,
    }

    /// <summary>
    /// Builds and reads frames, and encodes custom event arguments.
    /// </summary>
    public static class Wire
    {
        private static readonly TypeCode[] argTypes = { TypeCode.Boolean, TypeCode.SByte, TypeCode.Byte, TypeCode.Int16, TypeCode.UInt16, TypeCode.Int32, TypeCode.UInt32, TypeCode.Int64, TypeCode.Single, TypeCode.Double, TypeCode.String };

        /// <summary>
        /// The frame's bytes, length prefix included.
        /// </summary>
        public static byte[] Frame(FrameKind kind, Action<BinaryWriter> fields)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(0);
            writer.Write((byte)kind);
            fields(writer);
            writer.Seek(0, SeekOrigin.Begin);
            writer.Write((int)stream.Length - 4);
            return stream.ToArray();
        }

        /// <summary>
        /// Blocks until a whole frame has come; throws an IOException on a bad length, EndOfStreamException at the end.
        /// </summary>
        public static byte[] ReadFrame(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 1)
            {
                throw new IOException($"Bad frame length {length}");
            }
            byte[] payload = reader.ReadBytes(length);
            if (payload.Length < length)
            {
                throw new EndOfStreamException();
            }
            return payload;
        }

        /// <summary>
        /// Writes the count, then per argument a type byte (its TypeCode, +0x80 for an array, then an Int32 length)
        /// and the value(s). Takes the types of argTypes and their one-dimensional arrays.
        /// </summary>
        public static void WriteArgs(BinaryWriter writer, object[] args)
        {
            writer.Write(args.Length);
            foreach (object arg in args)
            {
                Array array = arg is string ? null : arg as Array;
                TypeCode code = Type.GetTypeCode(array?.GetType().GetElementType() ?? arg?.GetType());
                if (!argTypes.Contains(code))
                {
                    throw new ArgumentException($"A custom event can't carry {arg?.GetType().Name ?? "null"}");
                }
                writer.Write((byte)((int)code | (array == null ? 0 : 0x80)));
                if (array == null)
                {
                    WriteValue(writer, code, arg);
                    continue;
                }
                writer.Write(array.Length);
                foreach (object item in array)
                {
                    WriteValue(writer, code, item);
                }
            }
        }

        /// <summary>
        /// Reads what WriteArgs wrote, with the same types.
        /// </summary>
        public static object[] ReadArgs(BinaryReader reader)
        {
            object[] args = new object[reader.ReadInt32()];
            for (int i = 0; i < args.Length; i++)
            {
                byte tag = reader.ReadByte();
                TypeCode code = (TypeCode)(tag & 0x7F);
                if (!argTypes.Contains(code))
                {
                    throw new InvalidDataException($"Unknown argument type {tag}");
                }
                if ((tag & 0x80) == 0)
                {
                    args[i] = ReadValue(reader, code);
                    continue;
                }
                Array array = Array.CreateInstance(Type.GetType("System." + code), reader.ReadInt32());
                for (int j = 0; j < array.Length; j++)
                {
                    array.SetValue(ReadValue(reader, code), j);
                }
                args[i] = array;
            }
            return args;
        }

        private static void WriteValue(BinaryWriter writer, TypeCode code, object value)
        {
            switch (code)
            {
                case TypeCode.Boolean: writer.Write((bool)value); break;
                case TypeCode.SByte: writer.Write((sbyte)value); break;
                case TypeCode.Byte: writer.Write((byte)value); break;
                case TypeCode.Int16: writer.Write((short)value); break;
                case TypeCode.UInt16: writer.Write((ushort)value); break;
                case TypeCode.Int32: writer.Write((int)value); break;
                case TypeCode.UInt32: writer.Write((uint)value); break;
                case TypeCode.Int64: writer.Write((long)value); break;
                case TypeCode.Single: writer.Write((float)value); break;
                case TypeCode.Double: writer.Write((double)value); break;
                default: writer.Write((string)value); break;
            }
        }

        private static object ReadValue(BinaryReader reader, TypeCode code)
        {
            switch (code)
            {
                case TypeCode.Boolean: return reader.ReadBoolean();
                case TypeCode.SByte: return reader.ReadSByte();
                case TypeCode.Byte: return reader.ReadByte();
                case TypeCode.Int16: return reader.ReadInt16();
                case TypeCode.UInt16: return reader.ReadUInt16();
                case TypeCode.Int32: return reader.ReadInt32();
                case TypeCode.UInt32: return reader.ReadUInt32();
                case TypeCode.Int64: return reader.ReadInt64();
                case TypeCode.Single: return reader.ReadSingle();
                case TypeCode.Double: return reader.ReadDouble();
                default: return reader.ReadString();
            }
        }
    }
}
