/*
 * Adapts the SDK's ILogger interface to NLog. Each level method resolves an NLog logger named
 * after the metadata's source, optionally prefixed, and writes the message, attaching the
 * exception when the metadata carries one. Error and Fatal then flush NLog's targets. The
 * acceptable level is kept in a field with a getter and setter.
 */
using NLog;

namespace GalreRo.RemoteCoreSDK.Extensions.Loggers.NLog
{
    public class NLogLogger : ILogger
    {
        /// <summary>
        /// Starts from the constructor argument and changes only through SetAcceptableLevel.
        /// </summary>
        private LogLevel _level;
        private readonly string _prefix;

        public NLogLogger(LogLevel level = LogLevel.Debug, string prefix = null)
        {
            _level = level;
            _prefix = prefix;
        }

        public void Trace(string message, LogMetaInformation info)
        {
            var logger = GetLogger(info);
            // When an exception is present, NLog's exception overload records it alongside the
            // message; otherwise only the text is written.
            if (info.Exception != null)
            {
                logger.Trace(info.Exception, message);
            }
            else
            {
                logger.Trace(message);
            }
        }

        public void Debug(string message, LogMetaInformation info)
        {
            var logger = GetLogger(info);
            if (info.Exception != null)
            {
                logger.Debug(info.Exception, message);
            }
            else
            {
                logger.Debug(message);
            }
        }

        public void Info(string message, LogMetaInformation info)
        {
            var logger = GetLogger(info);
            if (info.Exception != null)
            {
                logger.Info(info.Exception, message);
            }
            else
            {
                logger.Info(message);
            }
        }

        public void Warn(string message, LogMetaInformation info)
        {
            var logger = GetLogger(info);
            if (info.Exception != null)
            {
                logger.Warn(info.Exception, message);
            }
            else
            {
                logger.Warn(message);
            }
        }

        public void Error(string message, LogMetaInformation info)
        {
            var logger = GetLogger(info);
            if (info.Exception != null)
            {
                logger.Error(info.Exception, message);
            }
            else
            {
                logger.Error(message);
            }
            // Flush waits for NLog targets to write pending entries, so Error records are out
            // before returning; Trace through Warn skip this.
            LogManager.Flush();
        }

        public void Fatal(string message, LogMetaInformation info)
        {
            var logger = GetLogger(info);
            if (info.Exception != null)
            {
                logger.Fatal(info.Exception, message);
            }
            else
            {
                logger.Fatal(message);
            }
            LogManager.Flush();
        }

        public void SetAcceptableLevel(LogLevel level)
        {
            _level = level;
        }

        public LogLevel GetAcceptableLevel()
        {
            return _level;
        }

        /// <summary>
        /// Builds the name from prefix and source, e.g. prefix "App" and SrcName "Net" give
        /// "App-Net", while a null or empty prefix gives "Net".
        /// </summary>
        private Logger GetLogger(LogMetaInformation info)
        {
            var loggerName = string.IsNullOrEmpty(_prefix)
                ? info.SrcName
                : _prefix + "-" + info.SrcName;
            return LogManager.GetLogger(loggerName);
        }
    }
}
