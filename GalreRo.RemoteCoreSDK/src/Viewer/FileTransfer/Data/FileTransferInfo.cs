using System;
using System.IO;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data
{
    /// <summary>
    /// A file or folder of either side: its name within its folder, size in bytes and the time it
    /// was last modified, in milliseconds since 1970 (UTC).
    /// </summary>
    public class FileTransferInfo
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public FileTransferInfo(string name)
        {
            Name = name;
        }

        public FileTransferInfo(FileInfo info) : this(info.Name)
        {
            Size = (ulong)info.Length;
            LastModified = ToMilliseconds(info.LastWriteTimeUtc);
        }

        public string Name { get; set; }
        public ulong Size { get; set; }
        public ulong LastModified { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsExecutable { get; set; }

        public DateTime LastModifiedTime => ToDateTime(LastModified);

        internal static DateTime ToDateTime(ulong milliseconds) => Epoch.AddMilliseconds(milliseconds);

        internal static ulong ToMilliseconds(DateTime utc) => (ulong)Math.Max(0, (utc - Epoch).TotalMilliseconds);

        public override string ToString() => $"{Name}{(IsDirectory ? "/" : $" ({Size} bytes)")}";
    }
}
