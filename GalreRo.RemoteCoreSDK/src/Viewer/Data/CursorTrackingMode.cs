/*
 * Selects who draws the remote cursor: the client locally, the server, or nobody, with Description
 * display texts.
 */
using System.ComponentModel;

namespace GalreRo.RemoteCoreSDK.Viewer.Data
{
    public enum CursorTrackingMode
    {
        [Description("Track remote cursor locally.")]
        TrackLocally,

        [Description("Let remote server deal with cursor.")]
        TrackRemote,

        [Description("Do not show remot cursor.")]
        DontShow
    }
}
