/*
 * Wraps a local logger for byte-level I/O tracing, gated by the shared connector so that trace
 * output stops once the connector's InitPassed flag is set, while debug and error calls pass
 * straight through.
 */
using System;


namespace GalreRo.RemoteCoreSDK.Viewer.Logging
{
    internal class IOLogger
    {
        #region Fields
        private readonly LoggersConnector _connector;

        private readonly ISdkLogger _sdkLogger;
        #endregion



        #region Constructors
        public IOLogger(LoggersConnector connector, string loggerName)
        {
            _connector = connector;
            _sdkLogger = connector.CreateLocalLogger(loggerName);
        }
        #endregion



        #region Methods
        /// <summary>
        /// The message delegate runs only when trace is enabled and InitPassed is still false, so
        /// hex dumps of traffic are not built in any other case.
        /// </summary>
        public void Trace(Func<string> getMessage)
        {
            if (_sdkLogger.IsTraceEnabled() && !_connector.InitPassed)
            {
                var message = getMessage();

                _sdkLogger.Trace(message);
            }
        }


        public void Debug(string message, Exception exception)
        {
            _sdkLogger.Debug(message, exception);
        }


        public void Error(string message, Exception exception)
        {
            _sdkLogger.Error(message, exception);
        }
        #endregion
    }
}
