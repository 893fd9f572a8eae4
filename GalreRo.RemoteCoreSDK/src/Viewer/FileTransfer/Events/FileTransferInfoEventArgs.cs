/*
 * Event data carrying an informational message, with an internal constructor so only this assembly
 * can create it.
 */
using System;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Events
{
    public class FileTransferInfoEventArgs : EventArgs
    {
        internal FileTransferInfoEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
