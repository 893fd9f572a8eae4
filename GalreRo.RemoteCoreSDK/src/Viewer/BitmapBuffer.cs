/*
 * Wraps an Implementation.BitmapBuffer that is created in each constructor and held in a readonly
 * field, and forwards every property and method to it unchanged. Each constructor calls the inner
 * overload with the same arguments, so the inner type sets the size and pixel format. The wrapper
 * keeps no state of its own, so reads such as IsChanged or Lenght reflect the inner buffer at the
 * time of the call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using GalreRo.RemoteCoreSDK.Viewer.Implementation;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    public class BitmapBuffer : IBitmapBuffer, IDisposable
    {
        /// <summary>
        /// Set once by whichever constructor runs; the global:: qualified name is needed because
        /// this class shares the simple name BitmapBuffer with the inner type.
        /// </summary>
        private readonly IBitmapBuffer _bitmapBuffer;

        public BitmapBuffer()
        {
            _bitmapBuffer = new global::GalreRo.RemoteCoreSDK.Viewer.Implementation.BitmapBuffer();
        }

        public BitmapBuffer(int width, int height)
        {
            _bitmapBuffer = new global::GalreRo.RemoteCoreSDK.Viewer.Implementation.BitmapBuffer(width, height);
        }

        public BitmapBuffer(int width, int height, int bitsPerPixel)
        {
            _bitmapBuffer = new global::GalreRo.RemoteCoreSDK.Viewer.Implementation.BitmapBuffer(width, height, bitsPerPixel);
        }

        [Obsolete("Use 'BitmapBuffer(int width, int height, int bitsPerPixel)' instead.")]
        public BitmapBuffer(int width, int height, PixelFormat format)
        {
            _bitmapBuffer = new global::GalreRo.RemoteCoreSDK.Viewer.Implementation.BitmapBuffer(width, height, format);
        }

        public IntPtr Buffer
        {
            get { return _bitmapBuffer.Buffer; }
        }

        public int Width
        {
            get { return _bitmapBuffer.Width; }
        }

        public int Lenght
        {
            get { return _bitmapBuffer.Lenght; }
        }

        public int Height
        {
            get { return _bitmapBuffer.Height; }
        }

        public bool IsChanged
        {
            get { return _bitmapBuffer.IsChanged; }
        }

        /// <summary>
        /// Pointers pass through untouched: no null or size check is made here, so the destination
        /// must already be large enough for the inner copy.
        /// </summary>
        public Rectangle CopyPixels(IntPtr destBuffer)
        {
            return _bitmapBuffer.CopyPixels(destBuffer);
        }

        public void CopyPixels(Rectangle rectangle, IntPtr destBuffer)
        {
            _bitmapBuffer.CopyPixels(rectangle, destBuffer);
        }

        public void WritePixels(Rectangle rectangle, IntPtr sourceBuffer)
        {
            _bitmapBuffer.WritePixels(rectangle, sourceBuffer);
        }

        [Obsolete("Use 'SetProperties(int width, int height, int bitsPerPixel)' instead.")]
        public void SetProperties(int width, int height, PixelFormat format)
        {
            _bitmapBuffer.SetProperties(width, height, format);
        }

        public void SetProperties(int width, int height, int bitsPerPixel)
        {
            _bitmapBuffer.SetProperties(width, height, bitsPerPixel);
        }

        /// <summary>
        /// Releases only the inner buffer, since the wrapper owns nothing else.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)_bitmapBuffer).Dispose();
        }
    }
}
