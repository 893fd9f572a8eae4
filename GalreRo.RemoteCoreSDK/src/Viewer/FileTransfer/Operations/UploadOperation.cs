/*
 * Uploads in the order LocalTransferPlan gives, using its entries and total size. Each entry is
 * matched against a cached listing of its remote parent folder to find a target of the same name.
 * Folders are created with Mkdir when absent. Files go through UploadStart, then UploadData
 * chunks, then UploadEnd, each awaiting its reply through CopyOperation.Request.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    /// <summary>
    /// Local files and folder trees to a remote folder, planned by LocalTransferPlan.
    /// </summary>
    internal class UploadOperation : CopyOperation
    {
        /// <summary>
        /// Overwrite and Append are the flag values sent with UploadStart; CompressionLevel is sent
        /// with each compressed chunk.
        /// </summary>
        private const byte Overwrite = 1, Append = 2, CompressionLevel = 6;
        /// <summary>
        /// The key is a remote folder path. A null value means the folder existed but is not listed
        /// yet; an empty list means it was just created.
        /// </summary>
        private readonly Dictionary<string, List<FileTransferInfo>> _listings = new Dictionary<string, List<FileTransferInfo>>();

        public UploadOperation(ICopyOperationListener listener, ICollection<FileTransferInfo> files, string pathToTargetRoot, string pathToSourceRoot)
            : base(listener, files, pathToTargetRoot, pathToSourceRoot)
        {
        }

        protected override async Task Copy()
        {
            var plan = LocalTransferPlan.Build(Files.Select(f => f.Name).ToList(), LocalPath(SourceRoot), () => IsTerminating,
                (message, e) => NotifyError(message, e));
            TotalBytes = plan.TotalBytes;
            foreach (var entry in plan.Entries)
            {
                if (IsTerminating)
                    break;
                var target = RemotePath(TargetRoot, entry.RelativePath);
                // Finds the target's parent. TargetRoot "docs" and relative "a/b.txt" give
                // "docs/a/b.txt" and folder "docs/a"; a target with no '/' sits directly in
                // TargetRoot.
                var folder = target.Contains('/') ? target.Substring(0, target.LastIndexOf('/')) : TargetRoot;
                var existing = (await Listing(folder).ConfigureAwait(false))?.FirstOrDefault(f => f.Name == entry.Name);
                if (entry.IsDirectory)
                {
                    // If the plan lists children after their folder, they find this entry and need
                    // no FileList request for a new, empty folder. Only a LastRequestFailed reply
                    // to Mkdir is reported.
                    _listings[target] = existing == null ? new List<FileTransferInfo>() : null;
                    if (existing == null && await Request(() => Sender.SendMkdirRequest(target)).ConfigureAwait(false) == FileTransferMessageCode.LastRequestFailed)
                        NotifyError($"Error creating remote folder '{target}'. Message: {ReplyBuffer.LastError}");
                    continue;
                }
                await UploadFile(entry, target, existing).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The remote folder's entries, read once per copy.
        /// </summary>
        private async Task<List<FileTransferInfo>> Listing(string folder)
        {
            if (_listings.TryGetValue(folder, out var listing) && listing != null)
                return listing;
            var reply = await Request(() => Sender.SendFileListRequest(folder, ReplyBuffer.IsCompressionSupported)).ConfigureAwait(false);
            // A failed listing is cached as empty, so files there count as new and are sent with
            // Overwrite without asking.
            return _listings[folder] = reply == FileTransferMessageCode.FileList ? ReplyBuffer.FileInfos.ToList() : new List<FileTransferInfo>();
        }

        private async Task UploadFile(LocalTransferPlan.Entry entry, string target, FileTransferInfo existing)
        {
            var flags = Overwrite;
            ulong offset = 0;
            if (existing != null)
            {
                // Skip and Cancel count the file as copied, and Cancel has also stopped the
                // operation. Any other answer keeps Overwrite and offset 0.
                switch (await AskTargetFileExist(entry.ToFileInfo(), existing, target).ConfigureAwait(false))
                {
                    case TargetFileExistAction.Skip:
                    case TargetFileExistAction.Cancel:
                        AddProgress(entry.Size);
                        return;
                    case TargetFileExistAction.Append:
                        flags = Append;
                        // A 100-byte remote copy of a 250-byte file resumes at 100, and the local
                        // stream is moved there before reading.
                        offset = System.Math.Min(existing.Size, entry.Size);
                        break;
                }
            }
            NotifyInfo($"Uploading '{entry.SourcePath}' to '{target}'");
            if (await Request(() => Sender.SendUploadStartRequest(target, flags, offset)).ConfigureAwait(false) != FileTransferMessageCode.UploadStart)
            {
                NotifyError($"Error uploading '{target}'. Message: {ReplyBuffer.LastError}");
                return;
            }
            AddProgress(offset);
            using (var file = File.OpenRead(entry.SourcePath))
            {
                file.Seek((long)offset, SeekOrigin.Begin);
                var buffer = new byte[ChunkSize];
                int read;
                // One buffer serves every read, because each send is awaited to its reply before
                // the next read overwrites it.
                while (!IsTerminating && (read = file.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var data = ReplyBuffer.IsCompressionSupported ? Compress(buffer, read) : buffer;
                    var level = ReplyBuffer.IsCompressionSupported ? CompressionLevel : (byte)0;
                    // A compressed chunk sends its zlib length as size and read as the raw length.
                    // An uncompressed chunk sends the buffer with size equal to read.
                    var size = ReplyBuffer.IsCompressionSupported ? data.Length : read;
                    if (await Request(() => Sender.SendUploadDataRequest(level, data, size, read)).ConfigureAwait(false) != FileTransferMessageCode.UploadData)
                    {
                        NotifyError($"Error uploading '{target}'. Message: {ReplyBuffer.LastError}");
                        return;
                    }
                    AddProgress((ulong)read);
                }
            }
            // Ends the upload with the local modification time; the reply is awaited but its code
            // is not checked.
            await Request(() => Sender.SendUploadEndRequest(0, entry.LastModified)).ConfigureAwait(false);
        }

        /// <summary>
        /// One zlib stream: header, deflate data, Adler-32 of the raw bytes.
        /// </summary>
        internal static byte[] Compress(byte[] data, int count)
        {
            var output = new MemoryStream();
            // The header bytes go first, then raw deflate data. DeflateStream leaves output open
            // so the trailer can follow.
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, System.IO.Compression.CompressionLevel.Optimal, true))
                deflate.Write(data, 0, count);
            uint a = 1, b = 0;
            for (var i = 0; i < count; i++)
            {
                // Adler-32 of the raw input modulo 65521: for the single byte 97, a = 98 and b =
                // 98, giving 0x00620062.
                a = (a + data[i]) % 65521;
                b = (b + a) % 65521;
            }
            var adler = b << 16 | a;
            // The checksum is written most significant byte first.
            output.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
            return output.ToArray();
        }
    }
}
