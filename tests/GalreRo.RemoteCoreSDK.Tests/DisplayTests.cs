/*
 * Drives a core over a scripted loopback server with hand-built RFB rectangles and checks the
 * decoded pixels, cursor drawing, desktop layout and the client messages that settings changes
 * send. Each test starts a 20x4 screen in the 32-bit format ScriptedServer.Connect announces. It
 * writes one FramebufferUpdate at a time and waits for the FrameBufferUpdated it causes before
 * reading pixels, so each check sees a finished update. Client messages are read back on the
 * server side with ReadMessage, which drops other message types, so the order of writes, waits and
 * reads in each test matters.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    /// <summary>
    /// The rest of the display path on crafted server bytes: RRE, Hextile, ZRLE, JPEG, cursors,
    /// desktop configuration, settings changed on a live core.
    /// </summary>
    public class DisplayTests
    {
        /// <summary>
        /// Pixels in the 32-bit little-endian format the server announces, with red at shift 16 and
        /// blue at shift 0: bytes run blue, green, red, padding, so Red is {0, 0, 255, 0}.
        /// </summary>
        private static readonly byte[] Red = { 0, 0, 255, 0 }, Blue = { 255, 0, 0, 0 }, White = { 255, 255, 255, 0 };

        /// <summary>
        /// Flattens mixed parts into one array: a byte[] is copied in order, an int becomes its low
        /// byte, and anything else is unboxed as a ushort and written big-endian through U16, so
        /// (ushort)1 gives {0, 1}; a boxed value of another type throws on that unboxing.
        /// </summary>
        private static byte[] Bytes(params object[] parts) =>
            parts.SelectMany(p => p is byte[] b ? b : p is int i ? new[] { (byte)i } : ScriptedServer.U16((ushort)p)).ToArray();

        /// <summary>
        /// RRE (encoding 2) body: a subrectangle count of 1, the red background, then one blue
        /// subrectangle at (1,1) of 2x1 inside the 4x3 rectangle, so row 1 reads red, blue, blue,
        /// red.
        /// </summary>
        [Fact]
        public void Rre_fills_the_background_then_its_subrectangles()
        {
            var (server, core, consumer) = ScriptedServer.Start(20, 4);
            using (server)
            using (core)
            {
                server.WriteUpdate(0, 0, 4, 3, 2, Bytes(ScriptedServer.U32(1), Red, Blue, (ushort)1, (ushort)1, (ushort)2, (ushort)1));
                consumer.WaitUpdate();
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 0, 1));
                Assert.Equal(Color.FromArgb(0, 0, 255), ScriptedServer.PixelOf(core, 2, 1));
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 3, 1));
            }
        }

        /// <summary>
        /// Hextile (encoding 5) splits the 20x2 rectangle into a 16-wide tile and a 4-wide tile.
        /// Subencoding 14 sets background (2), foreground (4) and any-subrects (8); the subrect
        /// bytes 0x10, 0x10 pack x=1, y=0, then width-1=1, height-1=0. The second update uses
        /// subencoding 1, raw, so its 2x1 tile takes white and blue as they are.
        /// </summary>
        [Fact]
        public void Hextile_carries_the_background_into_the_next_tile()
        {
            var (server, core, consumer) = ScriptedServer.Start(20, 4);
            using (server)
            using (core)
            {
                // Tile one: background red, foreground blue, one subrect at (1,0) of 2x1; tile two
                // (x 16..19) gives nothing and keeps the red background.
                server.WriteUpdate(0, 0, 20, 2, 5, Bytes(14, Red, Blue, 1, 0x10, 0x10, 0));
                consumer.WaitUpdate();
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 0, 0));
                Assert.Equal(Color.FromArgb(0, 0, 255), ScriptedServer.PixelOf(core, 2, 0));
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 18, 1));

                server.WriteUpdate(0, 2, 2, 1, 5, Bytes(1, White, Blue));
                consumer.WaitUpdate();
                Assert.Equal(Color.FromArgb(255, 255, 255), ScriptedServer.PixelOf(core, 0, 2));
                Assert.Equal(Color.FromArgb(0, 0, 255), ScriptedServer.PixelOf(core, 1, 2));
            }
        }

        [Fact]
        public void Zrle_packed_palette_and_plain_rle_tiles()
        {
            var (server, core, consumer) = ScriptedServer.Start(20, 4);
            using (server)
            using (core)
            {
                // zlib, sync-flushed: a 4x2 tile with a palette of red and blue, rows 1010 and 0101;
                // then a 4x2 tile of plain RLE, green for 8 pixels.
                var palette = new byte[] { 0x78, 0x9C, 0x62, 0x62, 0x60, 0xF8, 0xFF, 0x9F, 0x81, 0x61, 0x41, 0x00, 0x00, 0x00, 0x00, 0xFF, 0xFF };
                var rle = new byte[] { 0x6A, 0x60, 0xF8, 0xCF, 0xC0, 0x0E, 0x00, 0x00, 0x00, 0xFF, 0xFF };
                // A ZRLE (encoding 16) body is a 32-bit big-endian length and then that many
                // compressed bytes. With the palette red, blue, index 1 is blue and 0 is red, so
                // (0,0) is blue, (1,0) red, and on the second row (0,1) red and (3,1) blue.
                server.WriteUpdate(0, 0, 4, 2, 16, ScriptedServer.U32((uint)palette.Length).Concat(palette).ToArray());
                consumer.WaitUpdate();
                Assert.Equal(Color.FromArgb(0, 0, 255), ScriptedServer.PixelOf(core, 0, 0));
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 1, 0));
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 0, 1));
                Assert.Equal(Color.FromArgb(0, 0, 255), ScriptedServer.PixelOf(core, 3, 1));

                // The RLE tile covers x 8..11, so (11,1) is its last pixel on the bottom row.
                server.WriteUpdate(8, 0, 4, 2, 16, ScriptedServer.U32((uint)rle.Length).Concat(rle).ToArray());
                consumer.WaitUpdate();
                Assert.Equal(Color.FromArgb(0, 255, 0), ScriptedServer.PixelOf(core, 11, 1));
            }
        }

        [Fact]
        public void Tight_jpeg_is_drawn()
        {
            var (server, core, consumer) = ScriptedServer.Start(20, 4);
            using (server)
            using (core)
            using (var bitmap = new Bitmap(8, 8))
            using (var jpeg = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(Color.FromArgb(200, 40, 100));
                bitmap.Save(jpeg, ImageFormat.Jpeg);
                var data = jpeg.ToArray();
                // Tight (encoding 7) with control byte 0x90, the JPEG form, then the length in
                // Tight's compact form: low 7 bits with the continuation bit set, then the next 7
                // bits. A 700-byte JPEG gives 188 and 5, and 5*128+60 = 700.
                server.WriteUpdate(4, 0, 8, 8, 7, Bytes(0x90, (data.Length & 0x7F) | 0x80, data.Length >> 7, data));
                consumer.WaitUpdate();
                var pixel = ScriptedServer.PixelOf(core, 8, 2);
                // JPEG is lossy, so each channel is checked within 10 of the colour drawn.
                Assert.InRange(pixel.R, 190, 210);
                Assert.InRange(pixel.G, 30, 50);
                Assert.InRange(pixel.B, 90, 110);
            }
        }

        /// <summary>
        /// The first update is an RRE with no subrectangles, painting the whole screen red. The
        /// cursor shape uses pseudo-encoding 0xFFFFFF11 with its hot spot in the rectangle's x and
        /// y: two white pixels and a mask byte 0xC0 whose top two bits mark both pixels visible.
        /// </summary>
        [Fact]
        public async Task Cursor_modes_draw_the_shape_locally_or_not_at_all()
        {
            var (server, core, consumer) = ScriptedServer.Start(20, 4);
            using (server)
            using (core)
            {
                // A 2x1 white cursor with its hot spot on the left pixel, over a red screen.
                server.WriteUpdate(0, 0, 20, 4, 2, Bytes(ScriptedServer.U32(0), Red));
                consumer.WaitUpdate();
                server.WriteUpdate(0, 0, 2, 1, 0xFFFFFF11, Bytes(White, White, 0xC0));
                consumer.WaitUpdate();
                await core.SendPointerEventAsync(0, 5, 2);
                // With the hot spot at (5,2), the second cursor pixel lands at (6,2); after the
                // move to (9,3), (6,2) is red again and (10,3) is white.
                Assert.Equal(Color.FromArgb(255, 255, 255), Wait.Pixel(CaptureOf(consumer, core), 6, 2));
                await core.SendPointerEventAsync(0, 9, 3);
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 6, 2));
                Assert.Equal(Color.FromArgb(255, 255, 255), ScriptedServer.PixelOf(core, 10, 3));

                // Pseudo-encoding 0xFFFFFF18 carries a server cursor position in the rectangle's x
                // and y, here (0,0), which the consumer records as CursorMoved 0,0.
                server.WriteUpdate(0, 0, 0, 0, 0xFFFFFF18, new byte[0]);
                consumer.WaitEvent(e => e == "CursorMoved 0,0");
                // The cursor is drawn again once the update that moved it has been read.
                Wait.Until(() => ScriptedServer.PixelOf(core, 1, 0) == Color.FromArgb(255, 255, 255));
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 10, 3));

                core.CursorTrackingMode = CursorTrackingMode.DontShow;
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 1, 0));
                // DontShow takes the local cursor off the screen and sends a non-incremental
                // FramebufferUpdateRequest; byte 1 of that message is the incremental flag.
                Assert.Equal(0, server.ReadMessage(3)[1]);

                core.CursorTrackingMode = CursorTrackingMode.TrackRemote;
                // TrackRemote sends SetEncodings without the cursor shape pseudo-encoding, and the
                // pointer event then draws nothing at (6,2).
                Assert.DoesNotContain(0xFFFFFF11u, Encodings(server.ReadMessage(2)));
                await core.SendPointerEventAsync(0, 5, 2);
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 6, 2));
            }
        }

        /// <summary>
        /// Decodes the encodings of a SetEncodings message as ReadMessage returns it: after the
        /// type byte, padding and 16-bit count, each entry is four big-endian bytes. The count
        /// comes from the message length, so a 12-byte message yields two entries.
        /// </summary>
        private static uint[] Encodings(byte[] message) =>
            Enumerable.Range(0, (message.Length - 4) / 4).Select(i => (uint)(message[4 + i * 4] << 24 | message[5 + i * 4] << 16 | message[6 + i * 4] << 8 | message[7 + i * 4])).ToArray();

        /// <summary>
        /// Asks the core for a capture and takes the frame OnScreenCaptured delivers, failing if
        /// none arrives within 5 seconds; the cursor check reads this frame rather than going
        /// through PixelOf.
        /// </summary>
        private static FrameBuffer CaptureOf(TestConsumer consumer, IViewerCore core)
        {
            core.FrameBufferCapture();
            Assert.True(consumer.Captures.TryTake(out var frame, 5000));
            return frame;
        }

        [Fact]
        public void Desktop_configuration_gives_the_size_and_screens()
        {
            var (server, core, consumer) = ScriptedServer.Start(20, 4);
            using (server)
            using (core)
            {
                // The body counts 2 screens plus three padding bytes, then per screen a 32-bit id,
                // x, y, width, height and 32-bit flags; the rectangle's 30x10 is the new frame
                // buffer size. The test expects Ids 1 and 2 although the wire ids are 7 and 9.
                server.WriteUpdate(0, 0, 30, 10, 0xFFFFFF22, Bytes(2, 0, 0, 0,
                    ScriptedServer.U32(7), (ushort)0, (ushort)0, (ushort)20, (ushort)10, ScriptedServer.U32(0),
                    ScriptedServer.U32(9), (ushort)20, (ushort)0, (ushort)10, (ushort)10, ScriptedServer.U32(0)));
                // WaitEvent drops what it passes over, so these two waits also require
                // FrameBufferChanged to arrive before DesktopConfiguration.
                consumer.WaitEvent(e => e == "FrameBufferChanged 30x10");
                consumer.WaitEvent(e => e.StartsWith("DesktopConfiguration"));
                Assert.Equal(new Size(30, 10), core.DesktopConfiguration.FrameBufferSize);
                Assert.Equal(new[] { new Rectangle(0, 0, 20, 10), new Rectangle(20, 0, 10, 10) },
                    core.DesktopConfiguration.Screens.Select(s => s.Rectangle));
                Assert.Equal(new[] { 1, 2 }, core.DesktopConfiguration.Screens.Select(s => s.Id));
            }
        }

        [Fact]
        public async Task Settings_changed_on_a_live_core_reach_the_server_in_order()
        {
            var (server, core, consumer) = ScriptedServer.Start(20, 4);
            using (server)
            using (core)
            {
                core.SetPreferredEncoding(EncodingTypes.ZRLE);
                // Setting a preferred encoding sends SetEncodings at once, with ZRLE (16) first.
                Assert.Equal(16u, Encodings(server.ReadMessage(2))[0]);

                // An update is awaited, so the new format goes out after it.
                await core.SetPixelFormatAsync(BppType.Bpp8);
                // This raw update is still read in the 32-bit format: four bytes for one red
                // pixel.
                server.WriteUpdate(0, 0, 1, 1, 0, Red);
                consumer.WaitUpdate();
                // Byte 4 of SetPixelFormat is bits per pixel; a full update request follows the
                // new format.
                Assert.Equal(8, server.ReadMessage(0)[4]);
                Assert.Equal(0, server.ReadMessage(3)[1]);
                // 8-bit pixel: red 7 at shift 0, green 0, blue 3 at shift 6.
                server.WriteUpdate(1, 0, 1, 1, 0, new byte[] { 7 | 3 << 6 });
                consumer.WaitUpdate();
                // 7 | 3 << 6 is 199 on the wire; the assertion expects red 7 and blue 3 each to
                // come out as full 255.
                Assert.Equal(Color.FromArgb(255, 0, 255), ScriptedServer.PixelOf(core, 1, 0));

                var settings = CoreSettings.Default;
                settings.PixelFormat = BppType.Bpp8;
                settings.IsCopyRectEnabled = false;
                // ApplySettings with CopyRect off sends a SetEncodings list without CopyRect,
                // encoding 1.
                await core.ApplySettings(settings);
                Assert.DoesNotContain(1u, Encodings(server.ReadMessage(2)));
            }
        }
    }
}
