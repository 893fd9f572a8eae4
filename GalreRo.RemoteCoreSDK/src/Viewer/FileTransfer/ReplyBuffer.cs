/*
 * Parses reply bodies and keeps the results for the operations. Each handler reads its body from
 * the reader and stores what it found in a property. The operation whose reply completes next then
 * reads that property. Values stay until a reply of the same kind replaces them, and Reset clears
 * only the compression flag. Data bodies may be compressed and are inflated through one shared
 * decompressor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Network;
using GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    /// <summary>
    /// Reads the body of every reply, first of all handlers, and keeps it for the operation that
    /// handles the reply after it. Compressed bodies are zlib streams of their own.
    /// </summary>
    internal class ReplyBuffer : FileTransferMessageHandler, IDisposable
    {
        /// <summary>
        /// These are bits of the u16 flags in each listing entry.
        /// </summary>
        private const ushort FolderFlag = 1, ExecutableFlag = 2;
        private readonly ZlibDecompressor _decompressor = new ZlibDecompressor();

        public bool IsCompressionSupported { get; private set; }
        public IReadOnlyList<FileTransferInfo> FileInfos { get; private set; } = new List<FileTransferInfo>();
        public string LastError { get; private set; }
        public byte[] DownloadData { get; private set; } = new byte[0];
        public ulong DownloadEndModified { get; private set; }

        public void Reset() => IsCompressionSupported = false;

        public override async Task HandleCompressionSupport(IViewerCoreBinaryReader input)
        {
            // Any nonzero byte turns compression on, after which the operations request and send
            // compressed chunks.
            IsCompressionSupported = await input.ReadByteAsync().ConfigureAwait(false) != 0;
        }

        public override async Task HandleFileList(IViewerCoreBinaryReader input)
        {
            var data = await ReadData(input).ConfigureAwait(false);
            // Listing layout: a u32 count, then per entry a u64 size, u64 modified time, u16
            // flags, u32 name length, and that many UTF-8 bytes.
            var count = BigEndianConverter.ReadUInt32(data, 0);
            // The starting capacity is capped at 4096 so a large count alone does not force a huge
            // allocation.
            var infos = new List<FileTransferInfo>((int)Math.Min(count, 4096));
            for (int i = 0, at = 4; i < count; i++)
            {
                var size = BigEndianConverter.ReadUInt64(data, at);
                var modified = BigEndianConverter.ReadUInt64(data, at + 8);
                var flags = BigEndianConverter.ReadUInt16(data, at + 16);
                var nameLength = (int)BigEndianConverter.ReadUInt32(data, at + 18);
                var name = System.Text.Encoding.UTF8.GetString(data, at + 22, nameLength);
                // Each entry takes 22 fixed bytes plus its name, so a 5-byte name moves at forward
                // by 27.
                at += 22 + nameLength;
                infos.Add(new FileTransferInfo(name)
                {
                    Size = size, LastModified = modified,
                    IsDirectory = (flags & FolderFlag) != 0, IsExecutable = (flags & ExecutableFlag) != 0
                });
            }
            FileInfos = infos;
        }

        public override async Task HandleMD5(IViewerCoreBinaryReader input)
        {
            // The digest is read and dropped so the next reply starts at its own first byte.
            await input.ReadBytesAsync(new byte[16], 16).ConfigureAwait(false);
        }

        public override async Task HandleDownloadData(IViewerCoreBinaryReader input)
        {
            DownloadData = await ReadData(input).ConfigureAwait(false);
        }

        public override async Task HandleDownloadEnd(IViewerCoreBinaryReader input)
        {
            // The leading byte is skipped; the u64 after it is the time DownloadOperation sets on
            // the file.
            await input.ReadByteAsync().ConfigureAwait(false);
            DownloadEndModified = await input.ReadUInt64Async().ConfigureAwait(false);
        }

        /// <summary>
        /// Nothing asks for folder sizes; the reply's bytes are read off the wire all the same.
        /// </summary>
        public override async Task HandleDirsize(IViewerCoreBinaryReader input)
        {
            await input.ReadUInt64Async().ConfigureAwait(false);
        }

        public override async Task HandleLastRequestFailed(IViewerCoreBinaryReader input)
        {
            LastError = await input.ReadUTF8Async().ConfigureAwait(false);
        }

        /// <summary>
        /// u8 compressed (or level), u32 compressed size, u32 raw size, then the data.
        /// </summary>
        private async Task<byte[]> ReadData(IViewerCoreBinaryReader input)
        {
            var compressed = await input.ReadByteAsync().ConfigureAwait(false) != 0;
            var size = (int)await input.ReadUInt32Async().ConfigureAwait(false);
            var rawSize = (int)await input.ReadUInt32Async().ConfigureAwait(false);
            var data = new byte[size];
            await input.ReadBytesAsync(data, size).ConfigureAwait(false);
            if (!compressed)
                return data;
            var raw = new byte[rawSize];
            // Reset runs first because each compressed body is its own zlib stream. A result
            // shorter than rawSize throws FileTransferOperationException.
            _decompressor.Reset();
            if (_decompressor.Decompress(data, 0, size, raw, 0, rawSize) != rawSize)
                throw new FileTransferOperationException("Compressed file transfer data is damaged");
            return raw;
        }

        public void Dispose() => _decompressor.Dispose();
    }
}
