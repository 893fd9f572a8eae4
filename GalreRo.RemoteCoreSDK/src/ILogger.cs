namespace GalreRo.RemoteCoreSDK
{
    /// <summary>
    /// Interface for writing logging information about VNC sessions.
    /// Exception one is a number of logging requests (6): one for for each distinct logging level.
    /// Mind that SDK does not create an instance of implementations of this interface - it is supposed to be passed
    /// by an SDK user instead. 
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Writes logging message with trace (detailed debug information).
        /// Don't use this function unless you need as detailed debug information as possible.
        /// </summary>
        /// <param name="message">Some random trace message.</param>
        /// <param name="info">Logging session`s ID.</param>
        void Trace(string message, LogMetaInformation info);

        /// <summary>
        /// Writes logging message with debug level.
        /// Use it in case you want to have SDK usage related debug information.
        /// </summary>
        /// <param name="message">Some random debug message.</param>
        /// <param name="info">Logging session`s ID.</param>
        void Debug(string message, LogMetaInformation info);

        /// <summary>
        /// Writes logging message with info information.
        /// Use it in case you want to have really general information about SDK usage as an output. 
        /// </summary>
        /// <param name="message">Some info message.</param>
        /// <param name="info">Logging session`s ID.</param>
        void Info(string message, LogMetaInformation info);

        /// <summary>
        /// Writes logging message with warning information.
        /// Use it in case you want to track some non-crush-related actions that SDK performed.
        /// </summary>
        /// <param name="message">Some random warning message.</param>
        /// <param name="info">Logging session`s ID.</param>
        void Warn(string message, LogMetaInformation info);

        /// <summary>
        /// Writes logging message with error information.
        /// Use it in case there happns crush-related scenarios.
        /// </summary>
        /// <param name="message">Some error message.</param>
        /// <param name="info">Logging session`s ID.</param>
        void Error(string message, LogMetaInformation info);

        /// <summary>
        /// Writes logging message with fatal information.
        /// Use it in case there happen fatal scenarios like "can't reconnect to the remote host after the connection is lost".
        /// </summary>
        /// <param name="message">Some fatal error message.</param>
        /// <param name="info">Logging session`s ID.</param>
        void Fatal(string message, LogMetaInformation info);

        /// <summary>
        /// Gets the acceptable log level.
        /// </summary>
        /// <returns>Acceptable log level.</returns>
        LogLevel GetAcceptableLevel();
    }
}
