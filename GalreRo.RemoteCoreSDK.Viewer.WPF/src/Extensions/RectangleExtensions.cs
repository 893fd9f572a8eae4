/*
 * Copies a System.Drawing Rectangle's X, Y, Width and Height unchanged into an Int32Rect.
 */
using System.Drawing;
using System.Windows;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Extensions
{
  internal static class RectangleExtensions
  {
    internal static Int32Rect ToWpfRect(this Rectangle rect)
    {
      return new Int32Rect(
        rect.X,
        rect.Y,
        rect.Width,
        rect.Height
      );
    }
  }
}
