using System;
using System.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.RFB;

namespace GalreRo.RemoteCoreSDK.Viewer.Drawing {
    /// <summary>
    /// High-level framebuffer API. Based on interface of standard C# Graphics class, but limited with
    /// RFB-requirements for drawing operations.
    /// </summary>
    /// <seealso cref="System.Drawing.Graphics"/>
    interface IRenderer : IDisposable {
        // from System.Drawing.Graphics:
        void FillRectangle(in Rectangle r, byte red, byte green, byte blue);
        void FillRectangle(in Rectangle r, in Color c);
        /// <summary>
        /// offset and length choose the slice of data drawn into rect.
        /// </summary>
        void DrawByteArray(in Rectangle rect, byte[] data, int offset, int length);
    
        // RFB-specific:
        void SetCursor(Rectangle rectangle, byte[] data);
        void SetRemoteCursorPosition(Point position);
        void LocalCursorEvent(byte mask, Point position);
        void SetFrameBufferSize(Size size);
        void CopyRect(Rectangle srcRect, Rectangle destRect);
        void Notify(Rectangle rect);
        void Refresh(Rectangle rect);
        /// <summary>
        /// Only the first jpegSize bytes of buffer are JPEG data; the array may be longer.
        /// </summary>
        void DrawJpeg(FramebufferUpdateRect rect, byte[] buffer, int jpegSize);
        void SetIgnoreCursorUpdates(bool enable);

        // macro actions
        void Capture();

        /// <summary>
        /// Size the frame buffer was last set to through SetFrameBufferSize.
        /// </summary>
        Size BufferSize { get; }
    }
}
