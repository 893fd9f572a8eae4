/*
 * Keeps one process-wide cache of Windows shell icons keyed by file extension, plus three fixed
 * keys for folders, plain files and executables. The static constructor fills the fixed keys once
 * by creating empty temporary files, reading their associated icons and deleting them again.
 * Derived providers call TryFindAssociatedIcon first and extract a fresh icon only on a miss.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Drawing;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Icons
{
    public class IconProviderBase
    {
        protected const string FolderIcon = "Folder";
        protected const string DefaultFileIcon = "DefaultFileIcon";
        protected const string DefaultExecuteIcon = "DefaultExecuteIcon";

        /// <summary>
        /// Static, so every derived provider instance shares it; the default key comparison is
        /// case-sensitive, so ".TXT" and ".txt" are cached separately.
        /// </summary>
        protected static readonly ConcurrentDictionary<string, Icon>
            IconsDictionary = new ConcurrentDictionary<string, Icon>();

        static IconProviderBase()
        {
            string baseFolder = Path.GetTempPath();
            string baseFileIconPath = Path.Combine(baseFolder, "SimplyFile");
            string baseExecuteIconPath = Path.Combine(baseFolder, "SimplyExecuteFile.exe");

            IconsDictionary.TryAdd(DefaultFileIcon, GetNewFileIcon(baseFileIconPath));
            IconsDictionary.TryAdd(DefaultExecuteIcon, GetNewFileIcon(baseExecuteIconPath));
            IconsDictionary.TryAdd(FolderIcon, FolderIconExtractor.FolderIcon);
        }

        protected bool TryFindAssociatedIcon(String extension, bool isFolder, out Icon associatedIcon)
        {
            // Checked before the extension, so a folder named "a.txt" still gets the folder icon.
            if (isFolder)
            {
                associatedIcon = IconsDictionary[FolderIcon];
                return true;
            }
            if (IconsDictionary.ContainsKey(extension))
            {
                associatedIcon = IconsDictionary[extension];
                return true;
            }
            associatedIcon = null;
            return false;
        }

        protected Icon GetNewIcon(string filePath, string fileExtension)
        {
            Icon icon = Icon.ExtractAssociatedIcon(filePath.Replace('/', '\\'));
            // Shortcuts and executables are not cached, because caching by extension would give
            // every such file the icon of the first one extracted.
            if (!fileExtension.Equals(".lnk") && !fileExtension.Equals(".exe"))
            {
                IconsDictionary.TryAdd(fileExtension, icon);
            }
            return icon;
        }

        protected static Icon GetNewFileIcon(string filePath)
        {
            // The empty file exists only so the shell can resolve an icon from its name and
            // extension.
            Common.Helper.InvokeSafely(() => File.Create(filePath).Close());
            Icon icon = Icon.ExtractAssociatedIcon(filePath);
            if (File.Exists(filePath))
            {
                Common.Helper.InvokeSafely(() => File.Delete(filePath));
            }
            return icon;
        }
    }
}
