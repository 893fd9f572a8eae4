/*
 * Each call gives the caller a new ViewerCore behind IViewerCore.
 */
using GalreRo.RemoteCoreSDK.Viewer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    public static class ViewerCoreFactory
    {
        public static IViewerCore Create() => new ViewerCore();
    }
}
