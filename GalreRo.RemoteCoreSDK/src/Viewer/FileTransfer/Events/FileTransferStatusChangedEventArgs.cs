/*
 * Event data for a transfer status change, holding the status before and after the change as
 * read-only values set in the constructor.
 */
using System;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Events
{
    public class FileTransferStatusChangedEventArgs : EventArgs
    {
        public FileTransferStatusChangedEventArgs(FileTransferStatus oldStatus, FileTransferStatus newStatus)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public FileTransferStatus OldStatus { get; }
        public FileTransferStatus NewStatus { get; }
    }
}
