/*
 * Resolves icons for remote files without their content by creating an empty temp file with the
 * same extension and reading its icon; these results are never cached.
 */
using System;
using System.Drawing;
using System.IO;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Icons
{
    public class RemoteIconProvider : IconProviderBase
    {
        private readonly string _baseIconExtractorPath = Path.GetTempPath();

        public Icon GetRemoteAssociatedIcon(string filePath, bool isFolder)
        {
            string extension = Path.GetExtension(filePath);
            return !TryFindAssociatedIcon(extension, isFolder, out Icon icon) ? GetNewRemoteIcon(extension) : icon;
        }

        private Icon GetNewRemoteIcon(string fileExtension)
        {
            // A GUID name keeps concurrent calls apart, e.g. ".pdf" becomes "<guid>.pdf" in the
            // temp folder.
            Icon icon = GetNewFileIcon(Path.Combine(_baseIconExtractorPath, $"{Guid.NewGuid()}{fileExtension}"));
            // A null icon falls back to the executable or plain-file default.
            return icon ?? (fileExtension == ".exe" ? IconsDictionary[DefaultExecuteIcon] : IconsDictionary[DefaultFileIcon]);
        }
    }
}
