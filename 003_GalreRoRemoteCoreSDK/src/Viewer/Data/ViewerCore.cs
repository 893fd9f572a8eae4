using System.ComponentModel;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.CommunicationDevices;
using GalreRo.RemoteCoreSDK.Commands;
using GalreRo.RemoteCoreSDK.ArgumentParsers;
using GalreRo.RemoteCoreSDK.Data;
using GalreRo.RemoteCoreSDK.Exceptions;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.RFB;
using GalreRo.RemoteCoreSDK.Viewer.Extensions;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.Data {
    /// <summary>
    /// The first member is the default value, so a new setting starts as Disabled.
    /// </summary>
    public enum AutoReconnectMode {
        Disabled,
        OnlyAfterSuccessfulConnection,
        Always
    }

    /// <summary>
    /// Core states
    /// </summary>
    public enum ViewerState {
        New,
        Connecting,
        Established,
        AuthRequired,
        AuthFailed,
        Connected,
        Error,
        Disconnected,
        TightAuthCapabilityRequired
    }

    public enum ConnectedViewMode {
        /// <summary>
        /// None is -1 so that RemoteDesktop keeps 0; the default value of this enum is therefore
        /// RemoteDesktop, not None.
        /// </summary>
        None = -1,
        RemoteDesktop = 0,
        FileTransfer = 1
    }

    /// <summary>
    /// Values are RFB encoding numbers sent to the server and must not change. Description gives
    /// the display name.
    /// </summary>
    public enum ViewerEncodings : uint {
        [Description("Raw")]
        Raw = 0,
        [Description("RRE")]
        RRE = 2,
        [Description("Hextile")]
        Hextitle = 5,
        [Description("Tight")]
        Tight = 7,
        [Description("ZRLE")]
        ZRLE = 16
    }
}
