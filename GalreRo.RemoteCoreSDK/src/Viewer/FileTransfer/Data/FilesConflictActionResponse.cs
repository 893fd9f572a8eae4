/*
 * Answer to a file conflict, giving the chosen TargetFileExistAction and a flag asking that it
 * apply to all files.
 */
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data
{
    public class FilesConflictActionResponse
    {
        public TargetFileExistAction ResultAction { get; set; }
        public bool ShouldApplyToAllFiles { get; set; }
    }
}
