/*
 * Implements ISdkLogger as a named front end over a LoggersConnector. Each level method asks the
 * connector whether that level can be written, then forwards the message with a LogMetaInformation
 * that carries this logger's name and an optional exception. The name is either fixed at
 * construction or produced on first use by a provider delegate and then cached. No output happens
 * here; the connector decides whether a sink exists and which levels it accepts.
 */
using System;


namespace GalreRo.RemoteCoreSDK.Viewer.Logging
{
    internal class LocalLogger : ISdkLogger
    {
        #region Fields
        /// <summary>
        /// Holds the fixed name, or the provider's cached result once Name has been read.
        /// </summary>
        private string _name;

        private readonly Func<string> _nameProvider;

        private readonly LoggersConnector _connector;
        #endregion



        #region Properties
        /// <summary>
        /// Calls the provider only while _name is null; if the provider returns null, it is called
        /// again on the next log call.
        /// </summary>
        private string Name => _name ?? (_name = _nameProvider());
        #endregion



        #region Constructors
        public LocalLogger(string name, LoggersConnector connector)
        {
            _name = name ?? throw new ArgumentNullException(nameof(name));
            _connector = connector ?? throw new ArgumentNullException(nameof(connector));
        }


        /// <summary>
        /// Defers naming until the first message that passes CanWrite, so a name that is not known
        /// at construction can still be used.
        /// </summary>
        public LocalLogger(Func<string> nameProvider, LoggersConnector connector)
        {
            _nameProvider = nameProvider ?? throw new ArgumentNullException(nameof(nameProvider));
            _connector = connector ?? throw new ArgumentNullException(nameof(connector));
        }
        #endregion



        #region Methods
        public void Trace(string message)
        {
            // CanWrite is checked before GetInfo, so no meta-information object is built and no
            // lazy name is resolved for a message that would be dropped.
            if (_connector.CanWrite(LogLevel.Trace))
            {
                _connector.Trace(message, GetInfo());
            }
        }


        public void Trace(string message, Exception ex)
        {
            if (_connector.CanWrite(LogLevel.Trace))
            {
                _connector.Trace(message, GetInfo(ex));
            }
        }


        public void Debug(string message)
        {
            if (_connector.CanWrite(LogLevel.Debug))
            {
                _connector.Debug(message, GetInfo());
            }
        }


        public void Debug(string message, Exception ex)
        {
            if (_connector.CanWrite(LogLevel.Debug))
            {
                _connector.Debug(message, GetInfo(ex));
            }
        }


        public void Info(string message)
        {
            if (_connector.CanWrite(LogLevel.Info))
            {
                _connector.Info(message, GetInfo());
            }
        }


        public void Info(string message, Exception ex)
        {
            if (_connector.CanWrite(LogLevel.Info))
            {
                _connector.Info(message, GetInfo(ex));
            }
        }


        public void Warn(string message)
        {
            if (_connector.CanWrite(LogLevel.Warn))
            {
                _connector.Warn(message, GetInfo());
            }
        }


        public void Warn(string message, Exception ex)
        {
            if (_connector.CanWrite(LogLevel.Warn))
            {
                _connector.Warn(message, GetInfo(ex));
            }
        }

        public void Error(string message)
        {
            if (_connector.CanWrite(LogLevel.Error))
            {
                _connector.Error(message, GetInfo());
            }
        }


        public void Error(string message, Exception ex)
        {
            if (_connector.CanWrite(LogLevel.Error))
            {
                _connector.Error(message, GetInfo(ex));
            }
        }

        public void Fatal(string message)
        {
            if (_connector.CanWrite(LogLevel.Fatal))
            {
                _connector.Fatal(message, GetInfo());
            }
        }


        public void Fatal(string message, Exception ex)
        {
            if (_connector.CanWrite(LogLevel.Fatal))
            {
                _connector.Fatal(message, GetInfo(ex));
            }
        }


        private LogMetaInformation GetInfo(Exception ex = null)
        {
            return new LogMetaInformation(Name, ex);
        }


        /// <summary>
        /// Unlike the level methods, this checks only the level against the connector, not whether
        /// a logger is set.
        /// </summary>
        public bool IsLevelAcceptable(LogLevel level)
        {
            return _connector.IsAcceptable(level);
        }
        #endregion
    }
}
