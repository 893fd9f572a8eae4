using System;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Events
{
    /// <summary>
    /// Both totals count bytes across the whole copy, not the current file.
    /// </summary>
    public class FileCopyProgressEventArgs : EventArgs
    {
        public FileCopyProgressEventArgs(ulong totalBytesCopied, ulong totalBytesToCopy)
        {
            TotalBytesCopied = totalBytesCopied;
            TotalBytesToCopy = totalBytesToCopy;
        }

        public ulong TotalBytesCopied { get; }
        public ulong TotalBytesToCopy { get; }
    }
}
