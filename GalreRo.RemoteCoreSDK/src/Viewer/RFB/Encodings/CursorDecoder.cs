using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings
{
    /// <summary>
    /// The rich Cursor pseudo-encoding: the shape's pixels, then a bit mask of one bit a pixel with
    /// rows padded to whole bytes. The shape goes to the renderer as B, G, R, A; A is the mask.
    /// </summary>
    internal class CursorDecoder : DecoderBase
    {
        public CursorDecoder(IRenderer renderer, IViewerCoreBinaryReader reader, ILoggerFactory loggerFactory) : base(renderer, reader, loggerFactory)
        {
        }

        protected override string Name => "CursorDecoder";

        public override string GetSignature() => "RCHCURSR";

        public override int GetId() => unchecked((int)PseudoEncodingTypes.Cursor);

        protected override async Task DecodeImpl()
        {
            var pixels = Rect.Width * Rect.Height;
            var maskRow = (Rect.Width + 7) / 8;
            CheckBufferForSize(pixels * BytesPerPixel);
            await Reader.ReadBytesAsync(Buffer, pixels * BytesPerPixel).ConfigureAwait(false);
            var mask = new byte[maskRow * Rect.Height];
            await Reader.ReadBytesAsync(mask, mask.Length).ConfigureAwait(false);
            SetBitmapAccordingFormat(pixels, false);
            var shape = new byte[pixels * 4];
            System.Array.Copy(Buffer32Bpp, shape, shape.Length);
            for (var y = 0; y < Rect.Height; y++)
            {
                for (var x = 0; x < Rect.Width; x++)
                {
                    var visible = (mask[y * maskRow + x / 8] & (0x80 >> (x % 8))) != 0;
                    shape[(y * Rect.Width + x) * 4 + 3] = visible ? (byte)0xFF : (byte)0;
                }
            }
            Renderer.SetCursor(Rect.Rectangle, shape);
        }
    }
}
