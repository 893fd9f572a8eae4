/*
 * Requests the listing of one remote directory and records whether a listing or a failure came
 * back. Start sends the request. HandleFileList or HandleLastRequestFailed then sets the outcome
 * flags and sends the finish notification.
 */
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    class RemoteFileListOperation : FileTransferOperation
    {
        private readonly string _pathToRemoteRoot;
        /// <summary>
        /// Volatile so that a flag written by a reply handler is seen by a reader on another
        /// thread.
        /// </summary>
        private volatile bool _finished;
        private volatile bool _isSuccess;

        public RemoteFileListOperation(IFileTransferOperationListener listener, string pathToRemoteRoot)
            : base(listener)
        {
            _pathToRemoteRoot = pathToRemoteRoot;
        }
        
        public override Task Start()
        {
            NotifyStart();
            return Sender.SendFileListRequest(_pathToRemoteRoot, ReplyBuffer.IsCompressionSupported);
        }

        public override Task HandleFileList(IViewerCoreBinaryReader input)
        {
            // The reply body in input is not read here; only the outcome is recorded.
            _isSuccess = true;
            _finished = true;
            NotifyFinished();
            return Task.FromResult(0);
        }

        public override Task HandleLastRequestFailed(IViewerCoreBinaryReader input)
        {
            _isSuccess = false;
            _finished = true;
            NotifyError($"Error receiving files list from '{_pathToRemoteRoot}'. Message: {ReplyBuffer.LastError}");
            NotifyFinished();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Both flags start false, so this stays false until a listing reply arrives and is false
        /// again after a failure.
        /// </summary>
        public bool IsSuccess => _isSuccess && _finished;

        public override string ToString()
        {
            return $"RemoteFileListOperation:{_pathToRemoteRoot}";
        }
    }
}
