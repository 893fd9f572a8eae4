using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Events;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    /// <summary>
    /// Runs the file transfer operations one at a time for the extension's session and reports
    /// them through its events. Paths are '/'-separated; "/" lists a side's drives (on systems
    /// without drives, the folders of "/").
    /// </summary>
    internal class FileTransferCore : IFileTransferCore, ICopyOperationListener
    {
        private const string RootPath = "/";
        private readonly FileTransferProcessor _processor;
        private readonly ReplyBuffer _replyBuffer;
        /// <summary>
        /// One permit: operations never overlap, because _current, _currentFinished and the reply
        /// handlers assume a single running one.
        /// </summary>
        private readonly SemaphoreSlim _operationLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Listings per side and path, guarded by locking the dictionary itself. A side's entries
        /// are dropped after any operation that changes that side, and all of them on Reset.
        /// </summary>
        private readonly Dictionary<(FileTransferSide, string), IReadOnlyCollection<FileSystemNodeModel>> _listings =
            new Dictionary<(FileTransferSide, string), IReadOnlyCollection<FileSystemNodeModel>>();
        /// <summary>
        /// Set only while Run holds the lock; Reset, TerminateCurrentOperation and
        /// OperationFinished read it from other threads.
        /// </summary>
        private FileTransferOperation _current;
        private TaskCompletionSource<bool> _currentFinished;
        private IIconProvider _localIcons;
        private IIconProvider _remoteIcons;
        private FileTransferStatus _status;

        public FileTransferCore(FileTransferProcessor processor, ReplyBuffer replyBuffer)
        {
            _processor = processor;
            _replyBuffer = replyBuffer;
        }

        internal Sender Sender { get; set; }

        /// <summary>
        /// Only suppresses the CopyProgress event; copying runs the same either way.
        /// </summary>
        public bool ShowProgress { get; set; } = true;

        /// <summary>
        /// Set by FileTransferExtension from the remote name in the extensions context.
        /// </summary>
        public string RemoteServerName { get; internal set; }

        public Action<FilesConflictContext> ResolveFilesConflict { get; set; }

        public FileTransferStatus Status
        {
            get => _status;
            private set
            {
                // Raised only on an actual change, after the field is set, so handlers that read
                // Status see the new value.
                var old = _status;
                _status = value;
                if (old != value)
                    StatusChanged?.Invoke(this, new FileTransferStatusChangedEventArgs(old, value));
            }
        }

        public FilesConflictContext ConflictContext { get; private set; }

        public IDictionary<string, object> ArbitraryData { get; } = new Dictionary<string, object>();

        public event EventHandler<TargetFileExistEventArgs> TargetFileExist;
        public event EventHandler<FileTransferErrorEventArgs> Error;
        public event EventHandler<FileTransferInfoEventArgs> Info;
        public event EventHandler<FileCopyProgressEventArgs> CopyProgress;
        public event EventHandler OperationStarted;
        public event EventHandler OperationFinished;
        public event EventHandler RefreshLocal;
        public event EventHandler RefreshRemote;
        public event EventHandler<FileTransferStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// A download changes the local side, so local listings are dropped and RefreshLocal is
        /// raised after it.
        /// </summary>
        public Task Download(ICollection<FileTransferInfo> files, string pathToTargetRoot, string pathToSourceRoot) =>
            Run(new DownloadOperation(this, files, pathToTargetRoot, pathToSourceRoot), FileTransferSide.Local);

        public Task Upload(ICollection<FileTransferInfo> files, string pathToTargetRoot, string pathToSourceRoot) =>
            Run(new UploadOperation(this, files, pathToTargetRoot, pathToSourceRoot), FileTransferSide.Remote);

        public Task LocalFilesDelete(ICollection<FileTransferInfo> filesToDelete, string pathToTargetRoot) =>
            Run(new LocalFilesDeleteOperation(this, CopyOperation.LocalPath(pathToTargetRoot), filesToDelete), FileTransferSide.Local);

        public Task RemoteFilesDelete(ICollection<FileTransferInfo> filesToDelete, string pathToTargetRoot) =>
            Run(new RemoteFilesDeleteOperation(filesToDelete, this, pathToTargetRoot), FileTransferSide.Remote);

        public Task LocalFolderCreate(string fullFolderName) =>
            Run(new LocalFolderCreateOperation(this, CopyOperation.LocalPath(fullFolderName)), FileTransferSide.Local);

        public Task RemoteFolderCreate(string fullFolderName) =>
            Run(new RemoteFolderCreateOperation(this, fullFolderName), FileTransferSide.Remote);

        public Task LocalFilesRename(FileTransferInfo src, FileTransferInfo dst, string pathToTargetRoot) =>
            Run(new LocalFileRenameOperation(src, dst, this, CopyOperation.LocalPath(pathToTargetRoot)), FileTransferSide.Local);

        public Task RemoteFilesRename(FileTransferInfo src, FileTransferInfo dst, string pathToTargetRoot) =>
            Run(new RemoteFileRenameOperation(src, dst, this, pathToTargetRoot), FileTransferSide.Remote);

        /// <summary>
        /// Always forces a fresh listing.
        /// </summary>
        [Obsolete]
        public async Task<ICollection<FileTransferInfo>> LocalFileList(string pathToTargetRoot) =>
            (await GetFileSystemEntries(FileTransferSide.Local, pathToTargetRoot, true).ConfigureAwait(false)).Select(n => n.ToFileInfo()).ToList();

        [Obsolete]
        public async Task<ICollection<FileTransferInfo>> RemoteFileList(string pathToTargetRoot) =>
            (await GetFileSystemEntries(FileTransferSide.Remote, pathToTargetRoot, true).ConfigureAwait(false)).Select(n => n.ToFileInfo()).ToList();

        /// <summary>
        /// The entries of a folder of either side, from the last listing unless force; a failure
        /// is raised as Error and gives an empty list.
        /// </summary>
        public async Task<IReadOnlyCollection<FileSystemNodeModel>> GetFileSystemEntries(FileTransferSide side, string path, bool force)
        {
            // A cached listing is returned without waiting for the operation lock.
            lock (_listings)
            {
                if (!force && _listings.TryGetValue((side, path), out var cached))
                    return cached;
            }
            IEnumerable<FileTransferInfo> infos;
            IIconProvider icons;
            if (side == FileTransferSide.Remote)
            {
                var operation = new RemoteFileListOperation(this, path);
                // Listing changes nothing, so Undefined keeps the cache. It still waits behind a
                // running copy.
                await Run(operation, FileTransferSide.Undefined).ConfigureAwait(false);
                // The buffer's entries are copied with ToList right away, before a later operation
                // can refill the buffer.
                infos = operation.IsSuccess ? _replyBuffer.FileInfos.ToList() : null;
                icons = _remoteIcons;
            }
            else
            {
                infos = ListLocal(path);
                icons = _localIcons;
            }
            // A failed listing gives an empty list and is not cached, so the next call tries
            // again.
            if (infos == null)
                return new List<FileSystemNodeModel>();
            // Icons are asked for with the full path: at the root only the name ("C:"), below it
            // "C:/Users/a.txt".
            var nodes = infos.Select(i => new FileSystemNodeModel(i, icons?.GetAssociatedIcon(path == RootPath ? i.Name : $"{path}/{i.Name}", i.IsDirectory))).ToList();
            // With two forced listings of one path, the one stored last wins.
            lock (_listings)
                _listings[(side, path)] = nodes;
            return nodes;
        }

        private IEnumerable<FileTransferInfo> ListLocal(string path)
        {
            try
            {
                // On Windows the root lists only ready drives, separator trimmed: "C:\" becomes
                // "C:".
                if (path == RootPath && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new FileTransferInfo(d.Name.TrimEnd('\\', '/')) { IsDirectory = true }).ToList();
                // Elsewhere the root becomes "", which LocalPath turns into "/".
                var directory = new DirectoryInfo(CopyOperation.LocalPath(path == RootPath ? "" : path));
                // Folders come first, then files; folders keep size 0.
                return directory.GetDirectories().Select(d => new FileTransferInfo(d.Name) { IsDirectory = true, LastModified = FileTransferInfo.ToMilliseconds(d.LastWriteTimeUtc) })
                    .Concat(directory.GetFiles().Select(f => new FileTransferInfo(f))).ToList();
            }
            catch (Exception e)
            {
                // Raised here, not thrown; the null tells the caller to return an empty list.
                Error?.Invoke(this, new FileTransferErrorEventArgs($"Unable to read local folder '{path}'. {e.Message}", e));
                return null;
            }
        }

        /// <summary>
        /// Runs one operation after the one before has finished; refreshes the side it changed.
        /// </summary>
        private async Task Run(FileTransferOperation operation, FileTransferSide changes)
        {
            // Acquired before the try, so the finally only releases a permit this call holds.
            await _operationLock.WaitAsync().ConfigureAwait(false);
            // RunContinuationsAsynchronously keeps the rest of Run off the thread that completes
            // it, which for OperationFinished is the reply loop.
            var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // Sender is null before CheckStatus finds the session ready and after Reset.
                if (Sender == null)
                    throw new FileTransferOperationException("File transfer is not available");
                operation.Sender = Sender;
                operation.ReplyBuffer = _replyBuffer;
                _current = operation;
                _currentFinished = finished;
                // Pushed onto the processor's handler stack so it sees replies; the finally
                // removes it again, which must happen in LIFO order.
                _processor.AddHandler(operation);
                try
                {
                    await operation.Start().ConfigureAwait(false);
                    // Start alone is not enough: the run also waits for OperationFinished of this
                    // operation (true) or for Reset (false).
                    if (!await finished.Task.ConfigureAwait(false))
                        throw new FileTransferOperationException("The file transfer session has ended");
                }
                finally
                {
                    _processor.RemoveHandler(operation);
                }
            }
            catch (Exception e)
            {
                // Failures go to Error instead of the returned task.
                Error?.Invoke(this, new FileTransferErrorEventArgs(e.Message, e));
            }
            finally
            {
                // Cleared before the release, so TerminateCurrentOperation after this point stops
                // nothing.
                _current = null;
                _operationLock.Release();
            }
            // This runs even after a failure and outside the lock, so refresh handlers can start
            // the next operation.
            if (changes != FileTransferSide.Undefined)
            {
                lock (_listings)
                    foreach (var key in _listings.Keys.Where(k => k.Item1 == changes).ToList())
                        _listings.Remove(key);
                (changes == FileTransferSide.Local ? RefreshLocal : RefreshRemote)?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The operation stops at its next step: after the reply it waits for, or between files.
        /// </summary>
        public void TerminateCurrentOperation()
        {
            // Does nothing when no operation is running.
            _current?.Terminate();
        }

        /// <summary>
        /// Fails what is running, when the session it runs on is gone; later requests fail until
        /// the next session is ready.
        /// </summary>
        internal void Reset()
        {
            // Cleared first, so requests made from here on fail in Run.
            Sender = null;
            // A Run waiting on finished gets false and reports the session as ended.
            _currentFinished?.TrySetResult(false);
            // A copy waiting for a reply that will not come is cancelled; other operations only
            // get Terminate.
            if (_current is CopyOperation copy)
                copy.Abort();
            else
                _current?.Terminate();
            // Listings of both sides belong to the old session.
            lock (_listings)
                _listings.Clear();
        }

        public void SetLocalIconProvider(IIconProvider provider) => _localIcons = provider;

        public void SetRemoteIconProvider(IIconProvider provider) => _remoteIcons = provider;

        void IFileTransferOperationListener.OperationStarted(FileTransferOperation sender) => OperationStarted?.Invoke(this, EventArgs.Empty);

        void IFileTransferOperationListener.OperationFinished(FileTransferOperation sender)
        {
            // Only the running operation completes the wait; a finish from any other is still
            // raised as an event.
            if (ReferenceEquals(sender, _current))
                _currentFinished?.TrySetResult(true);
            OperationFinished?.Invoke(this, EventArgs.Empty);
        }

        void IFileTransferOperationListener.OperationError(FileTransferOperation sender, string message, Exception ex) =>
            Error?.Invoke(this, new FileTransferErrorEventArgs(message, ex));

        void IFileTransferOperationListener.OperationInfo(FileTransferOperation sender, string message) =>
            Info?.Invoke(this, new FileTransferInfoEventArgs(message));

        /// <summary>
        /// Hands the conflict to ResolveFilesConflict and waits for its ConfirmAction.
        /// </summary>
        async Task<FilesConflictActionResponse> ICopyOperationListener.TargetFileExist(FilesConflictActionRequest request)
        {
            var context = new FilesConflictContext(request);
            // Set before Status, so StatusChanged handlers can already read ConflictContext.
            ConflictContext = context;
            Status = FileTransferStatus.ConflictActionRequested;
            try
            {
                // With no handler set, the copy waits until ConfirmAction is called through
                // ConflictContext.
                ResolveFilesConflict?.Invoke(context);
                return await context.Response.ConfigureAwait(false);
            }
            finally
            {
                // Cleared and Status put back to Normal even when waiting failed.
                ConflictContext = null;
                Status = FileTransferStatus.Normal;
            }
        }

        void ICopyOperationListener.ShowProgress(CopyOperation sender, ulong totalBytesCopied, ulong totalBytesToCopy)
        {
            if (ShowProgress)
                CopyProgress?.Invoke(this, new FileCopyProgressEventArgs(totalBytesCopied, totalBytesToCopy));
        }
    }
}
