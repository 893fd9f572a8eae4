/*
 * Decompresses zlib-wrapped data. It skips the two-byte zlib header before the first read and
 * passes the raw deflate data to DeflateStream. Writing throws NotSupportedException.
 */
using System.IO;
using System.IO.Compression;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils
{
    internal class ZlibInputStream : DeflateStream
    {
        private bool _init = true;

        /// <summary>
        /// The true argument leaves the underlying stream open when this stream is disposed.
        /// </summary>
        public ZlibInputStream(Stream stream) : base(stream, CompressionMode.Decompress, true)
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Only the first read skips the header.
            if (_init)
            {
                BaseStream.ReadByte();
                BaseStream.ReadByte();
                _init = false;
            }
            return base.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new System.NotSupportedException();
        }

        public override void WriteByte(byte value)
        {
            throw new System.NotSupportedException();
        }

        public override bool CanWrite => false;
    }
}
