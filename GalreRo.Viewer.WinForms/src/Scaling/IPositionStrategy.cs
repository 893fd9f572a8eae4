using System.Drawing;

namespace GalreRo.Viewer.WinForms.Scaling
{
    /// <summary>
    /// Places the current remote screen in the control: where it is painted, where an update
    /// lands, and which remote point a pointer position is.
    /// </summary>
    interface IPositionStrategy
    {
        bool IsAutoScroll { get; }
        Size MinSize { get; }
        void SetScreenRectangle(Rectangle rectangle);
        Rectangle GetScreenRectangle();
        Rectangle GetUpdateRectange(Rectangle updateRectangle);
        bool IsInDesktop(int x, int y);
        Point GetPointerLocation(Point initialLocation);
        void SetScale(int scale);
    }
}
