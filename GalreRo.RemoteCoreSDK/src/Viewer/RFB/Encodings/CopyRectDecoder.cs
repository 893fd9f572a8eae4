/*
 * Copies an area the client already shows to a new place: the body holds only the source's
 * top-left corner, and the source takes the size of the destination rectangle.
 */
using System.Drawing;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings
{
    internal class CopyRectDecoder : DecoderBase
    {
        public CopyRectDecoder(IRenderer renderer, IViewerCoreBinaryReader reader, ILoggerFactory loggerFactory) : base(renderer, reader, loggerFactory)
        {
        }

        protected override string Name => "CopyRectDecoder";

        public override string GetSignature() => "COPYRECT";

        public override int GetId() => (int)EncodingTypes.CopyRect;

        protected override async Task DecodeImpl()
        {
            // The body is two 16-bit values; e.g. a 30x40 rectangle at (100, 50) with source (10,
            // 20) copies the area from (10, 20) to (40, 60) onto it.
            int x = await Reader.ReadUInt16Async().ConfigureAwait(false);
            int y = await Reader.ReadUInt16Async().ConfigureAwait(false);
            Renderer.CopyRect(new Rectangle(x, y, Rect.Width, Rect.Height), Rect.Rectangle);
            Renderer.Refresh(Rect.Rectangle);
        }
    }
}
