namespace GalreRo.RemoteCoreSDK
{
    /// <summary>
    /// Represents supported logging levels.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Ascending severity. None is highest, so filtering at or above it drops every message.
        /// </summary>
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5,
        None = 6
    }
}
