/*
 * Raw size and per-screen data as read from the server. DesktopConfiguration turns this into
 * numbered RemoteScreen objects.
 */
using System.Collections.Generic;
using System.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.RFB;

namespace GalreRo.RemoteCoreSDK.Viewer.Data {
    /// <summary>
    /// Container for DesktopConfiguration
    /// </summary>
    class DesktopConfigurationData {
        public Size FrameBufferSize { get; }
        public List<RemoteScreenData> ScreenDataList { get; }

        public DesktopConfigurationData(Size frameBufferSize, List<RemoteScreenData> screenDataList) {
            FrameBufferSize = frameBufferSize;
            ScreenDataList = screenDataList;
        }

        /// <summary>
        /// Unlike DesktopConfiguration, this formats ScreenDataList without a null check.
        /// </summary>
        public override string ToString() {
            return $"{nameof(FrameBufferSize)}: {FrameBufferSize}, " +
                   $"{nameof(ScreenDataList)}: {string.Join("; ", ScreenDataList)}";
        }
    }
}
