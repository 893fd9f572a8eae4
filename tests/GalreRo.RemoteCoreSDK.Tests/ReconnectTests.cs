using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    /// <summary>
    /// Bell, the connection checker and CoreManager's auto-reconnect with real cores.
    /// </summary>
    public class ReconnectTests
    {
        private static (CoreManager, TestConsumer) Manager(int port, AutoReconnectMode mode, string password = null)
        {
            // The callback runs for every core the manager creates, so a reconnect goes to the
            // same port again; Password is what the consumer answers when asked for one.
            var consumer = new TestConsumer(core => core.StartAsync("127.0.0.1", port)) { Password = password };
            var manager = new CoreManager(consumer, new LoggersConnector()) { AutoReconnectMode = mode };
            return (manager, consumer);
        }

        [Fact]
        public async Task A_silent_server_raises_the_ping_timeout_and_a_live_one_does_not()
        {
            using (var live = new StandIn("--bell"))
            using (var silent = new StandIn("--silent"))
            {
                // One loop body covers both servers: the bell server keeps traffic coming, and the
                // silent one is expected to trip the checker.
                foreach (var (server, expired) in new[] { (live, false), (silent, true) })
                {
                    var (manager, consumer) = Manager(server.Port, AutoReconnectMode.Disabled);
                    // A check every 200 with an allowance of 300 keeps the timeout well inside the
                    // 5000 ms waits below.
                    consumer.Settings.ConnectionCheckInterval = 200;
                    consumer.Settings.AllowedPingTimeout = 300;
                    await manager.Start();
                    Wait.Until(() => manager.IsConnected);
                    if (expired)
                    {
                        consumer.WaitEvent(e => e == "PingTimeout", 5000);
                        // Resetting the checker is expected to start it over, so a second
                        // PingTimeout follows on the still-silent server.
                        manager.Core.ResetConnectionChecker();
                        consumer.WaitEvent(e => e == "PingTimeout", 5000);
                    }
                    else
                    {
                        consumer.WaitEvent(e => e == "Bell");
                        // The live server must go 1500 ms without a PingTimeout.
                        Assert.Throws<TimeoutException>(() => consumer.WaitEvent(e => e == "PingTimeout", 1500));
                    }
                    manager.Stop();
                }
            }
        }

        [Fact]
        public async Task Always_reconnects_a_dropped_server_and_retries_a_failing_one()
        {
            var port = StandIn.FreePort();
            var (manager, consumer) = Manager(port, AutoReconnectMode.Always);
            await manager.Start();
            consumer.WaitEvent(e => e.StartsWith("Error"));
            using (new StandIn("", port))
                Wait.Until(() => manager.IsConnected, 15000);
            // Leaving the using block kills the server, which the manager sees as a Disconnect or
            // an Error; it then drops its core before retrying.
            consumer.WaitEvent(e => e == "Disconnect" || e.StartsWith("Error"));
            Wait.Until(() => manager.Core == null);
            using (var again = new StandIn("", port))
            {
                Wait.Until(() => manager.IsConnected, 20000);
                // SetEncodings on the new server shows that a full handshake followed the
                // reconnect, not just an open socket.
                again.WaitLine(l => l.StartsWith("SetEncodings"));
            }
            manager.Stop();
        }

        [Fact]
        public async Task A_core_that_connects_and_fails_within_its_start_callback_still_reports_the_error()
        {
            var server = new StandIn();
            // The callback connects, kills the server and waits for the core's Error before it
            // returns, so the failure happens before the manager takes the core.
            var consumer = new TestConsumer(async core =>
            {
                await core.StartAsync("127.0.0.1", server.Port);
                Wait.Until(() => core.State == ViewerState.Connected);
                server.Dispose();
                Wait.Until(() => core.State == ViewerState.Error);
            });
            var manager = new CoreManager(consumer, new LoggersConnector()) { AutoReconnectMode = AutoReconnectMode.Always };
            await manager.Start();
            // The error is this core's, before the loop takes the core it connected.
            Assert.StartsWith("Error", consumer.WaitEvent(e => e.StartsWith("Error") || e == "CoreChanged"));
            manager.Stop();
        }

        [Fact]
        public async Task OnlyAfterSuccessfulConnection_waits_for_a_first_success_and_Disabled_does_not_reconnect()
        {
            var port = StandIn.FreePort();
            // This manager's only attempt fails with no server and so never succeeds; it is never
            // retried, and its Core stays null even while servers run on the port.
            var (never, neverConsumer) = Manager(port, AutoReconnectMode.OnlyAfterSuccessfulConnection);
            await never.Start();
            neverConsumer.WaitEvent(e => e.StartsWith("Error"));

            var (after, afterConsumer) = Manager(port, AutoReconnectMode.OnlyAfterSuccessfulConnection);
            var (disabled, disabledConsumer) = Manager(port, AutoReconnectMode.Disabled);
            using (var server = new StandIn("", port))
            {
                await after.Start();
                await disabled.Start();
                Wait.Until(() => after.IsConnected && disabled.IsConnected);
                Assert.Null(never.Core);
            }
            // On a second server at the same port, only the manager that once connected in
            // OnlyAfterSuccessfulConnection mode comes back; after half a second the Disabled one
            // is still disconnected.
            using (new StandIn("", port))
            {
                Wait.Until(() => after.IsConnected, 20000);
                Thread.Sleep(500);
                Assert.False(disabled.IsConnected);
                Assert.Null(never.Core);
            }
            after.Stop();
        }

        [Fact]
        public async Task After_failed_authentications_the_loop_waits_for_TryReconnect()
        {
            using (var server = new StandIn("--password right"))
            {
                var (manager, consumer) = Manager(server.Port, AutoReconnectMode.Always, "wrong");
                await manager.Start();
                // Three AuthError events arrive and then none for four seconds: after failed
                // authentications the loop stops retrying until TryReconnect, which here uses the
                // corrected password.
                for (var i = 0; i < 3; i++)
                    consumer.WaitEvent(e => e == "AuthError AuthError", 10000);
                Assert.Throws<TimeoutException>(() => consumer.WaitEvent(e => e.StartsWith("AuthError"), 4000));
                consumer.Password = "right";
                manager.TryReconnect();
                Wait.Until(() => manager.IsConnected);
                manager.Stop();
            }
        }

        [Fact]
        public async Task SetCore_adopts_a_connected_core_only_without_auto_reconnect()
        {
            using (var server = new StandIn())
            {
                var core = ViewerCoreFactory.Create();
                await core.StartAsync("127.0.0.1", server.Port);
                Wait.Until(() => core.State == ViewerState.Connected);
                var (auto, _) = Manager(server.Port, AutoReconnectMode.Always);
                // SetCore is refused for a manager with auto-reconnect and for a core that is not
                // connected; otherwise the manager takes the core, raises CoreChanged and shuts
                // the core down on Stop.
                Assert.Throws<InvalidOperationException>(() => auto.SetCore(core));
                var (manager, consumer) = Manager(server.Port, AutoReconnectMode.Disabled);
                Assert.Throws<InvalidOperationException>(() => manager.SetCore(ViewerCoreFactory.Create()));
                manager.SetCore(core);
                Assert.Same(core, manager.Core);
                consumer.WaitEvent(e => e == "CoreChanged");
                manager.Stop();
                Assert.Equal(ViewerState.ShutDown, core.State);
            }
        }
    }
}
