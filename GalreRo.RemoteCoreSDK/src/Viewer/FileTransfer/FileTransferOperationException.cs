/*
 * Thrown when a file transfer step fails, such as a damaged compressed body.
 */
using System;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    public class FileTransferOperationException : Exception
    {
        public FileTransferOperationException(string message) : base(message)
        {
        }
    }
}
