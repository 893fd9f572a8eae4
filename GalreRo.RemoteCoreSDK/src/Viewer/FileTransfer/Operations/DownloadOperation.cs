/*
 * Downloads in two passes. First it walks the selected remote items depth first into a flat list
 * of relative paths, listing each folder with a FileList request. Then it creates the local
 * folders and fetches the files in that order. Each request goes through CopyOperation.Request, so
 * one reply is awaited at a time, and ReplyBuffer holds the parsed body each step reads. Both
 * passes check IsTerminating between items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    /// <summary>
    /// Remote files and folder trees to a local folder; folders are listed first, then the files
    /// are fetched in chunks.
    /// </summary>
    internal class DownloadOperation : CopyOperation
    {
        /// <summary>
        /// A folder is added before its children, so replaying the list in order creates each local
        /// folder before the files inside it.
        /// </summary>
        private readonly List<(string Relative, FileTransferInfo Info)> _entries = new List<(string, FileTransferInfo)>();

        public DownloadOperation(ICopyOperationListener listener, ICollection<FileTransferInfo> files, string pathToTargetRoot, string pathToSourceRoot)
            : base(listener, files, pathToTargetRoot, pathToSourceRoot)
        {
        }

        protected override async Task Copy()
        {
            foreach (var file in Files)
                await Collect(file.Name, file).ConfigureAwait(false);
            // Enumerable.Sum has no ulong overload, so sizes are added as decimal and cast back;
            // folders add nothing.
            TotalBytes = (ulong)_entries.Where(e => !e.Info.IsDirectory).Sum(e => (decimal)e.Info.Size);
            var localRoot = LocalPath(TargetRoot);
            foreach (var (relative, info) in _entries)
            {
                if (IsTerminating)
                    break;
                var local = Path.Combine(localRoot, relative);
                if (info.IsDirectory)
                    Directory.CreateDirectory(local);
                else
                    await DownloadFile(RemotePath(SourceRoot, relative), local, info).ConfigureAwait(false);
            }
        }

        private async Task Collect(string relative, FileTransferInfo info)
        {
            if (IsTerminating)
                return;
            _entries.Add((relative, info));
            if (!info.IsDirectory)
                return;
            var folder = RemotePath(SourceRoot, relative);
            // A failed listing is reported, but the folder stays in _entries, so it is still
            // created locally and left empty.
            if (await Request(() => Sender.SendFileListRequest(folder, ReplyBuffer.IsCompressionSupported)).ConfigureAwait(false) != FileTransferMessageCode.FileList)
            {
                NotifyError($"Error receiving files list from '{folder}'. Message: {ReplyBuffer.LastError}");
                return;
            }
            // A copy is taken because the nested requests below replace ReplyBuffer.FileInfos.
            foreach (var child in ReplyBuffer.FileInfos.ToList())
                await Collect(relative + "/" + child.Name, child).ConfigureAwait(false);
        }

        private async Task DownloadFile(string source, string local, FileTransferInfo info)
        {
            ulong offset = 0;
            var mode = FileMode.Create;
            if (File.Exists(local))
            {
                // Skip and Cancel count the whole remote size as done, so progress still reaches
                // TotalBytes; Cancel has also set IsTerminating, which ends Copy's loop. Any other
                // answer keeps offset 0 and FileMode.Create, which truncates the file.
                switch (await AskTargetFileExist(info, new FileTransferInfo(new FileInfo(local)), local).ConfigureAwait(false))
                {
                    case TargetFileExistAction.Skip:
                    case TargetFileExistAction.Cancel:
                        AddProgress(info.Size);
                        return;
                    case TargetFileExistAction.Append:
                        // Resumes after the bytes already present, capped at the remote size. A
                        // local 100 bytes of a 250-byte file asks from offset 100 and appends the
                        // other 150.
                        offset = Math.Min((ulong)new FileInfo(local).Length, info.Size);
                        mode = FileMode.Append;
                        break;
                }
            }
            NotifyInfo($"Downloading '{source}' to '{local}'");
            if (await Request(() => Sender.SendDownloadStartRequest(source, offset)).ConfigureAwait(false) != FileTransferMessageCode.DownloadStart)
            {
                NotifyError($"Error downloading '{source}'. Message: {ReplyBuffer.LastError}");
                return;
            }
            AddProgress(offset);
            var level = ReplyBuffer.IsCompressionSupported ? (byte)6 : (byte)0;
            ulong? modified = null;
            using (var file = new FileStream(local, mode, FileAccess.Write))
            {
                while (!IsTerminating)
                {
                    // The loop repeats until DownloadEnd, which carries the modification time. Any
                    // other reply ends it with an error and keeps what was written.
                    var reply = await Request(() => Sender.SendDownloadDataRequest(level, ChunkSize)).ConfigureAwait(false);
                    if (reply == FileTransferMessageCode.DownloadEnd)
                    {
                        modified = ReplyBuffer.DownloadEndModified;
                        break;
                    }
                    if (reply != FileTransferMessageCode.DownloadData)
                    {
                        NotifyError($"Error downloading '{source}'. Message: {ReplyBuffer.LastError}");
                        break;
                    }
                    var data = ReplyBuffer.DownloadData;
                    file.Write(data, 0, data.Length);
                    AddProgress((ulong)data.Length);
                }
            }
            // The time is set only after the stream is closed, since writes would move it again.
            // An error or a stop leaves modified null and the time untouched.
            if (modified.HasValue)
                File.SetLastWriteTimeUtc(local, FileTransferInfo.ToDateTime(modified.Value));
        }
    }
}
