/*
 * Fills the rectangle with the background pixel, then fills each sub-rectangle in its own colour,
 * and refreshes the rectangle once at the end.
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
    /// RRE: a background pixel, then sub-rectangles of one pixel each.
    /// </summary>
    internal class RreDecoder : DecoderBase
    {
        public RreDecoder(IRenderer renderer, IViewerCoreBinaryReader reader, ILoggerFactory loggerFactory) : base(renderer, reader, loggerFactory)
        {
        }

        protected override string Name => "RreDecoder";

        public override string GetSignature() => "RRE_____";

        public override int GetId() => (int)EncodingTypes.RRE;

        protected override async Task DecodeImpl()
        {
            // The sub-rectangle count is a 32-bit value that comes before the background pixel.
            var count = await Reader.ReadUInt32Async().ConfigureAwait(false);
            // One sub-rectangle is a pixel plus four 16-bit values x, y, width and height; at 32
            // bits that is 12 bytes, with the values at offsets 4, 6, 8 and 10.
            CheckBufferForSize(BytesPerPixel + 8);
            await Reader.ReadBytesAsync(Buffer, BytesPerPixel).ConfigureAwait(false);
            Renderer.FillRectangle(Rect.Rectangle, GetColor(Buffer, 0));
            for (var i = 0; i < count; i++)
            {
                await Reader.ReadBytesAsync(Buffer, BytesPerPixel + 8).ConfigureAwait(false);
                // Sub-rectangle positions are relative to the rectangle, and Intersect clips any
                // part that lies outside it.
                var sub = new Rectangle(
                    Rect.X + BigEndianConverter.ReadUInt16(Buffer, BytesPerPixel),
                    Rect.Y + BigEndianConverter.ReadUInt16(Buffer, BytesPerPixel + 2),
                    BigEndianConverter.ReadUInt16(Buffer, BytesPerPixel + 4),
                    BigEndianConverter.ReadUInt16(Buffer, BytesPerPixel + 6));
                sub.Intersect(Rect.Rectangle);
                Renderer.FillRectangle(sub, GetColor(Buffer, 0));
            }
            Renderer.Refresh(Rect.Rectangle);
        }
    }
}
