using System;
using System.Text;
using System.Threading.Tasks;

namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    /// <summary>
    /// Big-endian reader over the session's input stream; extensions read their messages with it.
    /// </summary>
    public interface IViewerCoreBinaryReader : IDisposable
    {
        /// <summary>
        /// Multi-byte values are read in network (big-endian) byte order, matching what
        /// BigEndianConverter produces.
        /// </summary>
        byte ReadByte();
        ValueTask<byte> ReadByteAsync();
        ushort ReadUInt16();
        Task<ushort> ReadUInt16Async();
        uint ReadUInt32();
        Task<uint> ReadUInt32Async();
        ulong ReadUInt64();
        Task<ulong> ReadUInt64Async();
        short ReadInt16();
        int ReadInt32();
        Task<int> ReadInt32Async();
        long ReadInt64();
        /// <summary>
        /// The generic reads cover unmanaged types that have no named method here.
        /// </summary>
        Task<T> ReadAsync<T>() where T : unmanaged;
        T Read<T>() where T : unmanaged;
        void Read<T>(ref T data) where T : unmanaged;
        /// <summary>
        /// The overloads without an index fill the array from its start.
        /// </summary>
        int ReadBytes(byte[] bytes, int count);
        int ReadBytes(byte[] bytes, int index, int count);
        ValueTask<int> ReadBytesAsync(byte[] bytes, int count);
        ValueTask<int> ReadBytesAsync(byte[] bytes, int offset, int count);
        string ReadString(int count);
        string ReadString(int count, Encoding enc);
        Task<string> ReadStringAsync(int count);
        Task<string> ReadStringAsync(int count, Encoding enc);
        string ReadUTF8();
        Task<string> ReadUTF8Async();
    }
}
