/*
 * Extension that installs a new NLogLogger, built from the given level and prefix, as the
 * loggable's logger.
 */
namespace GalreRo.RemoteCoreSDK.Extensions.Loggers.NLog
{
    public static class NLogLoggerExtensions
    {
        public static void UseNLog(this ILoggable loggable, LogLevel level = LogLevel.Debug, string prefix = null)
        {
            loggable.SetLogger(new NLogLogger(level, prefix));
        }
    }
}
