/*
 * Holds one rectangle's position, size and encoding as read from an update; X, Y, Width and Height
 * forward to the Rectangle, and the encoding stays the unsigned 32-bit wire value.
 */
using System.Drawing;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB
{
    /// <summary>
    /// Header of one rectangle of a FramebufferUpdate message.
    /// </summary>
    internal class FramebufferUpdateRect
    {
        public FramebufferUpdateRect(int x, int y, int width, int height, uint encoding)
        {
            Rectangle = new Rectangle(x, y, width, height);
            Encoding = encoding;
        }

        public Rectangle Rectangle { get; }
        public int X => Rectangle.X;
        public int Y => Rectangle.Y;
        public int Width => Rectangle.Width;
        public int Height => Rectangle.Height;
        public uint Encoding { get; }
    }
}
