/*
 * Inflates a zlib stream that arrives in separate chunks. Each call loads a chunk into one reused
 * MemoryStream, which a single ZlibInputStream reads from, so inflate state persists between calls
 * until Reset. Input the inflater did not consume is kept, and the caller must reserve AddSize
 * bytes for it at the start of the next input buffer.
 */
using System;
using System.IO;
using GalreRo.RemoteCoreSDK.Viewer.Utils;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings
{
    internal class ZlibDecompressor : IDisposable
    {
        private static readonly byte[] ZeroBuffer = new byte[0];
        private readonly MemoryStream _ms;
        private ZlibInputStream _compressionStream;
        private byte[] _addBuffer = ZeroBuffer;

        internal ZlibDecompressor()
        {
            _ms = new MemoryStream();
            _compressionStream = new ZlibInputStream(_ms);
        }

        public int AddSize { get; set; }

        /// <summary>
        /// Reads until outSize bytes come out or the stream returns 0. Leftovers are copied to
        /// index 0, not inIndex: with inSize 100 and 96 bytes consumed, AddSize becomes 4 and the
        /// last 4 bytes are saved.
        /// </summary>
        internal int Decompress(byte[] inputBuffer, int inIndex, int inSize, byte[] outputBuffer, int outIndex,
            int outSize)
        {
            if (AddSize > 0)
            {
                _addBuffer.CopyTo(inputBuffer, 0);
            }

            _ms.Position = 0;
            _ms.Write(inputBuffer, inIndex, inSize);
            _ms.Position = 0;
            // Trims bytes left over from an earlier, longer chunk so the stream ends at inSize.
            _ms.SetLength(inSize);
            int count = 0;
            while (count != outSize)
            {
                int readCount = _compressionStream.Read(outputBuffer, outIndex + count, outSize - count);
                if (readCount == 0)
                {
                    break;
                }
                count += readCount;
            }

            if (_ms.Position != inSize)
            {
                AddSize = (int)(inSize - _ms.Position);
                _addBuffer = new byte[AddSize];
                _ms.Read(_addBuffer, 0, AddSize);
            }
            else
            {
                AddSize = 0;
                _addBuffer = ZeroBuffer;
            }
            return count;
        }

        /// <summary>
        /// Rewinds and starts a fresh ZlibInputStream; with AddSize 0, saved leftovers are no
        /// longer copied.
        /// </summary>
        internal void Reset()
        {
            _ms.Position = 0;
            AddSize = 0;
            _compressionStream?.Dispose();

            _compressionStream = new ZlibInputStream(_ms);
        }

        public void Dispose()
        {
            _ms?.Dispose();
            _compressionStream?.Dispose();
        }
    }
}
