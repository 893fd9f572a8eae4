/*
 * Event data for the case where a target file already exists. The source info, target info and
 * target path are fixed at construction, while Action is settable so a handler can choose how to
 * resolve the conflict.
 */
using System;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Events
{
    public class TargetFileExistEventArgs : EventArgs
    {
        public TargetFileExistEventArgs(FileTransferInfo sourceFileInfo, FileTransferInfo targetFileInfo,
            string pathToTargetFile)
        {
            SourceFileInfo = sourceFileInfo;
            TargetFileInfo = targetFileInfo;
            PathToTargetFile = pathToTargetFile;
        }

        public FileTransferInfo SourceFileInfo { get; }
        public FileTransferInfo TargetFileInfo { get; }
        public string PathToTargetFile { get; }
        /// <summary>
        /// Stays at the enum's default value unless a handler assigns it.
        /// </summary>
        public TargetFileExistAction Action { get; set; }
    }
}
