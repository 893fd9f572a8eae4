using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data
{
    /// <summary>
    /// A copy that found its target already there; the copy waits until ConfirmAction is called.
    /// </summary>
    public class FilesConflictContext
    {
        private readonly TaskCompletionSource<FilesConflictActionResponse> _response =
            new TaskCompletionSource<FilesConflictActionResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal FilesConflictContext(FilesConflictActionRequest request)
        {
            SourceFileInfo = request.SourceFileInfo;
            TargetFileInfo = request.TargetFileInfo;
            PathToTargetFile = request.PathToTargetFile;
        }

        public FileTransferInfo SourceFileInfo { get; }
        public FileTransferInfo TargetFileInfo { get; }
        public string PathToTargetFile { get; }

        /// <summary>
        /// shouldApplyToAllFiles answers the later conflicts of the same copy the same way.
        /// </summary>
        public void ConfirmAction(TargetFileExistAction action, bool shouldApplyToAllFiles)
        {
            _response.TrySetResult(new FilesConflictActionResponse { ResultAction = action, ShouldApplyToAllFiles = shouldApplyToAllFiles });
        }

        internal Task<FilesConflictActionResponse> Response => _response.Task;
    }
}
