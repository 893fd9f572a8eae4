/*
 * Selects how a connection is obtained: from a host and port, or from an existing socket or I/O
 * stream.
 */
using System.ComponentModel;

namespace GalreRo.RemoteCoreSDK.Viewer.Data
{
    public enum ConnectionMode
    {
        [Description("Creates new connection through passing the remote host adress and port.")]
        NewConnection,
        [Description("Use socket.")]
        Socket,
        [Description("Use I/O-stream.")]
        Stream
    }
}
