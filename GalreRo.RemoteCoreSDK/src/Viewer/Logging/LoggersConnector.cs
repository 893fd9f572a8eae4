/*
 * Bridges SDK components to one replaceable ILogger sink: it creates LocalLogger instances bound
 * to itself and receives their calls, forwarding each one to the current sink. A message is
 * written only when a sink is set and its level is at or above the sink's acceptable level. Every
 * forwarded call and the level query swallow exceptions from the sink, so logging failures never
 * reach callers.
 */
using System;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using System.Threading;


namespace GalreRo.RemoteCoreSDK.Viewer.Logging
{
    public class LoggersConnector : ILogger, ILoggerFactory
    {
        #region Fields
        private ILogger _logger;
        #endregion



        #region Properties
        private bool IsLoggerSet => _logger != null;
        #endregion

        #region Properties
        /// <summary>
        /// Read by IOLogger, which stops byte-level tracing once this is true; only code in the
        /// same assembly can set it.
        /// </summary>
        public bool InitPassed { get; internal set; }
        #endregion



        #region Constructors
        public LoggersConnector()
        {

        }


        public LoggersConnector(ILogger logger)
        {
            _logger = logger;
        }
        #endregion



        #region Methods
        public bool IsAcceptable(LogLevel level)
        {
            return level >= GetAcceptableLevel();
        }

        public bool CanWrite(LogLevel level)
        {
            return IsLoggerSet && IsAcceptable(level);
        }

        public void SetLogger(ILogger logger)
        {
            // Swaps the sink atomically; passing null turns logging off, after which CanWrite
            // returns false.
            Interlocked.Exchange(ref _logger, logger);
        }

        public void Trace(string message, LogMetaInformation info)
        {
            // _logger is read again inside the lambda, so a sink replaced or cleared after
            // CanWrite is honored, and a null sink makes the call a no-op.
            Frame(() => { _logger?.Trace(message, info); });
        }

        public void Debug(string message, LogMetaInformation info)
        {
            Frame(() => { _logger?.Debug(message, info); });
        }


        public void Info(string message, LogMetaInformation info)
        {
            Frame(() => { _logger?.Info(message, info); });
        }


        public void Warn(string message, LogMetaInformation info)
        {
            Frame(() => { _logger?.Warn(message, info); });
        }


        public void Error(string message, LogMetaInformation info)
        {
            Frame(() => { _logger?.Error(message, info); });
        }

        public void Fatal(string message, LogMetaInformation info)
        {
            Frame(() => { _logger?.Fatal(message, info); });
        }


        public LogLevel GetAcceptableLevel()
        {
            try
            {
                // No sink, or a sink that throws, both yield LogLevel.None.
                return _logger?.GetAcceptableLevel() ?? LogLevel.None;
            }
            catch (Exception) { }

            return LogLevel.None;
        }


        private void Frame(Action action)
        {
            try
            {
                action();
            }
            catch (Exception) { }
        }


        public ISdkLogger CreateLocalLogger(string name)
        {
            return new LocalLogger(name, this);
        }


        public ISdkLogger CreateLocalLogger(Func<string> nameProvider)
        {
            return new LocalLogger(nameProvider, this);
        }
        #endregion
    }
}
