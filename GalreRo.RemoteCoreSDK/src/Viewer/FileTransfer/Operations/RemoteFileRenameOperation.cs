/*
 * Renames a remote file or directory with a single rename request. The source and target paths are
 * joined onto one root. Either reply handler ends the operation: a rename reply simply finishes. A
 * failure first reports the error text from ReplyBuffer and then finishes, so the listener always
 * gets a finish notification.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    class RemoteFileRenameOperation : FileTransferOperation
    {
        private readonly string _pathToSourceFile;
        private readonly string _pathToTargetFile;

        public RemoteFileRenameOperation(FileTransferInfo src, FileTransferInfo target, IFileTransferOperationListener listener, 
            string pathToRoot) : base(listener)
        {
            // Forces a trailing '/' so Path.Combine joins the remote paths with '/', even when the
            // viewer itself runs on Windows.
            if (!pathToRoot.EndsWith("/"))
            {
                pathToRoot += "/";
            }
            _pathToTargetFile = Path.Combine(pathToRoot, target.Name);
            _pathToSourceFile = Path.Combine(pathToRoot, src.Name);
        }

        public override Task Start()
        {
            NotifyStart();
            // The info message goes out before the request, so it appears even if sending fails.
            NotifyInfo($"Renaming: {_pathToSourceFile} -> {_pathToTargetFile}");
            return Sender.SendRenameRequest(_pathToSourceFile, _pathToTargetFile);
        }

        public override Task HandleRename(IViewerCoreBinaryReader input)
        {
            NotifyFinished();
            return Task.FromResult(0);
        }

        public override Task HandleLastRequestFailed(IViewerCoreBinaryReader input)
        {
            NotifyError($"Error renaming remote file: {_pathToSourceFile} -> {_pathToTargetFile}. " +
                        $"Message: {ReplyBuffer.LastError}");
            NotifyFinished();
            return Task.FromResult(0);
        }

        public override string ToString()
        {
            return $"{nameof(RemoteFileRenameOperation)}: {_pathToSourceFile} -> {_pathToTargetFile}";
        }
    }
}
