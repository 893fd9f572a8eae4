/*
 * Decodes one rectangle of the Tight encoding per DecodeImpl call. A control byte can reset any of
 * four zlib streams that persist across calls, and then selects a fill, JPEG or basic subencoding.
 * Basic data may pass through a palette or gradient filter. It is read raw when shorter than
 * MinSize and otherwise inflated through the chosen stream, then converted to 32-bit pixels in
 * Buffer32Bpp and drawn. The streams, the palette and the raw buffer carry over between calls, so
 * rectangles must be decoded in the order they arrive; LastType and StreamId report what the last
 * call used.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Exceptions;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings
{
    /// <summary>
    /// Tight Encoding
    /// </summary>
    internal class TightDecoder : DecoderBase
    {
        /// <summary>
        /// Index 0 to 3 matches the two stream-id bits of the control byte; each stream keeps its
        /// inflate state across rectangles until its reset bit is set.
        /// </summary>
        private readonly ZlibDecompressor[] _streams;         // We have to get from four streams

        /// <summary>
        /// Upper-nibble values: 8 and 9 are handled on their own, 0 to 7 mean basic, and anything
        /// above 9 is rejected.
        /// </summary>
        private const byte FillCompType     = 8;              // == 1000b    ; Fill
        private const byte JpegCompType     = 9;              // == 1001b    ; JPEG

        /// <summary>
        /// Filter ids, read only when the explicit-filter bit of the control byte is set; without
        /// that bit the filter stays Basic.
        /// </summary>
        private const byte Basic            = 0;
        private const byte PaletteFilter    = 1;
        private const byte GradientFilter   = 2;

        /// <summary>
        /// Applied to the whole control byte in ProcessBasicType; the stream bits are shifted down
        /// by 4, so 0x60 gives an explicit filter on stream 2.
        /// </summary>
        private const byte BasicCompTypeMask= 128;           // == 10000000b;
        private const byte FilterIDMask     = 64;            // == 01000000b;
        private const byte StreamIDMask     = 48;            // == 00110000b;

        /// <summary>
        /// Data shorter than this many bytes is sent without zlib and read directly.
        /// </summary>
        private const byte MinSize          = 12;
        /// <summary>
        /// One mask per stream, in index order, for the low nibble of the control byte.
        /// </summary>
        private static readonly byte[] ResetStream = new byte[]{0x01, 0x02, 0x04, 0x08};
        private readonly int _streamsCount;

        /// <summary>
        /// Holds compressed input, with the first AddSize bytes reserved for input the stream left
        /// unused on its previous call; it only grows.
        /// </summary>
        private byte[] _rawBuffer;

        /// <summary>
        /// Set to -1 at the start of each rectangle and left there for fill and JPEG.
        /// </summary>
        private int _streamId;
        /// <summary>
        /// Set to 1 for fill, -2 for JPEG, 0 for basic copy, -1 for gradient, or to the palette
        /// entry count for palette data.
        /// </summary>
        private int _lastType;
        /// <summary>
        /// Only grows; _paletteSize tells how many entries belong to the current rectangle.
        /// </summary>
        private byte[] _palette;
        private int _paletteSize;

        public override string GetSignature()
        {
            return "TIGHT___";
        }

        protected override string Name => "TightDecoder";

        public override int GetId()
        {
            return (int)EncodingTypes.Tight;
        }

        internal int LastType => _lastType;

        internal int StreamId => _streamId;

        /// <summary>
        /// Creates all four streams up front so that any reset bit or stream id can address them;
        /// the raw buffer starts small and grows on demand.
        /// </summary>
        public TightDecoder(IRenderer renderer, IViewerCoreBinaryReader reader, ILoggerFactory loggerFactory) : base(renderer, reader, loggerFactory)
        {
            IsRgb = false;
            _streamsCount = 4;
            _streams = new ZlibDecompressor[_streamsCount];
            for (int i = 0; i < _streamsCount; i++)
            {
                _streams[i] = new ZlibDecompressor();
            }
            _rawBuffer = new byte[16];// InitialRawBufferSize
        }

        /// <summary>
        /// Reallocates only when too small, and old contents are not kept.
        /// </summary>
        private void CheckRawBufferForSize(int newLength)
        {
            if (_rawBuffer.Length < newLength)
            {
                _rawBuffer = new byte[newLength];
            }
        }

        /// <summary>
        /// Resets every stream whose bit is set in b, so b = 0x05 resets streams 0 and 2; this runs
        /// before any subencoding data is read.
        /// </summary>
        private void CheckForStreamsReset(int b)
        {
            // Processing compression control byte
            for (int i = 0; i < _streamsCount; i++)
            {
                if ((b & ResetStream[i]) > 0)   // Performing filter stream reset
                {
                    Logger.Info($"Zlib Stream #{i} is reset");
                    _streams[i].Reset();
                }
            }
        }
        
        protected override async Task DecodeImpl()
        {
            _streamId = -1; 
            // 32 bits per pixel arrive as 3 bytes, while other depths use BitsPerPixel / 8, so 16
            // gives 2. IsRgb is true for every size except 3, which switches the pixel converters
            // to their single-byte GetBlue/GetGreen/GetRed path.
            BytesPerPixel = Format.BitsPerPixel == 32 ? 3 : Format.BitsPerPixel / 8; 
            IsRgb = BytesPerPixel != 3; 
            byte compControl = await Reader.ReadByteAsync().ConfigureAwait(false);
            // The low nibble carries the reset flags and the high nibble the type, so 0x95 resets
            // streams 0 and 2 and selects JPEG.
            CheckForStreamsReset(compControl & 0x0F);
            int comp = (compControl >> 4) & 0x0F;
            switch (comp)
            {
                case FillCompType:
                    _lastType = 1;
                    await ProcessFillType().ConfigureAwait(false);
                    break;
                case JpegCompType:
                    _lastType = -2;
                    if (BytesPerPixel != 3)
                    {
                        throw new EncodingException("Tight doesn't support JPEG subencoding while depth not equal to 24bpp is used");
                    }
                    await ProcessJpegType().ConfigureAwait(false);
                    break;
                // Values 0 to 7 reach ProcessBasicType here.
                default:
                    if (comp > JpegCompType)
                    {
                        throw new EncodingException("Compression control byte is incorrect!");
                    }
                    await ProcessBasicType(compControl).ConfigureAwait(false);
                    break;
            }
            // Runs after every subencoding so the decoded area is shown.
            Renderer.Refresh(Rect.Rectangle);
        }

        /// <summary>
        /// Writes one 32-bit pixel at bufferIndex in buf from the palette entry at paletteIndex.
        /// For 3-byte pixels the entry's byte order is reversed into the first three bytes of val;
        /// otherwise one palette byte is split by GetBlue, GetGreen and GetRed. The fourth byte is
        /// never written, so it keeps its share of 0xFF000000.
        /// </summary>
        private unsafe void SetFromPalette(byte[] buf, int bufferIndex, byte[] paletteBuf, int paletteIndex)
        {
            fixed (byte* buffer = buf, paletteBuffer = paletteBuf)
            {
                uint* b32 = (uint*)(buffer + bufferIndex);
                uint val = 0xFF000000;
                byte* bytes = (byte*)&val;
                if (!IsRgb)
                {
                    byte* bufferPtr = paletteBuffer + paletteIndex;
                    *bytes = bufferPtr[2];
                    bytes[1] = bufferPtr[1];
                    bytes[2] = bufferPtr[0];
                }
                else
                {
                    byte p = paletteBuffer[paletteIndex];
                    *bytes = GetBlue(p);
                    bytes[1] = GetGreen(p);
                    bytes[2] = GetRed(p);
                }
                *b32 = val;
            }
        }

        /// <summary>
        /// Converts pixelsCount packed pixels of BytesPerPixel bytes each into Buffer32Bpp, one
        /// uint per pixel, with the same byte order as SetFromPalette. b32 is reused, but b[0] to
        /// b[2] are rewritten for every pixel, so nothing carries over from the previous pixel.
        /// </summary>
        private unsafe void TranslateFrom8BppTo32BppEx(byte[] palette, int pixelsCount)
        {
            Check32BppBufferForSize(pixelsCount * 4);
            fixed (byte* buffer32Bpp = Buffer32Bpp, p = palette)
            {
                uint b32 = 0xFF000000;
                byte* b = (byte*)&b32;
                byte* ptr = p; // To move it we use copy pointer variable
                uint* p32 = (uint*)buffer32Bpp;
                for (int i = 0; i < pixelsCount; i++)
                {
                    if (!IsRgb)
                    {
                        *b = ptr[2];
                        b[1] = ptr[1];
                        b[2] = ptr[0];
                    }
                    else
                    {
                        byte temp = *ptr;
                        *b = GetBlue(temp);
                        b[1] = GetGreen(temp);
                        b[2] = GetRed(temp);
                    }
                    p32[i] = b32;
                    ptr += BytesPerPixel;
                }
            }
        }

        /// <summary>
        /// Paints one colour read from the stream over the whole rectangle; no zlib stream is
        /// involved.
        /// </summary>
        private async Task ProcessFillType()
        {
            if (Logger.IsTraceEnabled())
            {
                Logger.Trace("Basic type");
            }
            Renderer.FillRectangle(Rect.Rectangle, await ReadAndGetColorFromBuffer(Buffer, 0).ConfigureAwait(false));
        }

        /// <summary>
        /// Reads a compact length and then that many bytes, which the renderer draws into Rect;
        /// DecodeImpl allows this only with 3-byte pixels.
        /// </summary>
        private async Task ProcessJpegType()
        {
            if (Logger.IsTraceEnabled())
            {
                Logger.Trace("Jpeg type");
            }
            int jpegSize = await ReadCompactSize().ConfigureAwait(false);
            CheckBufferForSize(jpegSize);
            await Reader.ReadBytesAsync(Buffer, jpegSize).ConfigureAwait(false);
            Renderer.DrawJpeg(Rect, Buffer, jpegSize);
        }

        /// <summary>
        /// Reads a length of one to three bytes, 7 bits each with the lowest first, continuing
        /// while the top bit is set; a third byte is taken in full. For example, 0x90 0x01 gives
        /// 0x10 + (1 &lt;&lt; 7) = 144.
        /// </summary>
        private async ValueTask<int> ReadCompactSize()
        {
            byte b = await Reader.ReadByteAsync().ConfigureAwait(false);
            int size = b & 0x7F;
            if ((b & 0x80) > 0)
            {// next
                byte b2 = await Reader.ReadByteAsync().ConfigureAwait(false);
                size += (b2 & 0x7F) << 7;
                if ((b2 & 0x80) > 0)
                {// next
                    byte b3 = await Reader.ReadByteAsync().ConfigureAwait(false);
                    size += b3 << 14;
                }
            }
            return size;
        }

        /// <summary>
        /// Reads the compressed length and stores the new bytes after the AddSize bytes the stream
        /// kept from its last call, then inflates the whole block into Buffer. ZlibDecompressor
        /// copies those leftovers to the front and sets a new AddSize for the next call. It throws
        /// when the output is not exactly decompressedSize bytes.
        /// </summary>
        private async Task ReadCompressedData(int decompressedSize)
        {
            int rawSize = await ReadCompactSize().ConfigureAwait(false);
            if (Logger.IsTraceEnabled())
            {
                Logger.Trace($"Is raw size not zero: {rawSize != 0}");
            }
            // _streamId has been set by ProcessBasicType before any call reaches here.
            ZlibDecompressor stream = _streams[_streamId];
            int size = rawSize + stream.AddSize;
            CheckRawBufferForSize(size);
            int readCount = await Reader.ReadBytesAsync(_rawBuffer, stream.AddSize, rawSize).ConfigureAwait(false);
            if (Logger.IsLevelAcceptable(LogLevel.Trace))
            {
                Logger.Trace($"Is count equal rawSize: {readCount == rawSize}");
            }
            CheckBufferForSize(decompressedSize);
            readCount = stream.Decompress(_rawBuffer, 0, size, Buffer, 0, decompressedSize);
            if (readCount != decompressedSize)
            {
                throw new EncodingException("Assumed sized of uncompressed rectangle isn't equal to actual size");
            }
        }

        /// <summary>
        /// Used below MinSize, where the data is not compressed, so no stream state changes.
        /// </summary>
        private async Task ReadUncompressedData(int size)
        {
            CheckBufferForSize(size);
            int readCount = await Reader.ReadBytesAsync(Buffer, size).ConfigureAwait(false);
            if (Logger.IsTraceEnabled())
            {
                Logger.Trace($"Is uncompressed data completelly read: {readCount == size}");
            }
        }
        
        /// <summary>
        /// Handles subencodings 0 to 7. It reads the optional filter id, fills Buffer with raw or
        /// inflated data, turns that into 32-bit pixels in Buffer32Bpp and draws length32Bpp bytes.
        /// </summary>
        private async Task ProcessBasicType(byte compControl)
        {
            bool explicitFilter = false;
            int filterId = 0;
            // In this path comp is 0 to 7, so bit 7 is clear; bit 6 asks for a filter byte, and
            // bits 4 and 5 pick the stream.
            if ((compControl & BasicCompTypeMask) == 0)
            {// see RFB_tight.txt
                explicitFilter = (compControl & FilterIDMask) > 0;
                _streamId = (compControl & StreamIDMask) >> 4;
            }
            if (explicitFilter)
            {
                filterId = await Reader.ReadByteAsync().ConfigureAwait(false);
            }
            // A 10x3 rectangle with 3-byte pixels gives length32Bpp 120 and pixelSize 90, so its
            // data is inflated; a 2x1 rectangle gives 6 bytes, which are read raw.
            int length32Bpp = 4 * Rect.Width * Rect.Height;
            int pixelSize = Rect.Width * Rect.Height * BytesPerPixel;
            switch (filterId)
            {
                case Basic:
                    _lastType = 0;
                    if (Logger.IsTraceEnabled())
                    {
                        Logger.Trace($"Basic: {_streamId}");
                    }
                    CheckRawBufferForSize(length32Bpp);
                    if (pixelSize >= MinSize)
                    {
                        await ReadCompressedData(pixelSize).ConfigureAwait(false);
                    }
                    else
                    {
                        await ReadUncompressedData(pixelSize).ConfigureAwait(false);
                    }
                    // Buffer now holds pixelSize bytes of packed pixels in row order.
                    TranslateFrom8BppTo32BppEx(Buffer, Rect.Height * Rect.Width);
                    break;
                case PaletteFilter:
                    if (Logger.IsTraceEnabled())
                    {
                        Logger.Trace($"Basic:Palette: {_streamId}");
                    }
                    byte paletteSizeByte = await Reader.ReadByteAsync().ConfigureAwait(false);
                    // The byte stores the count minus one, so a palette has 1 to 256 entries.
                    int paletteSize = paletteSizeByte + 1;
                    await ReadPaletteFromStream(paletteSize).ConfigureAwait(false);
                    int dataSize;
                    FillFromPalette fill;
                    // Two colours use one bit per pixel, with each row padded to whole bytes.
                    // Width 10 and height 3 give (10 + 7) / 8 = 2 bytes per row, 6 in total, which
                    // are read raw since 6 < MinSize. Other palette sizes use one index byte per
                    // pixel.
                    if (paletteSize == 2)
                    {
                        fill = FillBufferUsingPalette1Bpc;
                        dataSize = Rect.Height * ((Rect.Width + 7) / 8);
                    }
                    else
                    {
                        fill = FillBufferUsingPalette8Bpc;
                        dataSize = Rect.Width * Rect.Height;
                    }
                    _lastType = paletteSize;
                    if (dataSize >= MinSize)
                    {
                        await ReadCompressedData(dataSize).ConfigureAwait(false);
                    }
                    else
                    {
                        await ReadUncompressedData(dataSize).ConfigureAwait(false);
                    }
                    // Both fill methods write 4 bytes per pixel, so Buffer32Bpp is grown to
                    // length32Bpp first.
                    Check32BppBufferForSize(length32Bpp);
                    fill.Invoke(Buffer32Bpp, Buffer);
                    break;
                case GradientFilter:
                    if (Logger.IsTraceEnabled())
                    {
                        Logger.Trace($"Gradient: {_streamId}");
                    }
                    _lastType = -1;
                    CheckRawBufferForSize(length32Bpp);
                    if (pixelSize >= MinSize)
                    {
                        await ReadCompressedData(pixelSize).ConfigureAwait(false);
                    }
                    else
                    {
                        await ReadUncompressedData(pixelSize).ConfigureAwait(false);
                    }
                    // windowSize is one row in bytes. Each byte gets the prediction left + up -
                    // upLeft of its channel, clamped to 0..255 and added with byte wraparound;
                    // neighbours outside the top row or left edge count as 0. Rows are rebuilt in
                    // place from the top, so up and left already hold rebuilt values. Left 10, up
                    // 20 and upLeft 5 predict 25, turning a stored 3 into 28.
                    int windowSize = Rect.Width * BytesPerPixel;
                    for (int y = 0; y < Rect.Height; y++)
                    {
                        for (int x = 0; x < windowSize; x++)
                        {
                            int up;
                            if (y - 1 < 0)
                            {
                                up = 0;
                            }
                            else
                            {
                                up = Buffer[(y - 1) * windowSize + x];
                            }
                            int left;
                            // x counts bytes, so x - BytesPerPixel points to the same channel of
                            // the pixel to the left.
                            if (x - BytesPerPixel < 0)
                            {
                                left = 0;
                            }
                            else
                            {
                                left = Buffer[y * windowSize + x - BytesPerPixel];
                            }
                            int upLeftSum = left + up;
                            int upLeft;
                            if ((x - BytesPerPixel < 0) || (y - 1 < 0))
                            {
                                upLeft = 0;
                            }
                            else
                            {
                                upLeft = Buffer[(y - 1) * windowSize + x - BytesPerPixel];
                            }
                            int result = upLeftSum - upLeft;
                            if (result < 0)
                            {
                                result = 0;
                            }
                            if (result > 0xFF)
                            {
                                result = 0xFF;
                            }
                            Buffer[y * windowSize + x] += (byte)result;
                        }
                    }

                    TranslateFrom8BppTo32BppEx(Buffer, Rect.Width * Rect.Height);
                    break;
            }
            // Drawn for every filter; DecodeImpl calls Refresh afterwards.
            Renderer.DrawByteArray(Rect.Rectangle, Buffer32Bpp, 0, length32Bpp);
        }
        
        /// <summary>
        /// Reads paletteSize entries of BytesPerPixel bytes into _palette, which is reallocated
        /// only when too small. It records the count for the range check in
        /// FillBufferUsingPalette8Bpc.
        /// </summary>
        private async Task ReadPaletteFromStream(int paletteSize)
        {
            int size = BytesPerPixel * paletteSize;
            if (_palette == null || size > _palette.Length)
            {
                _palette = new byte[size];
            }
            _paletteSize = paletteSize;
            int readCount = await Reader.ReadBytesAsync(_palette, size).ConfigureAwait(false);
            if (Logger.IsTraceEnabled())
            {
                Logger.Trace($"Is palette completely read: {readCount == size}");
            }
        }

        /// <summary>
        /// Maps one index byte per pixel to a 32-bit pixel. An index at or past _paletteSize, or
        /// one whose entry would run beyond _palette, throws EncodingException, which the catch
        /// below does not handle. An IndexOutOfRangeException is logged and stops the loop.
        /// </summary>
        private unsafe void FillBufferUsingPalette8Bpc(byte[] destBuffer, byte[] indexBuffer)
        {
            try
            {
                int count = Rect.Height * Rect.Width;
                fixed (byte* buffer = destBuffer, palBuf = _palette, idxBuf = indexBuffer)
                {
                    uint b32 = 0xFF000000;
                    byte* b = (byte*)&b32;
                    byte* idxBufPtr = idxBuf;
                    uint* p32 = (uint*)buffer;

                    for (int i = 0; i < count; i++)
                    {
                        int paletteIndex = *idxBufPtr++;
                        if (paletteIndex >= _paletteSize || BytesPerPixel * (paletteIndex + 1) > _palette.Length)
                        {
                            throw new EncodingException("Palette index is out of range");
                        }
                        byte* ptr = palBuf + BytesPerPixel * paletteIndex;
                        if (!IsRgb)
                        {
                            *b = ptr[2];
                            b[1] = ptr[1];
                            b[2] = ptr[0];
                        }
                        else
                        {
                            byte temp = (*ptr);
                            *b = GetBlue(temp);
                            b[1] = GetGreen(temp);
                            b[2] = GetRed(temp);
                        }
                        p32[i] = b32;
                    }
                }
            }
            catch (IndexOutOfRangeException e)
            {
                Logger.Error("Error at tight encoder", e);
            }
        }

        private delegate void FillFromPalette(byte[] destBuffer, byte[] indexBuffer);

        /// <summary>
        /// Each bit picks palette entry 0 or 1, most significant bit first, so x = 9 reads bit 6 of
        /// the row's second byte. The bit times BytesPerPixel is the palette offset, and output
        /// rows are Rect.Width * 4 bytes long.
        /// </summary>
        private void FillBufferUsingPalette1Bpc(byte[] destBuffer, byte[] indexBuffer)
        {
            // Equals (Rect.Width + 7) / 8, the row length ProcessBasicType used for dataSize.
            int bytewidth = Rect.Width / 8 + (Rect.Width % 8 > 0 ? 1 : 0);
            for (int y = 0; y < Rect.Height; y++)
            {
                int index = y * Rect.Width * 4;
                for (int x = 0; x < Rect.Width; x++)
                {
                    int si = IsBitSet(indexBuffer[y * bytewidth + x / 8], 7 - (x % 8)) * BytesPerPixel;
                    SetFromPalette(destBuffer, index, _palette, si);
                    index += 4;
                }
            }
        }

        /// <summary>
        /// Returns bit index of num as 0 or 1; 0xA0 gives 1 for index 7 and 0 for index 6.
        /// </summary>
        private static byte IsBitSet(byte num, int index)
        {
            int mask = 1 << index;
            return (byte)((num & mask & 0xFF) >> index);
        }
    }
}
