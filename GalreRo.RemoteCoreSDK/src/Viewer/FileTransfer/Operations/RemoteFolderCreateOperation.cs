/*
 * Creates one remote folder at the given full path with a single mkdir request. A mkdir reply
 * finishes the operation. A failure reports the path and then finishes too, so the listener is
 * notified of the end either way.
 */
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    class RemoteFolderCreateOperation : FileTransferOperation
    {
        private readonly string _pathToTargetFile;

        public RemoteFolderCreateOperation(IFileTransferOperationListener listener, string fullFolderName)
            : base(listener)
        {
            _pathToTargetFile = fullFolderName;
        }

        public override Task Start()
        {
            NotifyStart();
            NotifyInfo($"Creating remote folder '{_pathToTargetFile}'");
            // The path is sent exactly as given, with no '/' normalization.
            return Sender.SendMkdirRequest(_pathToTargetFile);
        }

        public override Task HandleMkdir(IViewerCoreBinaryReader input)
        {
            NotifyFinished();
            return Task.FromResult(0);
        }

        public override Task HandleLastRequestFailed(IViewerCoreBinaryReader input)
        {
            NotifyError($"Error creating remote folder: {_pathToTargetFile}");
            NotifyFinished();
            return Task.FromResult(0);
        }

        public override string ToString()
        {
            return $"RemoteFolderCreateOperation:{_pathToTargetFile}";
        }
    }
}
