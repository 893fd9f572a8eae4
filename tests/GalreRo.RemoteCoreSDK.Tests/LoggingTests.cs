/*
 * Checks how log messages travel from named local loggers to whatever ILogger is plugged in. The
 * first test uses an in-memory ILogger that records the level and source name and reports its own
 * acceptable level, so filtering and switching loggers can be read off its queue. The second test
 * runs a real session through the NLog extension into an NLog memory target.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Extensions.Loggers.NLog;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    public class LoggingTests
    {
        private class ListLogger : ILogger
        {
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            /// <summary>
            /// The level returned by GetAcceptableLevel; messages below it are expected never to
            /// reach Lines.
            /// </summary>
            public LogLevel Level = LogLevel.Trace;
            public void Trace(string message, LogMetaInformation info) => Lines.Enqueue($"Trace {info.SrcName}: {message}");
            public void Debug(string message, LogMetaInformation info) => Lines.Enqueue($"Debug {info.SrcName}: {message}");
            public void Info(string message, LogMetaInformation info) => Lines.Enqueue($"Info {info.SrcName}: {message}");
            public void Warn(string message, LogMetaInformation info) => Lines.Enqueue($"Warn {info.SrcName}: {message}");
            public void Error(string message, LogMetaInformation info) => Lines.Enqueue($"Error {info.SrcName}: {message}");
            public void Fatal(string message, LogMetaInformation info) => Lines.Enqueue($"Fatal {info.SrcName}: {message}");
            public LogLevel GetAcceptableLevel() => Level;
        }

        [Fact]
        public void The_connector_routes_named_loggers_by_level_and_to_the_logger_set_last()
        {
            var connector = new LoggersConnector();
            var local = connector.CreateLocalLogger("Part");
            // This message is logged before any logger is set and goes nowhere: neither queue
            // holds it later.
            local.Info("before any logger");
            var first = new ListLogger { Level = LogLevel.Info };
            connector.SetLogger(first);
            local.Debug("too low");
            local.Warn("kept");
            var second = new ListLogger();
            // Setting a second logger replaces the first, so the Trace line reaches only the
            // second logger, whose level is Trace.
            connector.SetLogger(second);
            local.Trace("to the second");
            Assert.Equal(new[] { "Warn Part: kept" }, first.Lines);
            Assert.Equal(new[] { "Trace Part: to the second" }, second.Lines);
        }

        [Fact]
        public async Task A_session_logs_through_NLog()
        {
            var config = new NLog.Config.LoggingConfiguration();
            var memory = new NLog.Targets.MemoryTarget("memory") { Layout = "${level} ${logger} ${message}" };
            config.AddRuleForAllLevels(memory);
            // Sets NLog's process-wide configuration to catch every level, so any filtering seen
            // comes from the viewer's own level.
            NLog.LogManager.Configuration = config;
            using (var server = new StandIn())
            {
                var core = ViewerCoreFactory.Create();
                // With Debug as the level, Trace messages are filtered out; logger names join the
                // given prefix and the source name with a dash, as the viewer-AsyncConnector
                // assertion shows.
                core.UseNLog(LogLevel.Debug, "viewer");
                await core.StartAsync("127.0.0.1", server.Port);
                Wait.Until(() => core.State == ViewerState.Connected);
                core.Dispose();
            }
            Assert.Contains(memory.Logs, l => l.StartsWith("Info viewer-AsyncConnector Connecting to 127.0.0.1::"));
            Assert.DoesNotContain(memory.Logs, l => l.StartsWith("Trace"));
        }
    }
}
