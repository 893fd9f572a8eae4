using System;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    /// <summary>
    /// Writes the file transfer requests: a u32 code, then the body; strings are a u32 byte count
    /// and UTF-8, sizes and times u64.
    /// </summary>
    internal class Sender
    {
        private readonly IViewerCoreBinaryWriter _writer;

        public Sender(IViewerCoreBinaryWriter writer)
        {
            _writer = writer;
        }

        private Task Send(FileTransferMessageCode code, Action<IProtocolMessageBuilder> body = null) =>
            _writer.WriteMessage(m =>
            {
                m.AddValue((uint)code);
                body?.Invoke(m);
            });

        public Task SendCompressionSupportRequest() => Send(FileTransferMessageCode.CompressionSupportRequest);

        public Task SendFileListRequest(string path, bool compressed) =>
            Send(FileTransferMessageCode.FileListRequest, m => m.AddValue((byte)(compressed ? 1 : 0)).AddUtf8String(path));

        public Task SendUploadStartRequest(string path, byte flags, ulong offset) =>
            Send(FileTransferMessageCode.UploadStartRequest, m => m.AddUtf8String(path).AddValue(flags).AddValue(offset));

        public Task SendUploadDataRequest(byte level, byte[] data, int size, int rawSize) =>
            Send(FileTransferMessageCode.UploadDataRequest, m => m.AddValue(level).AddValue((uint)size).AddValue((uint)rawSize).AddBlock(data, 0, size));

        public Task SendUploadEndRequest(ushort flags, ulong modified) =>
            Send(FileTransferMessageCode.UploadEndRequest, m => m.AddValue(flags).AddValue(modified));

        public Task SendDownloadStartRequest(string path, ulong offset) =>
            Send(FileTransferMessageCode.DownloadStartRequest, m => m.AddUtf8String(path).AddValue(offset));

        public Task SendDownloadDataRequest(byte level, uint size) =>
            Send(FileTransferMessageCode.DownloadDataRequest, m => m.AddValue(level).AddValue(size));

        public Task SendMkdirRequest(string path) => Send(FileTransferMessageCode.MkdirRequest, m => m.AddUtf8String(path));

        public Task SendRemoveFileRequest(string path) => Send(FileTransferMessageCode.RemoveRequest, m => m.AddUtf8String(path));

        public Task SendRenameRequest(string oldPath, string newPath) =>
            Send(FileTransferMessageCode.RenameRequest, m => m.AddUtf8String(oldPath).AddUtf8String(newPath));
    }
}
