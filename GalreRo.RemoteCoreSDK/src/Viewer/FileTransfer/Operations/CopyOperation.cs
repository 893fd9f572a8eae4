using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    /// <summary>
    /// Copies files and folder trees between the sides, one request at a time: each request waits
    /// for its reply, conflicts wait for the listener's answer, progress goes to the listener.
    /// </summary>
    internal abstract class CopyOperation : FileTransferOperation
    {
        protected const int ChunkSize = 64 * 1024;

        private readonly ICopyOperationListener _listener;
        private TaskCompletionSource<FileTransferMessageCode> _reply;
        private FilesConflictActionResponse _answerForAll;
        private ulong _copiedBytes;

        protected CopyOperation(ICopyOperationListener listener, ICollection<FileTransferInfo> files, string pathToTargetRoot, string pathToSourceRoot)
            : base(listener)
        {
            _listener = listener;
            Files = files;
            TargetRoot = pathToTargetRoot;
            SourceRoot = pathToSourceRoot;
        }

        protected ICollection<FileTransferInfo> Files { get; }
        protected string TargetRoot { get; }
        protected string SourceRoot { get; }
        protected ulong TotalBytes { get; set; }

        public override async Task Start()
        {
            NotifyStart();
            try
            {
                await Copy().ConfigureAwait(false);
            }
            catch (Exception) when (IsTerminating)
            {
                // Stopped on purpose or aborted with its session, which the core reports.
            }
            catch (Exception e)
            {
                NotifyError($"Error copying files: {e.Message}", e);
            }
            finally
            {
                NotifyFinished();
            }
        }

        protected abstract Task Copy();

        /// <summary>
        /// Stops without waiting for the reply, when the session is gone.
        /// </summary>
        public void Abort()
        {
            Terminate();
            _reply?.TrySetCanceled();
        }

        /// <summary>
        /// Sends a request and returns the code of the reply to it.
        /// </summary>
        protected async Task<FileTransferMessageCode> Request(Func<Task> send)
        {
            _reply = new TaskCompletionSource<FileTransferMessageCode>(TaskCreationOptions.RunContinuationsAsynchronously);
            await send().ConfigureAwait(false);
            return await _reply.Task.ConfigureAwait(false);
        }

        private Task Reply(FileTransferMessageCode code)
        {
            _reply?.TrySetResult(code);
            return Task.CompletedTask;
        }

        public override Task HandleFileList(IViewerCoreBinaryReader input) => Reply(FileTransferMessageCode.FileList);
        public override Task HandleUploadStart(IViewerCoreBinaryReader input) => Reply(FileTransferMessageCode.UploadStart);
        public override Task HandleUploadData(IViewerCoreBinaryReader input) => Reply(FileTransferMessageCode.UploadData);
        public override Task HandleUploadEnd(IViewerCoreBinaryReader input) => Reply(FileTransferMessageCode.UploadEnd);
        public override Task HandleDownloadStart(IViewerCoreBinaryReader input) => Reply(FileTransferMessageCode.DownloadStart);
        public override Task HandleDownloadData(IViewerCoreBinaryReader input) => Reply(FileTransferMessageCode.DownloadData);
        public override Task HandleDownloadEnd(IViewerCoreBinaryReader input) => Reply(FileTransferMessageCode.DownloadEnd);
        public override Task HandleMkdir(IViewerCoreBinaryReader input) => Reply(FileTransferMessageCode.Mkdir);
        public override Task HandleLastRequestFailed(IViewerCoreBinaryReader input) => Reply(FileTransferMessageCode.LastRequestFailed);

        /// <summary>
        /// The listener's answer to a target that exists, or the answer it gave for all.
        /// </summary>
        protected async Task<TargetFileExistAction> AskTargetFileExist(FileTransferInfo source, FileTransferInfo target, string pathToTarget)
        {
            if (_answerForAll != null)
                return _answerForAll.ResultAction;
            var response = await _listener.TargetFileExist(new FilesConflictActionRequest
            {
                SourceFileInfo = source, TargetFileInfo = target, PathToTargetFile = pathToTarget
            }).ConfigureAwait(false);
            if (response.ShouldApplyToAllFiles)
                _answerForAll = response;
            if (response.ResultAction == TargetFileExistAction.Cancel)
                Terminate();
            return response.ResultAction;
        }

        protected void AddProgress(ulong bytes)
        {
            _copiedBytes += bytes;
            _listener.ShowProgress(this, _copiedBytes, TotalBytes);
        }

        /// <summary>
        /// A remote path below root: '/'-separated, no leading slash.
        /// </summary>
        protected static string RemotePath(string root, string relative) =>
            (root.Trim('/').Length == 0 ? "" : root.TrimEnd('/') + "/") + relative.Replace('\\', '/');

        /// <summary>
        /// A local path of the panels' form ("C:/Users" on Windows, "home/me" for /home/me
        /// elsewhere) as a path of this machine.
        /// </summary>
        internal static string LocalPath(string path) =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? path : "/" + path.TrimStart('/');
    }
}
