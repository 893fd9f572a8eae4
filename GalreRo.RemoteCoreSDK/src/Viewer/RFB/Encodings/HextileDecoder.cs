/*
 * Decodes one Hextile rectangle by walking it in 16x16 tiles, row by row. For each tile it reads a
 * subencoding byte, then either draws the tile's raw pixels or fills a background and then its
 * sub-rectangles. The background and foreground are locals of DecodeImpl, so they carry over
 * between tiles of one rectangle but start as black for each new rectangle. The screen is
 * refreshed once, after all tiles.
 */
using System.Drawing;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings
{
    /// <summary>
    /// Hextile: 16x16 tiles, each raw or a background with sub-rectangles; the background and
    /// foreground colours carry over from tile to tile.
    /// </summary>
    internal class HextileDecoder : DecoderBase
    {
        /// <summary>
        /// Bits of a tile's subencoding byte; when Raw is set, the others are not looked at.
        /// </summary>
        private const int Raw = 1, BackgroundSpecified = 2, ForegroundSpecified = 4, AnySubrects = 8, SubrectsColoured = 16;

        public HextileDecoder(IRenderer renderer, IViewerCoreBinaryReader reader, ILoggerFactory loggerFactory) : base(renderer, reader, loggerFactory)
        {
        }

        protected override string Name => "HextileDecoder";

        public override string GetSignature() => "HEXTILE_";

        public override int GetId() => (int)EncodingTypes.Hextile;

        protected override async Task DecodeImpl()
        {
            var background = Color.Black;
            var foreground = Color.Black;
            // Room for one raw tile of at most 16x16 pixels of up to four bytes each.
            CheckBufferForSize(16 * 16 * 4);
            var pixel = new byte[4];
            for (var ty = Rect.Y; ty < Rect.Y + Rect.Height; ty += 16)
            {
                for (var tx = Rect.X; tx < Rect.X + Rect.Width; tx += 16)
                {
                    // Edge tiles are cut to what is left; e.g. a 40-pixel-wide rectangle gives
                    // tiles 16, 16 and 8 wide.
                    var tile = new Rectangle(tx, ty, System.Math.Min(16, Rect.X + Rect.Width - tx), System.Math.Min(16, Rect.Y + Rect.Height - ty));
                    var mask = await Reader.ReadByteAsync().ConfigureAwait(false);
                    if ((mask & Raw) != 0)
                    {
                        await Reader.ReadBytesAsync(Buffer, tile.Width * tile.Height * BytesPerPixel).ConfigureAwait(false);
                        SetBitmapAccordingFormat(tile.Width * tile.Height, false);
                        Renderer.DrawByteArray(tile, Buffer32Bpp, 0, tile.Width * tile.Height * 4);
                        continue;
                    }
                    if ((mask & BackgroundSpecified) != 0)
                        background = await ReadColor(pixel).ConfigureAwait(false);
                    // Every non-raw tile is filled with the current background first, even when
                    // this tile sends none.
                    Renderer.FillRectangle(tile, background);
                    if ((mask & ForegroundSpecified) != 0)
                        foreground = await ReadColor(pixel).ConfigureAwait(false);
                    if ((mask & AnySubrects) == 0)
                        continue;
                    // Sub-rectangle count is one byte, so a tile has at most 255.
                    var count = await Reader.ReadByteAsync().ConfigureAwait(false);
                    for (var i = 0; i < count; i++)
                    {
                        var color = (mask & SubrectsColoured) != 0 ? await ReadColor(pixel).ConfigureAwait(false) : foreground;
                        var xy = await Reader.ReadByteAsync().ConfigureAwait(false);
                        var wh = await Reader.ReadByteAsync().ConfigureAwait(false);
                        // Each byte packs two 4-bit fields: xy 0x35 and wh 0x21 give a 3x2
                        // sub-rectangle at tile offset (3, 5); Intersect keeps it inside the tile.
                        var sub = new Rectangle(tx + (xy >> 4), ty + (xy & 15), (wh >> 4) + 1, (wh & 15) + 1);
                        sub.Intersect(tile);
                        Renderer.FillRectangle(sub, color);
                    }
                }
            }
            Renderer.Refresh(Rect.Rectangle);
        }

        /// <summary>
        /// Reads one pixel into the shared four-byte array and turns it into a colour.
        /// </summary>
        private async Task<Color> ReadColor(byte[] pixel)
        {
            await Reader.ReadBytesAsync(pixel, BytesPerPixel).ConfigureAwait(false);
            return GetColor(pixel, 0);
        }
    }
}
