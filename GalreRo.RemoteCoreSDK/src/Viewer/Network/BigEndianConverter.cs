using System;

namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    /// <summary>
    /// Converts unmanaged values to and from network (big-endian) byte order.
    /// </summary>
    internal static class BigEndianConverter
    {
        /// <summary>
        /// Copies sizeof(T) bytes, reversed on little-endian hosts; the int 1 becomes 00 00 00 01.
        /// The buffer must hold at least sizeof(T) bytes, starting at index 0.
        /// </summary>
        public static unsafe int ToBytes<T>(T data, byte[] buffer) where T : unmanaged
        {
            var size = sizeof(T);
            var bytes = (byte*)&data;
            for (var i = 0; i < size; i++)
            {
                buffer[i] = bytes[BitConverter.IsLittleEndian ? size - 1 - i : i];
            }
            return size;
        }

        public static T FromBytes<T>(byte[] buffer) where T : unmanaged
        {
            var value = new T();
            FromBytes(buffer, ref value);
            return value;
        }

        /// <summary>
        /// Reverse of ToBytes: the first sizeof(T) bytes of the buffer are read in network order
        /// into data.
        /// </summary>
        public static unsafe void FromBytes<T>(byte[] buffer, ref T data) where T : unmanaged
        {
            var size = sizeof(T);
            fixed (T* target = &data)
            {
                var bytes = (byte*)target;
                for (var i = 0; i < size; i++)
                {
                    bytes[BitConverter.IsLittleEndian ? size - 1 - i : i] = buffer[i];
                }
            }
        }

        public static ushort ReadUInt16(byte[] buffer, int index) => (ushort)ReadInt16(buffer, index);

        /// <summary>
        /// The shifts run in int and the cast keeps the low 16 bits, so FF FE gives -2 as short and
        /// 65534 as ushort.
        /// </summary>
        public static short ReadInt16(byte[] buffer, int index) => (short)(buffer[index] << 8 | buffer[index + 1]);

        public static uint ReadUInt32(byte[] buffer, int index) => (uint)ReadInt32(buffer, index);

        public static int ReadInt32(byte[] buffer, int index) =>
            buffer[index] << 24 | buffer[index + 1] << 16 | buffer[index + 2] << 8 | buffer[index + 3];

        public static ulong ReadUInt64(byte[] buffer, int index) => (ulong)ReadInt64(buffer, index);

        /// <summary>
        /// The low word is read as uint so it is not sign-extended; an int would set every high bit
        /// whenever its top bit was 1.
        /// </summary>
        public static long ReadInt64(byte[] buffer, int index) =>
            (long)ReadUInt32(buffer, index) << 32 | ReadUInt32(buffer, index + 4);
    }
}
