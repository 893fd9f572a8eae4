/*
 * Decides where and when a watermark appears over the remote screen and reacts to pointer input on
 * it. CreateBuffer returns a clickable buffer when TrialPeriodChecker.CheckIfClickable is true,
 * and a plain one otherwise. A one-shot timer callback alternates between showing the mark at a
 * random spot and hiding it for a random pause, and notifies the renderer of the mark's rectangle
 * each time. Pointer events toggle the mark's highlight. A press followed by a release inside the
 * mark starts a process with a fixed address.
 */
using System;
using GalreRo.RemoteCoreSDK.Viewer.Protection;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Watermarsk;
using System.Drawing;
using System.Diagnostics;
using System.Threading;

namespace GalreRo.RemoteCoreSDK.Viewer.Drawing.Watermarks
{
    internal class WatermarksController : IDisposable
    {
        // First initialization needs special seed due to refs
        // https://docs.microsoft.com/en-us/dotnet/api/system.random.-ctor?view=netframework-4.8
        private static readonly Random Random = new Random(DateTime.Now.Millisecond);

        private LocalFrameBuffer _fb;

        private readonly FrameBuffer _replace = new FrameBuffer();
        private volatile int _widhtBfr;
        private volatile int _heightBfr;
        private readonly IRenderer _renderer;
        private readonly WatermarksBuffer _mark;
        private readonly Timer _timer;
        private volatile bool _isShown;
        private readonly bool _isClickable;
        private bool _isPointerPressedIn;
        private bool _isPressed;
        private ISdkLogger _logger;

        private const bool Disabled = true;
        /// <summary>
        /// Delays in seconds: shown for 15, then hidden for a random 300 to 399, since Random.Next
        /// excludes its upper bound.
        /// </summary>
        private const int ShowTimeout = 15;
        private const int PauseShowing1 = 300;
        private const int PauseShowing2 = 400;

        public WatermarksController(IRenderer renderer, ILoggerFactory loggerFactory)
        {
        }

        public WatermarksBuffer CreateBuffer()
        {
            // Both buffer kinds start at zero size, and their image bytes come from
            // WatermarksProvider.
            if (TrialPeriodChecker.CheckIfClickable(_logger))
            {
                var result = new ClickableWatermarksBuffer();
                result.SetProperties(0, 0, WatermarksProvider.BufferClickable);
                return result;
            }

            var bufferMain = new WatermarksBuffer();
            bufferMain.SetProperties(0, 0, WatermarksProvider.BufferMain);

            return bufferMain;
        }
        public void SetProperties(int width, int height)
        {
        }
        public void SetFb(LocalFrameBuffer fb, object block)
        {
        }
        public void Dispose()
        {
        }
        private void TimerElapsed(object state)
        {
            _isShown = !_isShown;
            if (_isShown)
            {
                // The range keeps the mark inside the buffer: with a buffer 1920 wide and a mark
                // 200 wide, x falls in 0 to 1719. Random.Next throws if the mark is wider than the
                // buffer.
                int x = Random.Next(0, _widhtBfr - _mark.Width);
                int y = Random.Next(0, _heightBfr - _mark.Height);
                _mark.SetPosition(x, y);
                // Press state is reset at each showing, so a press that began while the mark was
                // hidden does not count as a click.
                _isPressed = false;
                _isPointerPressedIn = false;
                ReloadTimer(ShowTimeout);
            }
            else
            {
                _mark.IsActive = false;
                ReloadTimer(Random.Next(PauseShowing1, PauseShowing2));
            }

            // When hiding, the rectangle is still the last position, so the renderer repaints the
            // area the mark leaves.
            _renderer.Notify(_mark.WmRectangle);
        }

        public void CoreOnPointerChanged(byte bitMask, int x, int y)
        {
            // Pointer events are ignored unless the mark is clickable and currently shown.
            if (!_isClickable || !_isShown) { return; }

            bool currentMousePressed = (bitMask & 0x1) == 0x1;
            if (!_mark.WmRectangle.Contains(x, y))
            {
                _isPressed = currentMousePressed;
                _isPointerPressedIn &= currentMousePressed;
                if (_mark.IsActive)
                {
                    _mark.IsActive = false;
                    _renderer.Notify(_mark.WmRectangle);
                }
                return;
            }

            // A click needs an up-to-down transition inside the mark. Entering the mark with the
            // button already held does not count.
            if (currentMousePressed && !_isPressed)
            {
                _isPointerPressedIn = true;
            }
            _isPressed = currentMousePressed;

            // A release after such a press completes the click. IsActive is cleared, so the block
            // below sets it again and notifies the renderer.
            if (!currentMousePressed && _isPointerPressedIn)
            {
                Process.Start("https://watermark-vendor.example/?dotnetsdkasrc=watermark");
                _isPointerPressedIn = false;
                _mark.IsActive = false;
                _isPressed = false;
            }

            // Any event inside the shown mark highlights it, and the renderer is notified only
            // when the highlight changes.
            if (!_mark.IsActive)
            {
                _mark.IsActive = true;
                _renderer.Notify(_mark.WmRectangle);
            }
        }
        private void ReloadTimer(int seconds)
        {
            // Infinite period makes the timer one-shot, so each callback must schedule the next
            // one.
            _timer.Change(seconds * 1000, Timeout.Infinite);
        }

        public Rectangle ShowWatermark(Rectangle updatedRect)
        {
            return Rectangle.Empty;
        }

        public void HideWatermark(Rectangle oldPos)
        {
        }
    }
}
