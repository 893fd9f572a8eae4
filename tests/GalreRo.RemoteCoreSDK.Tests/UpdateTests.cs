/*
 * Checks when the update requester asks for incremental or full frame buffer updates, using a fake
 * protocol that records each request and lets the test raise update and format events by hand. A
 * second test checks that a core collecting updates joins their rectangles into one until its
 * flushing timeout ends, and reports each one alone once collecting is off. The requester test
 * runs as one ordered script, and each step leaves the requester in the state the next assertion
 * expects.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.RFB.Protocol;
using GalreRo.RemoteCoreSDK.Viewer.Utils;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Takes the protocol's place: requests go into a blocking collection, and Update and
        /// FormatChanged raise the events the requester subscribes to in Run.
        /// </summary>
        private class FakeProtocol : IProtocol
        {
            public readonly BlockingCollection<UpdateMode> Requests = new BlockingCollection<UpdateMode>();
            public event Func<Task> UpdateProceeded;
            public event Func<Task> PixelFormatUpdated;

            public Task SendFrameBufferUpdateRequest(UpdateMode mode)
            {
                Requests.Add(mode);
                return Task.CompletedTask;
            }

            public Task Update() => UpdateProceeded();
            public Task FormatChanged() => PixelFormatUpdated();

            /// <summary>
            /// Returns null when no request arrives within the timeout, which is how the tests show
            /// a request was held back.
            /// </summary>
            public UpdateMode? Next(int timeoutMs = 2000) => Requests.TryTake(out var mode, timeoutMs) ? mode : (UpdateMode?)null;
        }

        [Fact]
        public async Task Requests_follow_the_incremental_forced_deferred_and_paused_modes()
        {
            var protocol = new FakeProtocol();
            var requester = new UpdateRequester(new LoggersConnector(), null, m => Task.CompletedTask, CancellationToken.None);
            await requester.Run(protocol);
            // Run asks for a full update first, before any update has been proceeded.
            Assert.Equal(UpdateMode.NonIncremental, protocol.Next());

            await protocol.Update();
            Assert.Equal(UpdateMode.Incremental, protocol.Next());

            // While forced, an ordinary update still gets a full request. The flag is cleared
            // again so later steps see incremental requests.
            requester.SetForceFullUpdateRequest(true);
            await protocol.Update();
            Assert.Equal(UpdateMode.NonIncremental, protocol.Next());
            requester.SetForceFullUpdateRequest(false);

            await protocol.FormatChanged();
            // A pixel format change also gets a full request.
            Assert.Equal(UpdateMode.NonIncremental, protocol.Next());

            requester.SetDeferInterval(300);
            var sent = DateTime.UtcNow;
            await protocol.Update();
            Assert.Equal(UpdateMode.Incremental, protocol.Next());
            // A lower bound of 250 ms against the 300 ms interval leaves room for timer
            // granularity.
            Assert.True(DateTime.UtcNow - sent >= TimeSpan.FromMilliseconds(250));

            requester.SetDeferInterval(-1);
            await protocol.Update();
            // A negative interval turns deferral off: the request must arrive within 100 ms.
            Assert.Equal(UpdateMode.Incremental, protocol.Next(100));

            requester.PauseUpdating(true);
            await protocol.Update();
            // While paused no request is sent; resuming sends a full one.
            Assert.Null(protocol.Next(300));
            requester.PauseUpdating(false);
            Assert.Equal(UpdateMode.NonIncremental, protocol.Next());
            requester.Dispose();

            // A deferred request that falls due after the session's token is cancelled is not sent.
            var ended = new FakeProtocol();
            // The token is already cancelled when the requester is built, yet Run still sends the
            // first full request.
            var cancelled = new UpdateRequester(new LoggersConnector(), null, m => Task.CompletedTask, new CancellationToken(true));
            cancelled.SetDeferInterval(50);
            await cancelled.Run(ended);
            Assert.Equal(UpdateMode.NonIncremental, ended.Next());
            await ended.Update();
            Assert.Null(ended.Next(500));
        }

        [Fact]
        public void Collected_updates_are_joined_until_the_flushing_timeout()
        {
            // The server and core are made before the using block so that events and collecting
            // are set up before the connection.
            var server = new ScriptedServer();
            var core = ViewerCoreFactory.Create();
            var consumer = new TestConsumer(null);
            core.AttachCoreEvents(consumer);
            core.UseUpdatesCollecting = true;
            core.UpdatesFlushingTimeout = 1000;
            using (server)
            using (core)
            {
                server.Connect(core, 8, 8);
                var pixel = new byte[4];
                server.WriteUpdate(0, 0, 1, 1, 0, pixel);
                // The first rectangle is reported on its own.
                Assert.Equal(new Rectangle(0, 0, 1, 1), consumer.WaitUpdate().UpdatedRectangle);
                server.WriteUpdate(1, 1, 1, 1, 0, pixel);
                server.WriteUpdate(3, 2, 1, 1, 0, pixel);
                // Nothing arrives within 500 ms because the next two rectangles wait for the 1000
                // ms flush.
                Assert.False(consumer.Updates.TryTake(out _, 500));
                // Their union has left 1, top 1, right 3+1=4 and bottom 2+1=3, which gives a 3 by
                // 2 rectangle at (1, 1).
                Assert.Equal(new Rectangle(1, 1, 3, 2), consumer.WaitUpdate().UpdatedRectangle);

                core.UseUpdatesCollecting = false;
                server.WriteUpdate(5, 5, 1, 1, 0, pixel);
                // With collecting off, the next rectangle is reported alone well inside the
                // flushing timeout.
                Assert.Equal(new Rectangle(5, 5, 1, 1), consumer.WaitUpdate(300).UpdatedRectangle);
            }
        }
    }
}
