/*
 * Shared base for the placement strategies. It holds the remote ScreenRectangle, which must be set
 * through SetScreenRectangle before the strategies map coordinates, and provides the rounding
 * conversions between remote and control pixels.
 */
using System;
using System.Drawing;

namespace GalreRo.Viewer.WinForms.Scaling
{
    abstract class PositionStratedgyBase: IPositionStrategy
    {
        protected Rectangle ScreenRectangle;
        protected readonly RemoteDesktop DesktopControl;

        protected PositionStratedgyBase(RemoteDesktop desktopControl)
        {
            DesktopControl = desktopControl;
        }

        public abstract bool IsAutoScroll { get; }
        public abstract Size MinSize { get; }
        public void SetScreenRectangle(Rectangle rectangle)
        {
            ScreenRectangle = rectangle;
        }

        public abstract Rectangle GetScreenRectangle();
        public abstract Rectangle GetUpdateRectange(Rectangle updateRectangle);
        public abstract bool IsInDesktop(int x, int y);
        public abstract Point GetPointerLocation(Point initialLocation);
        public abstract void SetScale(int scale);

        protected Rectangle ClientRectangle
        {
            get { return DesktopControl.ClientRectangle; }
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so ToScaled(3, 0.5) gives 2 and
        /// ToScaled(5, 0.5) also gives 2. ToNormal divides instead, reversing ToScaled up to that
        /// rounding.
        /// </summary>
        protected static int ToScaled(double value, double scaleFactor)
        {
            return Convert.ToInt32(Math.Round(value * scaleFactor));
        }

        protected static int ToNormal(double value, double scaleFactor)
        {
            return Convert.ToInt32(Math.Round(value / scaleFactor));
        }
    }
}
