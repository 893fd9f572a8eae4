/*
 * Reads a rectangle sent as plain pixels, row by row in the client's pixel format, converts them
 * to 32-bit, then draws and refreshes that rectangle.
 */
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings
{
    internal class RawDecoder : DecoderBase
    {
        public RawDecoder(IRenderer renderer, IViewerCoreBinaryReader reader, ILoggerFactory loggerFactory) : base(renderer, reader, loggerFactory)
        {
        }

        protected override string Name => "RawDecoder";

        public override string GetSignature() => "RAW_____";

        public override int GetId() => (int)EncodingTypes.Raw;

        protected override async Task DecodeImpl()
        {
            var pixels = Rect.Width * Rect.Height;
            // Wire size is width times height times bytes per pixel; e.g. 10x10 at 32 bits is 400
            // bytes.
            CheckBufferForSize(pixels * BytesPerPixel);
            await Reader.ReadBytesAsync(Buffer, pixels * BytesPerPixel).ConfigureAwait(false);
            SetBitmapAccordingFormat(pixels, true);
            Renderer.Refresh(Rect.Rectangle);
        }
    }
}
