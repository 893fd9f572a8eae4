/*
 * Draws the remote screen at a fixed percentage scale, centering it on any axis where the client
 * is larger and letting the control scroll on any axis where it is smaller. MinSize reports the
 * scaled size, which the control can use as its scroll extent. Each mapping picks, per axis,
 * either the centering shift or the current AutoScrollPosition.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalreRo.Viewer.WinForms.Scaling
{
    class ClippedPositionStrategy : PositionStratedgyBase
    {
        private int _scale;

        /// <summary>
        /// Reads the control's Scale once; later changes must come through SetScale.
        /// </summary>
        public ClippedPositionStrategy(RemoteDesktop remoteDesktop) : base(remoteDesktop)
        {
            SetScale(remoteDesktop.Scale);
        }

        public override bool IsAutoScroll
        {
            get { return true; }
        }

        public override Size MinSize
        {
            get
            {
                // Until a screen rectangle is set, a 100x100 fallback is used.
                return
                    ScreenRectangle.IsEmpty
                        ? new Size(100, 100)
                        : new Size(ScaledWidth, ScaledHeight);
            }
        }

        public override Rectangle GetScreenRectangle()
        {
            var clientSize = DesktopControl.ClientSize;
            var dp = DesktopControl.DisplayRectangle;

            // When the client is narrower, the X origin follows DisplayRectangle, which moves with
            // scrolling.
            int x = IsClientWider ? (clientSize.Width - ScaledWidth) / 2 : dp.X;
            int y = IsClientHeigher ? (clientSize.Height - ScaledHeight) / 2 : dp.Y;
            return new Rectangle(x, y, ScaledWidth, ScaledHeight);
        }

        public override Rectangle GetUpdateRectange(Rectangle updateRectangle)
        {
            double scaleFactor = GetScaleFactor();

            int x = ToScaled(updateRectangle.X - ScreenRectangle.X, scaleFactor);
            int y = ToScaled(updateRectangle.Y - ScreenRectangle.Y, scaleFactor);
            int updateX = IsClientWider ? x + ShiftedX0 : x + DesktopControl.AutoScrollPosition.X;
            int updateY = IsClientHeigher ? y + ShiftedY0 : y + DesktopControl.AutoScrollPosition.Y;
            int updateWidth = ToScaled(updateRectangle.Width, scaleFactor);
            int updateHeight = ToScaled(updateRectangle.Height, scaleFactor);
            var update = new Rectangle(updateX, updateY, updateWidth, updateHeight);
            update.Inflate(1, 1);
            return update;
        }

        public override bool IsInDesktop(int x, int y)
        {
            int transX = IsClientWider ? ShiftedX0 : 0;
            int transY = IsClientHeigher ? ShiftedY0 : 0;
            // Only the visible part counts: width and height are capped at the client size, and on
            // a scrolled axis the area starts at 0.
            int width = ScaledWidth < ClientRectangle.Width
                            ? ScaledWidth
                            : ClientRectangle.Width;
            int height = ScaledHeight < ClientRectangle.Height
                            ? ScaledHeight
                            : ClientRectangle.Height;
            var transScreen = new Rectangle(
                transX, transY, width, height);
            return transScreen.Contains(x, y);
        }

        public override Point GetPointerLocation(Point initialLocation)
        {
            double scaleFactor = GetScaleFactor();
            // AutoScrollPosition is zero or negative once scrolled, so subtracting it adds the
            // scrolled distance. Example: at scale 50, a 1920x1080 screen becomes 960x540. In a
            // 1000x500 client, X is centered with a shift of 20 and Y scrolls, so point (120, 100)
            // with scroll Y at -40 gives (100, 140), then (200, 280) before the origin is added.
            int tmpX = !IsClientWider
                           ? initialLocation.X - DesktopControl.AutoScrollPosition.X
                           : initialLocation.X - ShiftedX0;
            int tmpY = IsClientHeigher
                           ? initialLocation.Y - ShiftedY0
                           : initialLocation.Y - DesktopControl.AutoScrollPosition.Y;
            int normX = ToNormal(tmpX, scaleFactor);
            int normY = ToNormal(tmpY, scaleFactor);
            return new Point(normX + ScreenRectangle.X, normY + ScreenRectangle.Y);
        }

        public override void SetScale(int scale)
        {
            // Clamped to 1 through 400 percent, so 0 or negative values become 1 and 500 becomes
            // 400.
            scale = Math.Min(400, scale);
            scale = Math.Max(1, scale);
            _scale = scale;
        }

        private bool IsClientWider
        {
            get { return ClientRectangle.Width > ScaledWidth; }
        }

        private bool IsClientHeigher
        {
            get { return ClientRectangle.Height > ScaledHeight; }
        }

        private int ShiftedX0
        {
            get { return (ClientRectangle.Width - ScaledWidth) / 2; }
        }

        private int ShiftedY0
        {
            get { return (ClientRectangle.Height - ScaledHeight) / 2; }
        }

        private double GetScaleFactor()
        {
            // The clamped scale is a percentage, so 150 gives a factor of 1.5.
            return _scale / 100.0;
        }

        private int ScaledWidth
        {
            // Convert.ToInt32 rounds to the nearest integer, so a width of 1366 at 150 percent
            // gives 2049.
            get { return Convert.ToInt32(ScreenRectangle.Width * GetScaleFactor()); }
        }

        private int ScaledHeight
        {
            get { return Convert.ToInt32(ScreenRectangle.Height * GetScaleFactor()); }
        }

    }
}
