/*
 * Decodes a ZRLE rectangle: the compressed block is read whole and inflated into Buffer, then
 * parsed tile by tile with _position as the read cursor. Each pixel is written into Buffer32Bpp,
 * and the full rectangle is drawn in one call. The same ZlibDecompressor serves every rectangle,
 * so its state carries across rectangles, and Dispose releases it. Tile coordinates here start at
 * zero and are relative to the rectangle.
 */
using System;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Exceptions;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings
{
    /// <summary>
    /// ZRLE: zlib data (one stream for the session) of 64x64 tiles, each raw, solid, packed
    /// palette, plain RLE or palette RLE. A 32-bit pixel comes as three bytes B, G, R.
    /// </summary>
    internal class ZrleDecoder : DecoderBase, IDisposable
    {
        private readonly ZlibDecompressor _decompressor = new ZlibDecompressor();
        private byte[] _compressed = new byte[16];
        /// <summary>
        /// Holds up to 127 palette entries as 0xRRGGBB values, refilled by each palette tile.
        /// </summary>
        private readonly int[] _palette = new int[128];
        private int _position;
        private int _cpixel;

        public ZrleDecoder(IRenderer renderer, IViewerCoreBinaryReader reader, ILoggerFactory loggerFactory) : base(renderer, reader, loggerFactory)
        {
        }

        protected override string Name => "ZrleDecoder";

        public override string GetSignature() => "ZRLE____";

        public override int GetId() => (int)EncodingTypes.ZRLE;

        protected override async Task DecodeImpl()
        {
            var length = (int)await Reader.ReadUInt32Async().ConfigureAwait(false);
            var size = length + _decompressor.AddSize;
            if (_compressed.Length < size)
                _compressed = new byte[size];
            // The data goes after the first AddSize bytes of _compressed, and Decompress is handed
            // the array from offset 0 for length plus AddSize bytes.
            await Reader.ReadBytesAsync(_compressed, _decompressor.AddSize, length).ConfigureAwait(false);
            // Four-byte pixels travel as three bytes; other sizes stay as they are.
            _cpixel = BytesPerPixel == 4 ? 3 : BytesPerPixel;
            var tiles = ((Rect.Width + 63) / 64) * ((Rect.Height + 63) / 64);
            // Largest inflated size: a pixel plus a run byte per pixel, and a type byte and a
            // 127-entry palette per tile; e.g. 64x64 at 32 bits gives 4096*4 + 382 + 16 = 16782.
            var bound = Rect.Width * Rect.Height * (_cpixel + 1) + tiles * (1 + 127 * _cpixel) + 16;
            CheckBufferForSize(bound);
            var available = _decompressor.Decompress(_compressed, 0, size, Buffer, 0, bound);

            Check32BppBufferForSize(Rect.Width * Rect.Height * 4);
            _position = 0;
            for (var ty = 0; ty < Rect.Height; ty += 64)
            {
                for (var tx = 0; tx < Rect.Width; tx += 64)
                {
                    DecodeTile(tx, ty, Math.Min(64, Rect.Width - tx), Math.Min(64, Rect.Height - ty));
                    // Checked after each tile: a tile that went past the inflated byte count ends
                    // the rectangle with an exception.
                    if (_position > available)
                        throw new EncodingException("ZRLE data ends inside a tile");
                }
            }
            Renderer.DrawByteArray(Rect.Rectangle, Buffer32Bpp, 0, Rect.Width * Rect.Height * 4);
            Renderer.Refresh(Rect.Rectangle);
        }

        private void DecodeTile(int tx, int ty, int width, int height)
        {
            // Type 0 is raw, 1 solid, 2 to 16 a packed palette of that size, 128 plain RLE and 130
            // to 255 palette RLE; 17 to 127 and 129 throw.
            int type = Buffer[_position++];
            if (type == 0)
            {
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < width; x++)
                        Put(tx + x, ty + y, ReadPixel());
            }
            else if (type == 1)
            {
                Fill(tx, ty, width, height, ReadPixel());
            }
            else if (type <= 16)
            {
                ReadPalette(type);
                // Index width: 2 colours take 1 bit, 3 or 4 take 2 bits, and 5 to 16 take 4 bits.
                var bits = type == 2 ? 1 : type <= 4 ? 2 : 4;
                for (var y = 0; y < height; y++)
                {
                    var shift = 8;
                    for (var x = 0; x < width; x++)
                    {
                        // Indices fill each byte from the high bits; e.g. width 5 at 2 bits reads
                        // four pixels from one byte and moves on for the fifth, and the row end
                        // skips past that partly used byte.
                        if (shift == 0)
                        {
                            _position++;
                            shift = 8;
                        }
                        shift -= bits;
                        Put(tx + x, ty + y, _palette[(Buffer[_position] >> shift) & ((1 << bits) - 1)]);
                    }
                    _position++;
                }
            }
            else if (type == 128 || type >= 130)
            {
                if (type >= 130)
                    ReadPalette(type - 128);
                for (var i = 0; i < width * height;)
                {
                    int color, run = 1;
                    if (type == 128)
                    {
                        color = ReadPixel();
                        run = ReadRunLength();
                    }
                    else
                    {
                        int index = Buffer[_position++];
                        // The high bit of the index byte says a run length follows; without it the
                        // run is one pixel.
                        color = _palette[index & 127];
                        if ((index & 128) != 0)
                            run = ReadRunLength();
                    }
                    // A run is cut at the tile's end; pixels fill the tile row by row.
                    for (; run > 0 && i < width * height; run--, i++)
                        Put(tx + i % width, ty + i / width, color);
                }
            }
            else
            {
                throw new EncodingException($"Unknown ZRLE tile type {type}");
            }
        }

        private void ReadPalette(int size)
        {
            for (var i = 0; i < size; i++)
                _palette[i] = ReadPixel();
        }

        private int ReadRunLength()
        {
            // Length is one plus each byte read, going on while a byte is 255; e.g. bytes 255, 4
            // give 260.
            var run = 1;
            int b;
            do
            {
                b = Buffer[_position++];
                run += b;
            } while (b == 255);
            return run;
        }

        /// <summary>
        /// One compressed pixel as 0xRRGGBB.
        /// </summary>
        private int ReadPixel()
        {
            int color;
            if (_cpixel == 1)
            {
                var pixel = Buffer[_position];
                color = GetRed(pixel) << 16 | GetGreen(pixel) << 8 | GetBlue(pixel);
            }
            else
            {
                // Three bytes B, G, R at the cursor; e.g. 10 20 30 give 0x302010.
                color = Buffer[_position + 2] << 16 | Buffer[_position + 1] << 8 | Buffer[_position];
            }
            _position += _cpixel;
            return color;
        }

        private void Put(int x, int y, int color)
        {
            // Stored as B, G, R, 0xFF at the pixel's place within the rectangle.
            var i = (y * Rect.Width + x) * 4;
            Buffer32Bpp[i] = (byte)color;
            Buffer32Bpp[i + 1] = (byte)(color >> 8);
            Buffer32Bpp[i + 2] = (byte)(color >> 16);
            Buffer32Bpp[i + 3] = 0xFF;
        }

        private void Fill(int tx, int ty, int width, int height, int color)
        {
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    Put(tx + x, ty + y, color);
        }

        public void Dispose()
        {
            _decompressor.Dispose();
        }
    }
}
