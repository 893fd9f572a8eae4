/*
 * Adds a shorthand asking whether the trace level passes a logger's level filter.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.Logging
{
    public static class LoggersExtensions
    {
        #region Methods
        public static bool IsTraceEnabled(this ISdkLogger me)
        {
            return me.IsLevelAcceptable(LogLevel.Trace);
        }
        #endregion
    }
}
