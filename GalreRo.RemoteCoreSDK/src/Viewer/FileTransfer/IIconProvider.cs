/*
 * Supplies an icon for a path; the returned object's type is left open.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    public interface IIconProvider
    {
        object GetAssociatedIcon(string filePath, bool isFolder);
    }
}
