/*
 * Extension helpers for IViewerCore that accept a null core, with a null core counting as neither
 * connected nor started, and a test for whether a viewer state is final.
 */
using GalreRo.RemoteCoreSDK.Viewer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils.Extension
{
    public static class ViewerCoreEx
    {
        public static void SetCursorTrackingMode(this IViewerCore me, CursorTrackingMode mode)
        {
            if (me != null)
            {
                me.CursorTrackingMode = mode;
            }
        }

        public static bool IsConnected(this IViewerCore core)
        {
            if (core == null) return false;
            return core.State == ViewerState.Connected;
        }

        public static bool IsStarted(this IViewerCore core)
        {
            if (core == null) return false;
            // Any state other than Disconnected counts as started, so AuthFailed and Error also
            // return true.
            return core.State != ViewerState.Disconnected;
        }

        /// <summary>
        /// AuthFailed, Error and Disconnected are final; every other state returns false.
        /// </summary>
        public static bool IsDone(this ViewerState state)
        {
            return state switch
            {
                ViewerState.AuthFailed => true,
                ViewerState.Error => true,
                ViewerState.Disconnected => true,
                _ => false
            };
        }
    }
}
