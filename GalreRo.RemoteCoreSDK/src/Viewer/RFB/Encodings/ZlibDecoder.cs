/*
 * Decodes a zlib-encoded rectangle: a 4-byte length, then compressed pixels inflated by one
 * ZlibDecompressor whose state carries over between rectangles, turned into a bitmap by the base
 * class and refreshed.
 */
using System;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings
{
    internal class ZlibDecoder : DecoderBase, IDisposable
    {
        private readonly ZlibDecompressor _decompressor;

        private byte[] _rawBuffer;

        protected override string Name => "ZlibDecoder";

        public override string GetSignature()
        {
            return Signature;
        }

        public override int GetId()
        {
            return (int)EncodingTypes.Zlib;
        }

        protected string Signature = "ZLIB____";

        public ZlibDecoder(IRenderer renderer, IViewerCoreBinaryReader reader, ILoggerFactory loggerFactory) : base(renderer, reader, loggerFactory)
        {
            _rawBuffer = new byte[16];// InitialRawBufferSize
            _decompressor = new ZlibDecompressor();
        }

        /// <summary>
        /// Reads compressedSize bytes after the AddSize bytes the decompressor kept from its last
        /// call, inflates up to length bytes into Buffer and returns the count. Invalid data is
        /// logged, breaks into an attached debugger and returns 0.
        /// </summary>
        protected async Task<int> Decompress(int compressedSize, int length)
        {
            int size = compressedSize + _decompressor.AddSize;
            if (_rawBuffer.Length < size)
            {
                _rawBuffer = new byte[size];
            }

            await Reader.ReadBytesAsync(_rawBuffer, _decompressor.AddSize, compressedSize).ConfigureAwait(false);
            CheckBufferForSize(length);
            int count = 0;
            try
            {
                count = _decompressor.Decompress(_rawBuffer, 0, size, Buffer, 0, length);
            }
            catch (System.IO.InvalidDataException e)
            {
                Logger.Error(e.Message, e);
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
            return count;
        }

        protected override async Task DecodeImpl()
        {
            int size = await Reader.ReadInt32Async().ConfigureAwait(false);
            // The expected output is one rectangle of pixels, so 8x8 at 4 bytes per pixel gives
            // 256 bytes.
            await Decompress(size, Rect.Width * Rect.Height * BytesPerPixel).ConfigureAwait(false);
            SetBitmapAccordingFormat(Rect.Width * Rect.Height, true);
            Renderer.Refresh(Rect.Rectangle);
        }

        public void Dispose()
        {
            _decompressor?.Dispose();
        }
    }
}
