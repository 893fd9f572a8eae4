/*
 * Names which side of a transfer a path belongs to, local or remote.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data
{
    public enum FileTransferSide
    {
        Undefined, Local, Remote
    }
}
