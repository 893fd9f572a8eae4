/*
 * Helpers for the display and file transfer tests. TestConsumer plays the host program: it hands a
 * core to a start delegate, answers password, Tight and dispatcher requests from its public
 * fields, and turns each observer callback into a string in Events or an item in Updates or
 * Captures for tests to take in order. Wait polls a condition until a timeout and reads pixels out
 * of a frame buffer. ScriptedServer listens on loopback, runs an RFB 3.8 handshake with a core it
 * starts on its socket, then gives the test raw reads and writes plus builders for updates and
 * big-endian numbers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    /// <summary>
    /// A consumer as a host program writes one: starts the core, answers its requests, records
    /// what it is told.
    /// </summary>
    public class TestConsumer : ICoreConsumer, ICoreObserver
    {
        private readonly Func<IViewerCore, Task> _start;
        /// <summary>
        /// Observer callbacks add here; tests take items in arrival order, and an item once taken
        /// is gone for later waits.
        /// </summary>
        public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
        public readonly BlockingCollection<FrameBufferUpdatedEventArgs> Updates = new BlockingCollection<FrameBufferUpdatedEventArgs>();
        public readonly BlockingCollection<FrameBuffer> Captures = new BlockingCollection<FrameBuffer>();
        public string Password;
        public int PasswordRequests;

        public TestConsumer(Func<IViewerCore, Task> start)
        {
            _start = start;
        }

        public CoreSettings Settings { get; } = CoreSettings.Default;
        public bool IsStarted => true;

        /// <summary>
        /// Attaches this observer before running the start delegate, so events raised during the
        /// start are recorded; the returned Task is the delegate's own.
        /// </summary>
        public Task StartCore(IViewerCore core)
        {
            core.AttachCoreEvents(this);
            return _start(core);
        }

        /// <summary>
        /// Counts each request atomically and returns Password as set, null unless a test set it.
        /// </summary>
        public string RequestPassword(bool isPredefined)
        {
            Interlocked.Increment(ref PasswordRequests);
            return Password;
        }

        /// <summary>
        /// Picks the first offered Tight type unless a test replaces this delegate.
        /// </summary>
        public Func<List<TightSecurityTypes>, TightSecurityTypes?> ChooseTightAuth = offered => offered.First();
        public uint? DispatcherId;
        public TightSecurityTypes? RequestTightAuthCapability(List<TightSecurityTypes> supportedCapabilities) => ChooseTightAuth(supportedCapabilities);
        /// <summary>
        /// Records whether the request was for a predefined id, then returns DispatcherId, null
        /// unless set.
        /// </summary>
        public uint? RequestDispatcherId(bool isPredefined)
        {
            Events.Add($"DispatcherIdRequested predefined={isPredefined}");
            return DispatcherId;
        }
        public void OnCoreChanged(IViewerCore newCore, IViewerCore oldCore) => Events.Add("CoreChanged");
        public void OnAuthError(IViewerCore core, string msg, AuthErrorType type) => Events.Add($"AuthError {type}");
        public void OnError(IViewerCore core, string reason) => Events.Add($"Error {reason}");
        public void OnDisconnect(IViewerCore core) => Events.Add("Disconnect");
        public void Stop() => Events.Add("Stop");

        public void FrameBufferChanged(object sender, FrameBufferSizeChangedEventArgs args) => Events.Add($"FrameBufferChanged {args.Width}x{args.Height}");
        public void FrameBufferUpdated(object sender, FrameBufferUpdatedEventArgs args) => Updates.Add(args);
        public void OnScreenCaptured(object sender, FrameBufferCapturedEventArgs args) => Captures.Add(args.RemoteFrameBuffer);
        public void OnBellReceived(object sender, EventArgs args) => Events.Add("Bell");
        public void OnPingTimeoutExpired(object sender, EventArgs args) => Events.Add("PingTimeout");
        public void OnServerCursorMoved(object sender, ServerCursorPositionChangedEventArgs args) => Events.Add($"CursorMoved {args.X},{args.Y}");
        public void OnCutText(object sender, CutTextEventArgs args) => Events.Add($"CutText {args.Text}");
        public void DesktopConfigurationChanged(object sender, DesktopConfigurationChangedEventArgs args) => Events.Add($"DesktopConfiguration {args.DesktopConfiguration}");

        /// <summary>
        /// Takes events until one matches, all within one deadline; events passed over are removed
        /// for good but listed in the timeout message. With "Bell" then "Stop" queued, waiting for
        /// "Stop" returns it and leaves Bell consumed.
        /// </summary>
        public string WaitEvent(Func<string, bool> match, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            var seen = new List<string>();
            while (true)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Events.TryTake(out var e, left))
                    throw new TimeoutException("No such event; seen: " + string.Join(", ", seen));
                seen.Add(e);
                if (match(e)) return e;
            }
        }

        /// <summary>
        /// Takes the next update in order, failing the test after the timeout; which rectangle it
        /// covers is not checked.
        /// </summary>
        public FrameBufferUpdatedEventArgs WaitUpdate(int timeoutMs = 10000)
        {
            Assert.True(Updates.TryTake(out var update, timeoutMs), "no FrameBufferUpdated");
            return update;
        }
    }

    public static class Wait
    {
        /// <summary>
        /// Polls every 20 ms; the condition is checked first, so one already true returns at once,
        /// and a false one throws TimeoutException once the deadline has passed.
        /// </summary>
        public static void Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// B, G, R of the pixel at x, y of a frame buffer.
        /// </summary>
        public static Color Pixel(FrameBuffer fb, int x, int y)
        {
            // Four bytes per pixel from the row start; with a stride of 80, (3,2) starts at 2*80 +
            // 3*4 = 172, and bytes i, i+1, i+2 are blue, green, red.
            var i = y * fb.Stride + x * 4;
            return Color.FromArgb(fb.Buffer[i + 2], fb.Buffer[i + 1], fb.Buffer[i]);
        }
    }

    /// <summary>
    /// A server driven byte by byte by the test: 3.8 handshake without auth, then whatever the
    /// test writes. Its client is a core started on a stream.
    /// </summary>
    public sealed class ScriptedServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port; Connect reads the chosen one from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;
        private NetworkStream _stream;

        public ScriptedServer()
        {
            _listener.Start();
        }

        /// <summary>
        /// A core with its observer connected to a new scripted server; updates are not collected.
        /// </summary>
        public static (ScriptedServer, IViewerCore, TestConsumer) Start(int width, int height)
        {
            // The start delegate is null because Connect starts the core directly on its stream;
            // events are attached before that, so the first ones are not missed.
            var server = new ScriptedServer();
            var core = ViewerCoreFactory.Create();
            var consumer = new TestConsumer(null);
            core.UseUpdatesCollecting = false;
            core.AttachCoreEvents(consumer);
            server.Connect(core, width, height);
            return (server, core, consumer);
        }

        public static Color PixelOf(IViewerCore core, int x, int y)
        {
            var color = Color.Empty;
            // The colour is set inside the ReserveFramebuffer callback; if the callback has not
            // run by the time the call returns, Color.Empty comes back.
            core.ReserveFramebuffer(new Rectangle(x, y, 1, 1), fb => color = Wait.Pixel(fb, x, y));
            return color;
        }

        /// <summary>
        /// Starts core on a stream connected to this server and runs the handshake with the given
        /// size; returns once the core sent its SetPixelFormat and SetEncodings.
        /// </summary>
        public void Connect(IViewerCore core, int width, int height, byte[] tightLists = null)
        {
            // Connects first, then accepts, so the pending connection is already queued when
            // AcceptTcpClient blocks.
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)_listener.LocalEndpoint).Port);
            _client = _listener.AcceptTcpClient();
            _stream = _client.GetStream();
            core.Start(client.GetStream(), true);
            // Version exchange: both sides send 12 bytes, the server first.
            Write(Encoding.ASCII.GetBytes("RFB 003.008\n"));
            Read(12);
            if (tightLists == null)
            {
                // A security list of one type, 1 (None), then the client's one-byte choice.
                Write(1, 1);
                Read(1);
            }
            else
            {
                // The Tight type with no tunnels and no authentication.
                Write(1, 16);
                Read(1);
                // Tight's two 32-bit counts, tunnels then authentication types, both zero.
                Write(0, 0, 0, 0, 0, 0, 0, 0);
            }
            // SecurityResult 0 for success, then the client's one-byte ClientInit.
            Write(0, 0, 0, 0);
            Read(1);
            // ServerInit: width and height big-endian, the 16-byte pixel format (32 bpp, depth 24,
            // little-endian, true colour, each maximum 255, red, green and blue shifts 16, 8 and
            // 0, three padding bytes), the name length and "test", then tightLists as given.
            Write(U16(width).Concat(U16(height)).Concat(new byte[] { 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0 }).Concat(U32(4)).Concat(Encoding.ASCII.GetBytes("test")).Concat(tightLists ?? new byte[0]).ToArray());
            // The core's SetPixelFormat is 20 bytes; its SetEncodings header carries the count in
            // bytes 2 and 3, and each encoding takes four bytes, so a count of 10 reads 40 more.
            Read(20);
            var encodings = Read(4);
            Read((encodings[2] << 8 | encodings[3]) * 4);
        }

        public byte[] Read(int count)
        {
            var data = new byte[count];
            // A read may return fewer bytes, so this loops until count bytes arrive; a 0-byte read
            // means the peer closed, and a read blocked past 10 seconds fails with an IOException
            // from NetworkStream.
            _stream.ReadTimeout = 10000;
            for (var done = 0; done < count;)
            {
                var n = _stream.Read(data, done, count - done);
                if (n == 0) throw new System.IO.EndOfStreamException();
                done += n;
            }
            return data;
        }

        /// <summary>
        /// The next client message whose type byte is type; others are read and dropped.
        /// </summary>
        public byte[] ReadMessage(int type)
        {
            while (true)
            {
                var head = Read(1);
                byte[] body;
                // Body sizes by client message type: 0 SetPixelFormat, 2 SetEncodings with its
                // count in body bytes 1 and 2, 3 FramebufferUpdateRequest, 4 KeyEvent, 5
                // PointerEvent, 6 ClientCutText with a 32-bit length in body bytes 3 to 6; any
                // other type throws.
                switch (head[0])
                {
                    case 0: body = Read(19); break;
                    case 2: var count = Read(3); body = count.Concat(Read((count[1] << 8 | count[2]) * 4)).ToArray(); break;
                    case 3: body = Read(9); break;
                    case 4: body = Read(7); break;
                    case 5: body = Read(5); break;
                    case 6: var length = Read(7); body = length.Concat(Read(length[3] << 24 | length[4] << 16 | length[5] << 8 | length[6])).ToArray(); break;
                    default: throw new InvalidOperationException("Unknown client message " + head[0]);
                }
                // The returned message keeps its type byte, so index 1 of a type 3 message is the
                // incremental flag and index 4 of a type 0 message is bits per pixel.
                if (head[0] == type) return head.Concat(body).ToArray();
            }
        }

        public void Write(params byte[] data) => _stream.Write(data, 0, data.Length);

        /// <summary>
        /// A FramebufferUpdate message with one rectangle header; the body follows in body.
        /// </summary>
        public void WriteUpdate(int x, int y, int w, int h, uint encoding, byte[] body)
        {
            // Header: type 0, padding, one rectangle; then x, y, width, height and a 32-bit
            // encoding, so pseudo-encodings are passed as 0xFFFFFFxx.
            Write(new byte[] { 0, 0, 0, 1 }.Concat(U16(x)).Concat(U16(y)).Concat(U16(w)).Concat(U16(h)).Concat(U32(encoding)).Concat(body).ToArray());
        }

        /// <summary>
        /// Big-endian, keeping the low 16 bits: U16(300) is {1, 44}.
        /// </summary>
        public static byte[] U16(int v) => new[] { (byte)(v >> 8), (byte)v };
        public static byte[] U32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        public void Dispose()
        {
            // Closes the accepted socket and the listener; the core on the other end is disposed
            // by the test.
            _client?.Close();
            _listener.Stop();
        }
    }
}
