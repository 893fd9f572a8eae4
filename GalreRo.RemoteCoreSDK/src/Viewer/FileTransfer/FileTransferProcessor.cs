/*
 * Routes each incoming file-transfer message to every registered handler, oldest registration
 * first, picking the handler method by message code. Handlers are kept as a stack, so removal must
 * mirror addition in reverse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Network;
using GalreRo.RemoteCoreSDK.Viewer.RFB;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    internal class FileTransferProcessor : IMessageHandler
    {
        /// <summary>
        /// The top of the stack is the most recently added handler; AddHandler and RemoveHandler
        /// only touch the top.
        /// </summary>
        private readonly ConcurrentStack<FileTransferMessageHandler> _handlers =
            new ConcurrentStack<FileTransferMessageHandler>();

        public async Task HandleMessage(uint code, IViewerCoreBinaryReader input)
        {
            // The snapshot keeps handlers added or removed during an await from affecting this
            // dispatch. ToList yields the newest handler first.
            List<FileTransferMessageHandler> handlers = _handlers.ToList();
            int i = handlers.Count;

            // Walking the snapshot backwards calls handlers oldest first: after adding A then B,
            // the list is [B, A] and A runs before B. With no handlers the loop is skipped, so
            // even an unknown code is dropped without error.
            while (i > 0)
            {
                FileTransferMessageHandler handler = handlers[--i];

                // Each handler is awaited before the next starts, and all of them read from the
                // same input. An unknown code throws on the first handler.
                await (code switch
                {
                    (uint)FileTransferMessageCode.Compress => handler.HandleCompressionSupport(input),
                    (uint)FileTransferMessageCode.FileList => handler.HandleFileList(input),
                    (uint)FileTransferMessageCode.MD5 => handler.HandleMD5(input),
                    (uint)FileTransferMessageCode.UploadStart => handler.HandleUploadStart(input),
                    (uint)FileTransferMessageCode.UploadData => handler.HandleUploadData(input),
                    (uint)FileTransferMessageCode.UploadEnd => handler.HandleUploadEnd(input),
                    (uint)FileTransferMessageCode.DownloadStart => handler.HandleDownloadStart(input),
                    (uint)FileTransferMessageCode.DownloadData => handler.HandleDownloadData(input),
                    (uint)FileTransferMessageCode.DownloadEnd => handler.HandleDownloadEnd(input),
                    (uint)FileTransferMessageCode.Mkdir => handler.HandleMkdir(input),
                    (uint)FileTransferMessageCode.Remove => handler.HandleRemove(input),
                    (uint)FileTransferMessageCode.Rename => handler.HandleRename(input),
                    (uint)FileTransferMessageCode.Dirsize => handler.HandleDirsize(input),
                    (uint)FileTransferMessageCode.LastRequestFailed => handler.HandleLastRequestFailed(input),
                    _ => throw new NotSupportedException($"Not supported message ID: {code}")
                }).ConfigureAwait(false);
            }
        }

        public void AddHandler(FileTransferMessageHandler handler)
        {
            _handlers.Push(handler);
        }

        public void RemoveHandler(FileTransferMessageHandler handler)
        {
            if (!_handlers.TryPop(out FileTransferMessageHandler lastHandler))
            {
                // Reached when no handler is registered.
                throw new Exception("Unable to remove handler");
            }

            if (lastHandler != handler)
            {
                // The popped handler is put back, so a wrong call unregisters nothing.
                _handlers.Push(lastHandler);
                throw new InvalidOperationException("Handlers should be deleted in LIFO order");
            }
        }
    }
}
