/*
 * Event data for a file transfer error, holding a message and optionally the exception behind it.
 */
using System;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Events
{
    public class FileTransferErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves Exception null when only a message is given.
        /// </summary>
        public FileTransferErrorEventArgs(string message)
        {
            Message = message;
        }

        public FileTransferErrorEventArgs(string message, Exception exception)
        {
            Exception = exception;
            Message = message;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }
}
