/*
 * Opens a TCP connection to one host and port and hands out its network stream. ConnectAsync does
 * not throw on connection failures; it logs them and reports them through the Failed event with a
 * readable reason. Once disposed, IsConnected is false regardless of the socket's own state.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Logging;


namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    internal class AsyncConnector : IDisposable
    {
        #region Constants
        private const int DefaultPort = 5900;
        #endregion



        #region Fields
        private readonly string _host;

        private readonly int _port;

        private readonly TcpClient _client;

        private readonly ISdkLogger _logger;

        private bool isClosing;
        #endregion



        #region Events
        /// <summary>
        /// Starts with an empty handler, so raising the event needs no subscribers.
        /// </summary>
        public event Action<string, Exception> Failed = (reason, exception) => { };
        #endregion



        #region Constructors
        public AsyncConnector(string host, int port, ILoggerFactory loggersConnector)
        {
            _logger = loggersConnector.CreateLocalLogger(nameof(AsyncConnector));
            _host = host;
            _port = port;

            // Nagle's algorithm is turned off so that small messages are sent at once.
            _client = new TcpClient { NoDelay = true };
        }
        #endregion



        #region Properties
        /// <summary>
        /// The isClosing flag makes this false from the moment CloseConnection starts, before Close
        /// completes.
        /// </summary>
        public bool IsConnected => _client != null && !isClosing && _client.Connected;
        #endregion



        #region Methods
        public Stream GetStream()
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException($"Unable get stream while it is not connected");
            }

            return _client.GetStream();
        }


        public async Task ConnectAsync()
        {
            try
            {
                _logger.Info($"Connecting to {GetHostString()}...");

                await _client
                    .ConnectAsync(_host, _port)
                    .ConfigureAwait(false);
            }
            catch (SocketException e)
            {
                // Known socket errors map to fixed messages. Host-not-found keeps the system text
                // and appends the host, giving the message plus " (h)" for host h. Other errors
                // use the exception message.
                var reason = e.SocketErrorCode switch
                {
                    SocketError.TimedOut => Messages.ConnectionTimedOut,
                    SocketError.ConnectionReset => Messages.ConnectionResetByPeer,
                    SocketError.NetworkUnreachable => Messages.NetworkUnreachable,
                    SocketError.HostNotFound => e.Message + " (" + _host + ")",
                    _ => e.Message,
                };
                OnFailed(reason, e);
            }
            catch (Exception e)
            {
                // Any non-socket failure is reported as a closed connection.
                OnFailed(Messages.ConnectionClosed, e);
            }
        }


        public void Dispose()
        {
            CloseConnection();
        }



        private void OnFailed(string reason, Exception exception)
        {
            // Exceptions from logging or from Failed handlers are swallowed, so ConnectAsync
            // always completes normally.
            try
            {
                _logger.Error($"Failed to connect to {GetHostString()}. Reason: {reason}. Exception: {exception.Message}");
                Failed?.Invoke(reason, exception);
            }
            catch (Exception) { }
        }

        private string GetHostString()
        {
            // Omits the port when it equals DefaultPort: host h with port 5901 gives "h::5901",
            // and with port 5900 gives just "h".
            return _host + (_port != DefaultPort ? $"::{_port}" : string.Empty);
        }

        private void CloseConnection()
        {
            isClosing = true;
            _logger.Info("Closing the socket");

            _client?.Close();
        }
        #endregion
    }
}
