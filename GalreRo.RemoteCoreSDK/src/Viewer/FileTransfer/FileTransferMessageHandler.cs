/*
 * Base for reply handlers: each virtual method takes one kind of server reply, with input
 * positioned at that reply's body. FileTransferExtension adds a ReplyBuffer to the processor
 * first, and that buffer reads the bodies. Operations then override only the replies they wait
 * for.
 */
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    /// <summary>
    /// Gets each file transfer reply from FileTransferProcessor; what a handler does not take is
    /// ignored.
    /// </summary>
    internal abstract class FileTransferMessageHandler
    {
        /// <summary>
        /// The defaults read nothing from input and complete at once, so a subclass overrides just
        /// the replies it cares about.
        /// </summary>
        public virtual Task HandleCompressionSupport(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleFileList(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleMD5(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleUploadStart(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleUploadData(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleUploadEnd(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleDownloadStart(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleDownloadData(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleDownloadEnd(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleMkdir(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleRemove(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleRename(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleDirsize(IViewerCoreBinaryReader input) => Task.CompletedTask;
        public virtual Task HandleLastRequestFailed(IViewerCoreBinaryReader input) => Task.CompletedTask;
    }
}
