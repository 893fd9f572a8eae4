/*
 * Fixed message texts for connection, protocol and session failures. ViewerCore passes several of
 * them to Stop, where they become the text of the error, auth-error or disconnect event that
 * consumers receive.
 */
using GalreRo.RemoteCoreSDK.Viewer.RFB;

namespace GalreRo.RemoteCoreSDK.Viewer.Constants {
  class Messages {
    public const string UnsupportedAuthType = "Unsupported authentication method";
    public const string AuthFailed = "Authorization failed";
    /// <summary>
    /// The {0} placeholder takes the protocol version text, so this needs string.Format before it
    /// is shown.
    /// </summary>
    public const string ProtocolNotSupported = "Protocol version ({0}) not supported";
    public const string TooManyConnections = "Too many connections";
    public const string ConnectionClosed = "Connection is suddenly closed";

    public const string BadEncID = "Bad encoding ID";
    public const string BadMsgID = "Bad message ID";
    public const string Disconnected = "Disconnected";
    /// <summary>
    /// This and StoppedByDisposing go with a user stop, so a session ending with them reaches
    /// Disconnected rather than Error.
    /// </summary>
    public const string StoppedByUser = "Stopped by user";
    public const string StoppedByDisposing = "Stopped by disposing";
    public const string SocketNotConnected = "Socket not connected";
    public const string NetworkUnreachable = "Network is unreachable";
    public const string ConnectionResetByPeer = "Connection reset by peer";
    public const string ConnectionTimedOut = "Connection is timed out";
    public const string HostNotFound = "Host not found";
    public const string SessionInitializationFailed = "Session initialization failed";
  }
}
