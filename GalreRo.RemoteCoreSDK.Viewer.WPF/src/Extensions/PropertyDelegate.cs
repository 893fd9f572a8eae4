/*
 * Declares a delegate that returns a reference to a T held by a RemoteDesktopControl.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Extensions
{
    internal delegate ref T PropertyDelegate<T>(RemoteDesktopControl rdc);
}
