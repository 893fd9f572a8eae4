namespace GalreRo.RemoteCoreSDK.Viewer.Data
{
    /// <summary>
    /// This class holds connection parameters.
    /// </summary>
    public class ConnectionDetails
    {
        public string HostAddress { get; }
        public string Password { get; }
        public int? Port { get; }
    
        /// <summary>
        /// This is a simple class that holds some connection details for the RfbProtocol setup.
        /// </summary>
        /// <param name="hostAddress">The IP Address of the remote host to connect to.</param>
        /// <param name="port">The port the remote host is listening on, or null to use the default RFB port.</param>
        /// <param name="password">The password used for VNC authentication.</param>
        public ConnectionDetails(string hostAddress, int? port = null, string password = null)
        {
            // A null password is stored as an empty string, so callers never see null.
            this.HostAddress = hostAddress;
            this.Password = password ?? string.Empty;
            // 5900 is the standard RFB port, used when no port is given.
            this.Port = port ?? 5900;
        }

        /// <summary>
        /// Formats as host:port, for example "myhost:5900".
        /// </summary>
        public override string ToString()
        {
            return this.HostAddress + (this.Port != null ? $":{this.Port}" : string.Empty);
        }
    }
}
