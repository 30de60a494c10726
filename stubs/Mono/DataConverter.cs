// Stand-in for Mono's DataConverter, which no package serves: only the members that
// Message calls, each handing the work to System.Buffers.Binary.BinaryPrimitives.
using System;
using System.Buffers.Binary;

namespace Mono
{
    internal static class DataConverter
    {
        public static ushort UInt16FromLE(byte[] data, int index)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(index));
        }

        public static uint UInt32FromLE(byte[] data, int index)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(index));
        }

        public static ulong UInt64FromLE(byte[] data, int index)
        {
            return BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(index));
        }

        public static ushort UInt16FromBE(byte[] data, int index)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(index));
        }

        public static uint UInt32FromBE(byte[] data, int index)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(index));
        }

        public static ulong UInt64FromBE(byte[] data, int index)
        {
            return BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(index));
        }

        public static byte[] GetBytesLE(uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            return bytes;
        }
    }
}
