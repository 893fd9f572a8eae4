using System.IO;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    /// <summary>
    /// Folder paths on Windows, where a junction or link is followed to the folder it names.
    /// </summary>
    internal static class WindowsDirectoryPath
    {
        /// <summary>
        /// The full path to walk, and in identity the path of the folder itself, case-folded, so a
        /// folder reached twice is the same.
        /// </summary>
        public static string ResolveForTraversal(string path, out string identity)
        {
            var directory = new DirectoryInfo(path);
            var target = directory.ResolveLinkTarget(true) ?? directory;
            var full = Path.GetFullPath(target.FullName).TrimEnd('\\', '/');
            identity = full.ToUpperInvariant();
            return directory.FullName;
        }
    }
}
