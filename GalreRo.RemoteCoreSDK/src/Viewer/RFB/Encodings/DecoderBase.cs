using System.Drawing;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings
{
    /// <summary>
    /// Reads one rectangle of an encoding from the session's reader and draws it through the
    /// renderer. Pixels arrive in the client's pixel format and are drawn as 32-bit B, G, R, X.
    /// </summary>
    internal abstract class DecoderBase
    {
        protected readonly IRenderer Renderer;
        protected readonly IViewerCoreBinaryReader Reader;
        protected readonly ISdkLogger Logger;

        protected DecoderBase(IRenderer renderer, IViewerCoreBinaryReader reader, ILoggerFactory loggerFactory)
        {
            Renderer = renderer;
            Reader = reader;
            Logger = loggerFactory.CreateLocalLogger(() => Name);
        }

        protected abstract string Name { get; }
        public abstract string GetSignature();
        public abstract int GetId();

        protected FramebufferUpdateRect Rect { get; private set; }
        protected FrameBufferPixelFormat Format { get; private set; }
        /// <summary>
        /// Bytes of one pixel on the wire.
        /// </summary>
        protected int BytesPerPixel { get; set; }
        /// <summary>
        /// True while pixels are single bytes that GetRed, GetGreen and GetBlue expand.
        /// </summary>
        protected bool IsRgb { get; set; }
        protected byte[] Buffer { get; private set; } = new byte[16];
        protected byte[] Buffer32Bpp { get; private set; } = new byte[16];

        public Task Decode(FramebufferUpdateRect rect, FrameBufferPixelFormat format)
        {
            Rect = rect;
            Format = format;
            BytesPerPixel = format.BitsPerPixel / 8;
            return DecodeImpl();
        }

        protected abstract Task DecodeImpl();

        protected void CheckBufferForSize(int size)
        {
            if (Buffer.Length < size)
                Buffer = new byte[size];
        }

        protected void Check32BppBufferForSize(int size)
        {
            if (Buffer32Bpp.Length < size)
                Buffer32Bpp = new byte[size];
        }

        protected byte GetRed(byte pixel) => Expand(pixel, Format.RedShift, Format.RedMax);
        protected byte GetGreen(byte pixel) => Expand(pixel, Format.GreenShift, Format.GreenMax);
        protected byte GetBlue(byte pixel) => Expand(pixel, Format.BlueShift, Format.BlueMax);

        private static byte Expand(byte pixel, int shift, int max) => (byte)(((pixel >> shift) & max) * 255 / max);

        /// <summary>
        /// Reads one pixel into buffer at index. Three-byte pixels (Tight's 32-bit form) are R, G, B.
        /// </summary>
        protected async Task<Color> ReadAndGetColorFromBuffer(byte[] buffer, int index)
        {
            await Reader.ReadBytesAsync(buffer, index, BytesPerPixel).ConfigureAwait(false);
            return BytesPerPixel == 3
                ? Color.FromArgb(buffer[index], buffer[index + 1], buffer[index + 2])
                : GetColor(buffer, index);
        }

        /// <summary>
        /// The colour of a pixel in the client's format: one byte, or four bytes B, G, R, X.
        /// </summary>
        protected Color GetColor(byte[] buffer, int index)
        {
            return BytesPerPixel == 1
                ? Color.FromArgb(GetRed(buffer[index]), GetGreen(buffer[index]), GetBlue(buffer[index]))
                : Color.FromArgb(buffer[index + 2], buffer[index + 1], buffer[index]);
        }

        /// <summary>
        /// Turns pixelCount pixels of Buffer, in the client's format, into Buffer32Bpp; with draw,
        /// the result is drawn into Rect.
        /// </summary>
        protected void SetBitmapAccordingFormat(int pixelCount, bool draw)
        {
            Check32BppBufferForSize(pixelCount * 4);
            for (int i = 0, j = 0; i < pixelCount; i++, j += 4)
            {
                if (BytesPerPixel == 1)
                {
                    var pixel = Buffer[i];
                    Buffer32Bpp[j] = GetBlue(pixel);
                    Buffer32Bpp[j + 1] = GetGreen(pixel);
                    Buffer32Bpp[j + 2] = GetRed(pixel);
                }
                else
                {
                    Buffer32Bpp[j] = Buffer[j];
                    Buffer32Bpp[j + 1] = Buffer[j + 1];
                    Buffer32Bpp[j + 2] = Buffer[j + 2];
                }
                Buffer32Bpp[j + 3] = 0xFF;
            }
            if (draw)
                Renderer.DrawByteArray(Rect.Rectangle, Buffer32Bpp, 0, pixelCount * 4);
        }
    }
}
