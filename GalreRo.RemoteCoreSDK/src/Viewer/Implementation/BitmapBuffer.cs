using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GalreRo.RemoteCoreSDK.Viewer.Implementation
{
    internal class BitmapBuffer : IBitmapBuffer, IDisposable
    {
        private readonly object _lock = new object();
        private int _bytesPerPixel = 4;
        private Rectangle _changed = Rectangle.Empty;

        public BitmapBuffer()
        {
        }

        public BitmapBuffer(int width, int height) : this(width, height, 32)
        {
        }

        public BitmapBuffer(int width, int height, int bitsPerPixel)
        {
            SetProperties(width, height, bitsPerPixel);
        }

        public BitmapBuffer(int width, int height, PixelFormat format)
        {
            SetProperties(width, height, format);
        }

        public IntPtr Buffer { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Lenght => Width * Height * _bytesPerPixel;
        public bool IsChanged => !_changed.IsEmpty;
        private int Stride => Width * _bytesPerPixel;

        public Rectangle CopyPixels(IntPtr destBuffer)
        {
            lock (_lock)
            {
                var changed = _changed;
                CopyRows(Buffer, destBuffer, changed);
                _changed = Rectangle.Empty;
                return changed;
            }
        }

        public void CopyPixels(Rectangle rectangle, IntPtr destBuffer)
        {
            lock (_lock)
                CopyRows(Buffer, destBuffer, rectangle);
        }

        public void WritePixels(Rectangle rectangle, IntPtr sourceBuffer)
        {
            lock (_lock)
            {
                rectangle = CopyRows(sourceBuffer, Buffer, rectangle);
                _changed = _changed.IsEmpty ? rectangle : Rectangle.Union(_changed, rectangle);
            }
        }

        public void SetProperties(int width, int height, PixelFormat format)
        {
            SetProperties(width, height, Image.GetPixelFormatSize(format));
        }

        public void SetProperties(int width, int height, int bitsPerPixel)
        {
            lock (_lock)
            {
                Free();
                Width = width;
                Height = height;
                _bytesPerPixel = bitsPerPixel / 8;
                Buffer = Lenght > 0 ? Marshal.AllocHGlobal(Lenght) : IntPtr.Zero;
                _changed = Rectangle.Empty;
            }
        }

        private unsafe Rectangle CopyRows(IntPtr source, IntPtr dest, Rectangle rectangle)
        {
            rectangle.Intersect(new Rectangle(0, 0, Width, Height));
            if (rectangle.IsEmpty || source == IntPtr.Zero || dest == IntPtr.Zero)
                return Rectangle.Empty;
            var rowBytes = rectangle.Width * _bytesPerPixel;
            for (var y = rectangle.Top; y < rectangle.Bottom; y++)
            {
                var offset = y * Stride + rectangle.X * _bytesPerPixel;
                System.Buffer.MemoryCopy((byte*)source + offset, (byte*)dest + offset, rowBytes, rowBytes);
            }
            return rectangle;
        }

        private void Free()
        {
            if (Buffer != IntPtr.Zero)
                Marshal.FreeHGlobal(Buffer);
            Buffer = IntPtr.Zero;
        }

        public void Dispose()
        {
            lock (_lock)
                Free();
        }
    }
}
