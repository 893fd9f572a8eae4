/*
 * A viewer extension exposing a file-transfer core, an availability flag and reset.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    public interface IFileTransferExtension : IViewerCoreExtension
    {
        IFileTransferCore Core { get; }

        bool IsAvailable { get; }

        void Reset();
    }
}
