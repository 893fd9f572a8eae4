/*
 * Distinguishes file operations: listing, removing, making directories, renaming, uploading,
 * downloading, or Nothing.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    enum FileTransferState
    {
        Nothing,
        FileList,
        FileListLocal,
        Remove,
        Mkdir,
        Rename,
        LocalRemove,
        Upload,
        Download
    }
}
