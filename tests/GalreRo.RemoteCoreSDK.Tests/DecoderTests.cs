/*
 * Feeds hand-built framebuffer updates from a scripted server into a core started on a stream, and
 * checks the rectangles, pixels, events and state the core reports. Each test starts its own
 * server, core and consumer, and waits on the consumer after each update before reading pixels, so
 * no check runs ahead of its update.
 */
using System.Drawing;
using System.Linq;
using GalreRo.RemoteCoreSDK.Viewer;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    /// <summary>
    /// Crafted server bytes read by a core started on a stream, checked in its frame buffer.
    /// </summary>
    public class DecoderTests
    {
        /// <summary>
        /// Packs each 0xRRGGBB value as four bytes: blue, green, red, then zero. So 0xFF0000
        /// becomes {0, 0, 255, 0}, and the core must read that pixel as red.
        /// </summary>
        private static byte[] Bgrx(params int[] rgbs) => rgbs.SelectMany(c => new[] { (byte)c, (byte)(c >> 8), (byte)(c >> 16), (byte)0 }).ToArray();

        [Fact]
        public void Raw_CopyRect_and_DesktopSize()
        {
            var (server, core, consumer) = ScriptedServer.Start(8, 4);
            using (server)
            using (core)
            {
                server.WriteUpdate(0, 0, 2, 1, 0, Bgrx(0xFF0000, 0x00FF00));
                Assert.Equal(new Rectangle(0, 0, 2, 1), consumer.WaitUpdate().UpdatedRectangle);
                Assert.Equal(Color.FromArgb(255, 0, 0), ScriptedServer.PixelOf(core, 0, 0));
                Assert.Equal(Color.FromArgb(0, 255, 0), ScriptedServer.PixelOf(core, 1, 0));

                // CopyRect (encoding 1) gives its source as two U16s, here (0, 0), so the 2x1
                // block copied to (5, 2) puts the green of (1, 0) at (6, 2).
                server.WriteUpdate(5, 2, 2, 1, 1, ScriptedServer.U16(0).Concat(ScriptedServer.U16(0)).ToArray());
                Assert.Equal(new Rectangle(5, 2, 2, 1), consumer.WaitUpdate().UpdatedRectangle);
                Assert.Equal(Color.FromArgb(0, 255, 0), ScriptedServer.PixelOf(core, 6, 2));

                // 0xFFFFFF21 is -223 as a signed 32-bit value, the DesktopSize pseudo-encoding: it
                // has no payload, and the new size 16x10 comes in the rectangle's width and
                // height.
                server.WriteUpdate(0, 0, 16, 10, 0xFFFFFF21, new byte[0]);
                consumer.WaitEvent(e => e == "FrameBufferChanged 16x10");
                Assert.Equal(new Size(16, 10), core.FrameBufferSize);
                // The requests after the three updates; the last asks for the new size.
                server.Read(30);
                // A FramebufferUpdateRequest: type 3 and incremental 1, then x 0, y 0, width 16
                // and height 10 as big-endian U16s.
                Assert.Equal(new byte[] { 3, 1, 0, 0, 0, 0, 0, 16, 0, 10 }, server.Read(10));
            }
        }

        [Fact]
        public void Zlib_keeps_one_stream_across_rectangles()
        {
            var (server, core, consumer) = ScriptedServer.Start(8, 4);
            using (server)
            using (core)
            {
                // One zlib stream, sync-flushed after each rectangle's four pixels of 0x123456, then 0xABCDEF.
                var chunks = new[]
                {
                    new byte[] { 0x78, 0x9C, 0x0A, 0x33, 0x11, 0x62, 0x08, 0x43, 0xC2, 0x00, 0x00, 0x00, 0x00, 0xFF, 0xFF },
                    new byte[] { 0x7A, 0x7F, 0x76, 0x35, 0x0A, 0x06, 0x00, 0x00, 0x00, 0xFF, 0xFF },
                };
                var colors = new[] { 0x123456, 0xABCDEF };
                for (var i = 0; i < 2; i++)
                {
                    var color = colors[i];
                    // Zlib rectangles (encoding 6) carry a U32 length before the data. The second
                    // chunk only inflates if the core keeps the stream state from the first
                    // rectangle.
                    server.WriteUpdate(0, 1, 4, 1, 6, ScriptedServer.U32((uint)chunks[i].Length).Concat(chunks[i]).ToArray());
                    consumer.WaitUpdate();
                    // 0x123456 splits into red 0x12, green 0x34 and blue 0x56; (3, 1) is the last
                    // of the four pixels in row 1.
                    Assert.Equal(Color.FromArgb(color >> 16, (color >> 8) & 0xFF, color & 0xFF), ScriptedServer.PixelOf(core, 3, 1));
                }
            }
        }

        [Fact]
        public void Tight_fill_palette_and_basic()
        {
            var (server, core, consumer) = ScriptedServer.Start(8, 4);
            using (server)
            using (core)
            {
                server.WriteUpdate(0, 0, 8, 4, 7, new byte[] { 0x80, 10, 20, 30 });
                consumer.WaitUpdate();
                Assert.Equal(Color.FromArgb(10, 20, 30), ScriptedServer.PixelOf(core, 7, 3));

                // Two colours, one bit a pixel: 0b10100000 over 8 pixels of row 1.
                server.WriteUpdate(0, 1, 8, 1, 7, new byte[] { 0x40, 1, 1, 0, 0, 0, 255, 255, 255, 0xA0 });
                consumer.WaitUpdate();
                // Bit 1 picks the second palette colour, 255, 255, 255, and bit 0 picks the first,
                // 0, 0, 0, so pixels 0 and 2 are white and pixel 1 is black.
                Assert.Equal(Color.FromArgb(255, 255, 255), ScriptedServer.PixelOf(core, 0, 1));
                Assert.Equal(Color.FromArgb(0, 0, 0), ScriptedServer.PixelOf(core, 1, 1));
                Assert.Equal(Color.FromArgb(255, 255, 255), ScriptedServer.PixelOf(core, 2, 1));

                // Basic copy of 3-byte pixels, short enough to come uncompressed.
                server.WriteUpdate(4, 2, 2, 1, 7, new byte[] { 0x00, 1, 2, 3, 4, 5, 6 });
                consumer.WaitUpdate();
                Assert.Equal(Color.FromArgb(4, 5, 6), ScriptedServer.PixelOf(core, 5, 2));

                // The same with zlib stream 3 reset and the copy filter named.
                server.WriteUpdate(4, 3, 2, 1, 7, new byte[] { 0x48, 0, 7, 8, 9, 10, 11, 12 });
                consumer.WaitUpdate();
                Assert.Equal(Color.FromArgb(10, 11, 12), ScriptedServer.PixelOf(core, 5, 3));
            }
        }

        [Fact]
        public void An_unknown_encoding_stops_the_session_with_an_error()
        {
            var (server, core, consumer) = ScriptedServer.Start(8, 4);
            using (server)
            using (core)
            {
                // The handler is subscribed before the bad update is written, so the error cannot
                // be raised before the handler exists.
                core.EventsProvider.Error += (s, e) => consumer.Events.Add("Error " + e.Message);
                server.WriteUpdate(0, 0, 1, 1, 99, new byte[0]);
                consumer.WaitEvent(e => e == "Error Bad encoding ID: 99");
                Assert.Equal(Viewer.Data.ViewerState.Error, core.State);
            }
        }
    }
}
