/*
 * Resolves icons for files on the local disk from the shared cache, and on a miss extracts one
 * from the real file, which GetNewIcon caches unless it is .lnk or .exe.
 */
using System.Drawing;
using System.IO;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Icons
{
    public class LocalIconProvider : IconProviderBase
    {
        public Icon GetLocalAssociatedIcon(string filePath, bool isFolder)
        {
            string extension = Path.GetExtension(filePath);

            return !TryFindAssociatedIcon(extension, isFolder, out Icon icon) ? GetNewLocalIcon(filePath, extension) : icon;
        }

        private Icon GetNewLocalIcon(string filePath, string fileExtension)
        {
            return GetNewIcon(filePath, fileExtension);
        }
    }
}
