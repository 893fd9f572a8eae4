using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    /// <summary>
    /// An image in unmanaged memory that remembers the region written since it was last copied.
    /// Source and destination memory always have this buffer's size and row length.
    /// </summary>
    public interface IBitmapBuffer
    {
        IntPtr Buffer { get; }
        int Width { get; }
        int Height { get; }
        int Lenght { get; }
        bool IsChanged { get; }
        /// <summary>
        /// Copies the region changed since the last copy and returns it (empty when nothing changed).
        /// </summary>
        Rectangle CopyPixels(IntPtr destBuffer);
        void CopyPixels(Rectangle rectangle, IntPtr destBuffer);
        void WritePixels(Rectangle rectangle, IntPtr sourceBuffer);
        void SetProperties(int width, int height, PixelFormat format);
        void SetProperties(int width, int height, int bitsPerPixel);
    }
}
