/*
 * Plain data holder for a file conflict, with source and target file info and the target's path.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data
{
    public class FilesConflictActionRequest
    {
        public FileTransferInfo SourceFileInfo { get; set; }
        public FileTransferInfo TargetFileInfo { get; set; }
        public string PathToTargetFile { get; set; }
    }
}
