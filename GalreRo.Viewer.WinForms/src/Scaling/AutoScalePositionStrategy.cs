/*
 * Fits the whole remote screen into the control, keeping its aspect ratio and centering it, so no
 * scrolling is needed and SetScale has no effect. Remote coordinates map to the control by
 * subtracting the ScreenRectangle origin, multiplying by the smaller of the two axis ratios and
 * adding the centering offset. Pointer locations take the reverse path.
 */
using System;
using System.Drawing;

namespace GalreRo.Viewer.WinForms.Scaling
{
    class AutoScalePositionStrategy: PositionStratedgyBase
    {
        public AutoScalePositionStrategy(RemoteDesktop desktopControl) : base(desktopControl)
        {
        }

        public override bool IsAutoScroll
        {
            get { return false; }
        }

        public override Size MinSize
        {
            get { return new Size(100, 100); }
        }

        public override Rectangle GetScreenRectangle()
        {
            return GetScaledRectangle(ClientRectangle);
        }

        /// <summary>
        /// The result is grown by one pixel on every side to cover pixels lost to rounding in
        /// ToScaled.
        /// </summary>
        public override Rectangle GetUpdateRectange(Rectangle updateRectangle)
        {
            var scaledSize = GetScaledSize(ClientRectangle.Size);

            double scaleFactor = GetScaleFactor();
            var update = new Rectangle(
                ToScaled(updateRectangle.X - ScreenRectangle.X,
                         scaleFactor) + (ClientRectangle.Width - scaledSize.Width) / 2,
                ToScaled(updateRectangle.Y - ScreenRectangle.Y,
                         scaleFactor) + (ClientRectangle.Height - scaledSize.Height) / 2,
                ToScaled(updateRectangle.Width, scaleFactor),
                ToScaled(updateRectangle.Height, scaleFactor));
            update.Inflate(1, 1);
            return update;
        }

        public override bool IsInDesktop(int x, int y)
        {
            return GetScaledRectangle(ClientRectangle).Contains(x, y);
        }

        public override Point GetPointerLocation(Point initialLocation)
        {
            return GetScaledMouse(initialLocation);
        }

        public override void SetScale(int scale)
        { }

        private Rectangle GetScaledRectangle(Rectangle rect)
        {
            var scaledSize = GetScaledSize(rect.Size);
            // Centering offsets: for 800x450 in an 800x600 client the rectangle starts at (0, 75).
            return new Rectangle((rect.Width - scaledSize.Width) / 2,
                                 (rect.Height - scaledSize.Height) / 2,
                                 scaledSize.Width, scaledSize.Height);
        }

        /// <summary>
        /// The axis with the smaller ratio decides the size: a 1600x900 screen in an 800x600 client
        /// gives ratios 0.5 and 0.67, so the width limits it and the result is 800x450.
        /// </summary>
        private Size GetScaledSize(Size s)
        {
            var scaleWidth = (double)s.Width / ScreenRectangle.Width;
            var scaleHeight = (double)s.Height / ScreenRectangle.Height;
            if (scaleWidth > scaleHeight) // constrained by Height
            {
                int width = (int)(scaleHeight * ScreenRectangle.Width);
                return new Size(width, s.Height);
            }
            // constrained by Width
            int height = (int)(scaleWidth * ScreenRectangle.Height);
            return new Size(s.Width, height);
        }

        private double GetScaleFactor()
        {
            double scaleFactorWidth = (double)ClientRectangle.Width / ScreenRectangle.Width;
            double scaleFactorHeight = (double)ClientRectangle.Height / ScreenRectangle.Height;
            return Math.Min(scaleFactorWidth, scaleFactorHeight);
        }

        /// <summary>
        /// Reverses the drawing transform: with the 800x450 example and factor 0.5, client point
        /// (400, 300) becomes (400, 225) after the offset is removed, then (800, 450) plus the
        /// ScreenRectangle origin.
        /// </summary>
        private Point GetScaledMouse(Point src)
        {
            var scaledSize = GetScaledSize(ClientRectangle.Size);
            int x = src.X - (ClientRectangle.Width - scaledSize.Width) / 2;
            int y = src.Y - (ClientRectangle.Height - scaledSize.Height) / 2;
            double scaleFactor = GetScaleFactor();
            int normX = ToNormal(x, scaleFactor);
            int normY = ToNormal(y, scaleFactor);
            return new Point(normX + ScreenRectangle.X, normY + ScreenRectangle.Y);
        }

    }
}
