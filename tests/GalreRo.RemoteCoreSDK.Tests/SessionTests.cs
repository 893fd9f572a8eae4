using System;
using System.Drawing;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.RFB.Protocol;
using GalreRo.RemoteCoreSDK.Viewer.Exceptions;
using GalreRo.RemoteCoreSDK.Viewer.Utils.Extension;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    /// <summary>
    /// Sessions through CoreManager against the stand-in server, as a host program runs them.
    /// </summary>
    public class SessionTests
    {
        private static Func<IViewerCore, Task> Starter(string mode, int port, string password = null)
        {
            // In "details" mode host, port and password go in one object; "stream" and "socket"
            // open the TCP connection first and hand it to the synchronous Start; any other mode,
            // such as "host", uses StartAsync with host and port.
            switch (mode)
            {
                case "details": return core => core.StartAsync(new ConnectionDetails("127.0.0.1", port, password));
                case "stream": return core => { core.Start(new TcpClient("127.0.0.1", port).GetStream(), true); return Task.CompletedTask; };
                case "socket":
                    return core =>
                    {
                        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        socket.Connect("127.0.0.1", port);
                        core.Start(socket, true);
                        return Task.CompletedTask;
                    };
                default: return core => core.StartAsync("127.0.0.1", port);
            }
        }

        [Theory]
        [InlineData("host")]
        [InlineData("details")]
        [InlineData("stream")]
        [InlineData("socket")]
        public async Task Connects_shows_the_desktop_and_stops(string mode)
        {
            using (var server = new StandIn("--name Desk --size 320x200"))
            {
                var consumer = new TestConsumer(Starter(mode, server.Port));
                var manager = new CoreManager(consumer, new LoggersConnector());
                var states = new System.Collections.Concurrent.ConcurrentQueue<ViewerState>();
                // Every reported state is collected, so the passing Connecting state can still be
                // checked after the manager is already connected.
                manager.StateChanged += states.Enqueue;
                await manager.Start();
                Wait.Until(() => manager.Core != null && manager.State == ViewerState.Connected);
                var core = manager.Core;
                Assert.Equal("Desk", core.GetRemoteDesktopName());
                Assert.Equal("RFB 003.008", core.GetProtocolString());
                Assert.Equal(new Size(320, 200), core.FrameBufferSize);
                consumer.WaitEvent(e => e == "FrameBufferChanged 320x200");
                // The first update covers the whole 320x200 desktop.
                Assert.Equal(new Rectangle(0, 0, 320, 200), consumer.WaitUpdate().UpdatedRectangle);
                Assert.Contains(ViewerState.Connecting, states);
                // shared=1 in ClientInit means the viewer asks to share the desktop with other
                // clients.
                server.WaitLine(l => l == "ClientInit shared=1");

                // Right after Stop the manager is Disconnected with no core and the old core is
                // ShutDown; WaitTermination then waits for the core's end before the server sees
                // the client leave.
                manager.Stop();
                Assert.Equal(ViewerState.Disconnected, manager.State);
                Assert.Null(manager.Core);
                Assert.Equal(ViewerState.ShutDown, core.State);
                core.WaitTermination();
                server.WaitLine(l => l == "Client disconnected");
            }
        }

        [Fact]
        public void Server_versions_are_answered_as_the_rules_say()
        {
            // Versions 3.3, 3.7 and 3.8 are answered as sent, and any later one, such as 3.889 or
            // 4.1, gets 3.8. Version 3.5 is refused with a message naming it, and a greeting that
            // is not RFB at all is refused too.
            Assert.Equal("RFB 003.003\n", RfbProtocol.ChooseVersion("RFB 003.003\n"));
            Assert.Equal("RFB 003.007\n", RfbProtocol.ChooseVersion("RFB 003.007\n"));
            Assert.Equal("RFB 003.008\n", RfbProtocol.ChooseVersion("RFB 003.008\n"));
            Assert.Equal("RFB 003.008\n", RfbProtocol.ChooseVersion("RFB 003.889\n"));
            Assert.Equal("RFB 003.008\n", RfbProtocol.ChooseVersion("RFB 004.001\n"));
            Assert.Equal("Protocol version (RFB 003.005) not supported",
                Assert.Throws<ViewerCoreException>(() => RfbProtocol.ChooseVersion("RFB 003.005\n")).Message);
            Assert.Throws<ViewerCoreException>(() => RfbProtocol.ChooseVersion("HTTP/1.1 200"));
        }

        [Theory]
        [InlineData("3.3")]
        [InlineData("3.7")]
        [InlineData("3.8")]
        public async Task Vnc_password_is_checked_by_the_server_in_each_version(string version)
        {
            using (var server = new StandIn($"--version {version} --password secret"))
            {
                var consumer = new TestConsumer(Starter("host", server.Port)) { Password = "secret" };
                consumer.Settings.PredefinedPassword = "secret";
                var manager = new CoreManager(consumer, new LoggersConnector());
                await manager.Start();
                Wait.Until(() => manager.IsConnected);
                // version[2] is the minor digit, so "3.7" expects RFB 003.007.
                Assert.Equal($"RFB 003.00{version[2]}", manager.Core.GetProtocolString());
                server.WaitLine(l => l == "VncAuth ok");
                manager.Stop();
            }
        }

        [Fact]
        public async Task A_wrong_password_ends_in_AuthError_and_no_password_cancels()
        {
            using (var server = new StandIn("--password secret"))
            {
                // With a wrong password the server rejects the VNC response, the consumer gets
                // AuthError and the manager rests in AuthFailed.
                var consumer = new TestConsumer(Starter("host", server.Port)) { Password = "wrong" };
                var manager = new CoreManager(consumer, new LoggersConnector());
                await manager.Start();
                consumer.WaitEvent(e => e == "AuthError AuthError");
                Assert.Equal(ViewerState.AuthFailed, manager.State);
                server.WaitLine(l => l == "VncAuth failed");

                // This consumer has no password to give: it is asked exactly once, the session
                // stops, and the manager also ends in AuthFailed.
                var canceling = new TestConsumer(Starter("host", server.Port));
                var second = new CoreManager(canceling, new LoggersConnector());
                await second.Start();
                canceling.WaitEvent(e => e == "Stop");
                Wait.Until(() => second.State == ViewerState.AuthFailed);
                Assert.Equal(1, canceling.PasswordRequests);
            }
        }

        [Fact]
        public async Task Failures_reach_Error_with_their_reason()
        {
            // A free port with no listener gives a refused connection, which must still surface as
            // an Error event.
            var refused = new TestConsumer(Starter("host", StandIn.FreePort()));
            await new CoreManager(refused, new LoggersConnector()).Start();
            refused.WaitEvent(e => e.StartsWith("Error "));

            // A bare listener plays a scripted server: first it sends an unsupported version
            // greeting, then it closes a connection at once, so both error texts can be checked.
            var scripted = new TcpListener(System.Net.IPAddress.Loopback, 0);
            scripted.Start();
            try
            {
                var port = ((System.Net.IPEndPoint)scripted.LocalEndpoint).Port;
                var consumer = new TestConsumer(Starter("host", port));
                await new CoreManager(consumer, new LoggersConnector()).Start();
                using (var client = scripted.AcceptTcpClient())
                {
                    var old = System.Text.Encoding.ASCII.GetBytes("RFB 003.005\n");
                    client.GetStream().Write(old, 0, old.Length);
                    consumer.WaitEvent(e => e == "Error Protocol version (RFB 003.005) not supported");
                }

                var closing = new TestConsumer(Starter("host", port));
                await new CoreManager(closing, new LoggersConnector()).Start();
                // Accepting and closing at once leaves the viewer with an ended stream before any
                // greeting.
                scripted.AcceptTcpClient().Close();
                closing.WaitEvent(e => e == "Error Connection is suddenly closed");
            }
            finally
            {
                scripted.Stop();
            }
        }

        /// <summary>
        /// Each format's wire values: Bpp32 sends depth 24 with maxima of 255, Bpp8 has depth 8
        /// with maxima 7/7/3, and Bpp6 packs depth 6 with maxima 3/3/3 into 8-bit pixels.
        /// </summary>
        [Theory]
        [InlineData(BppType.Bpp32, 32, 24, 255, 255, 255)]
        [InlineData(BppType.Bpp8, 8, 8, 7, 7, 3)]
        [InlineData(BppType.Bpp6, 8, 6, 3, 3, 3)]
        public async Task Pixel_formats_are_sent_and_drawn_and_captured(BppType type, int bpp, int depth, int redMax, int greenMax, int blueMax)
        {
            using (var server = new StandIn())
            {
                var consumer = new TestConsumer(Starter("host", server.Port));
                consumer.Settings.PixelFormat = type;
                var manager = new CoreManager(consumer, new LoggersConnector());
                await manager.Start();
                // bigendian=0 and truecolour=1 hold for every case here; only the size, depth and
                // channel maxima vary.
                server.WaitLine(l => l.StartsWith($"SetPixelFormat bpp={bpp} depth={depth} bigendian=0 truecolour=1 max={redMax}/{greenMax}/{blueMax}"));
                consumer.WaitUpdate();
                Wait.Until(() => manager.Core != null);
                manager.Core.FrameBufferCapture();
                Assert.True(consumer.Captures.TryTake(out var frame, 10000));
                Assert.Equal(640, frame.Width);
                Assert.Equal(Desktop320x240(redMax, greenMax, blueMax), Wait.Pixel(frame, 320, 240));
                manager.Stop();
            }
        }

        /// <summary>
        /// The stand-in's desktop at (320, 240), 0x7F7FC0, as a format of these maxima shows it.
        /// </summary>
        private static Color Desktop320x240(int redMax, int greenMax, int blueMax)
        {
            // Integer division first drops the channel into the format's range and then scales it
            // back. For example, 0x7F with max 7 gives 127*7/255 = 3 and then 3*255/7 = 109, and
            // 0xC0 with max 3 gives 2 and then 170, so Bpp8 expects (109, 109, 170); a max of 255
            // leaves every value unchanged.
            int Quantized(int value, int max) => value * max / 255 * 255 / max;
            return Color.FromArgb(Quantized(0x7F, redMax), Quantized(0x7F, greenMax), Quantized(0xC0, blueMax));
        }

        [Fact]
        public async Task A_pixel_format_change_reaches_a_still_screen_at_once()
        {
            using (var server = new StandIn())
            {
                var consumer = new TestConsumer(Starter("host", server.Port));
                var manager = new CoreManager(consumer, new LoggersConnector());
                await manager.Start();
                consumer.WaitUpdate();
                Wait.Until(() => manager.IsConnected);
                // By now the next, incremental request waits for a change that does not come.
                Thread.Sleep(500);
                // For the new format to show up, the viewer must get a fresh frame even though the
                // screen has not changed; the loop keeps capturing until the pixel has the Bpp8
                // color, for at most three seconds.
                await manager.Core.SetPixelFormatAsync(BppType.Bpp8);
                Wait.Until(() =>
                {
                    manager.Core.FrameBufferCapture();
                    return consumer.Captures.TryTake(out var frame, 1000) && Wait.Pixel(frame, 320, 240) == Desktop320x240(7, 7, 3);
                }, 3000);
                manager.Stop();
            }
        }

        [Fact]
        public async Task Input_and_cut_text_go_out_and_server_cut_text_and_bell_come_in()
        {
            using (var server = new StandIn("--cut-text hello --bell"))
            {
                var consumer = new TestConsumer(Starter("host", server.Port));
                var manager = new CoreManager(consumer, new LoggersConnector());
                await manager.Start();
                consumer.WaitEvent(e => e == "CutText hello");
                consumer.WaitEvent(e => e == "Bell");
                Wait.Until(() => manager.IsConnected);
                var core = manager.Core;
                await core.SendKeyboardEventAsync(true, 0x61);
                core.SendKeyboardEvent(false, 0x61);
                await core.SendPointerEventAsync(1, 10, 20);
                await core.SendCutTextEventAsync("copied");
                server.WaitLine(l => l == "KeyEvent down=1 key=0x0061");
                server.WaitLine(l => l == "KeyEvent down=0 key=0x0061");
                server.WaitLine(l => l == "PointerEvent mask=1 x=10 y=20");
                server.WaitLine(l => l == "ClientCutText 'copied'");
                // The pointer's mark comes back as an update around it.
                Wait.Until(() => consumer.Updates.TryTake(out var u, 1000) && u.UpdatedRectangle.Contains(10, 20));
                manager.Stop();
            }
        }

        [Fact]
        public async Task Encodings_follow_the_settings()
        {
            using (var server = new StandIn())
            {
                var consumer = new TestConsumer(Starter("host", server.Port));
                // With ZRLE preferred, its 16 leads the list and CopyRect's 1 is absent because it
                // is disabled; the rest, negative pseudo-encodings included, must match the
                // expected line exactly.
                consumer.Settings.PreferredEncoding = Constants.EncodingTypes.ZRLE;
                consumer.Settings.IsCopyRectEnabled = false;
                consumer.Settings.CustomCompression = CompressionCode.CompressionLevel6;
                await new CoreManager(consumer, new LoggersConnector()).Start();
                server.WaitLine(l => l == "SetEncodings 16,7,5,0,-223,-239,-232,-26,-222,-250");
            }
        }
    }
}
