/*
 * Adapts IBitmapBuffer pixel copies to WPF by converting between WPF Int32Rect and System.Drawing
 * Rectangle field by field, in both directions.
 */
using System.Drawing;
using System.Windows;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Extensions
{
    static class BitmapBufferExtension
    {
        internal static void CopyPixels(this IBitmapBuffer me, System.Windows.Int32Rect wpfRectangle, nint frameBuffer)
        {
            // X, Y, Width and Height carry over unchanged, so Int32Rect(10, 20, 30, 40) becomes
            // Rectangle(10, 20, 30, 40).
            Rectangle rectangle = new Rectangle(wpfRectangle.X, wpfRectangle.Y, wpfRectangle.Width, wpfRectangle.Height);

            me.CopyPixels(rectangle, frameBuffer);
        }

        internal static System.Windows.Int32Rect CopyPixels(this IBitmapBuffer me, nint destFrameBuffer)
        {
            Rectangle rectangle = me.CopyPixels(destFrameBuffer);
            // Converts the rectangle reported by the buffer back to Int32Rect for WPF callers.
            return new Int32Rect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }
    }
}
