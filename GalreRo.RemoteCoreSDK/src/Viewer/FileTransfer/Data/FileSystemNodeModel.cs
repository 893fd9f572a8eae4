using System;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data
{
    /// <summary>
    /// One row of a file panel: a file or folder with the icon its side's icon provider gave.
    /// </summary>
    public class FileSystemNodeModel
    {
        private readonly FileTransferInfo _info;

        public FileSystemNodeModel(FileTransferInfo info, object icon)
        {
            _info = info;
            Icon = icon;
        }

        public string Name => _info.Name;
        public bool IsFolder => _info.IsDirectory;
        public long Size => (long)_info.Size;
        public DateTime LastModified => _info.LastModifiedTime;
        public object Icon { get; }

        public FileTransferInfo ToFileInfo() => _info;

        public override string ToString() => _info.ToString();
    }
}
