/*
 * Turns the core's desktop configuration, frame-buffer size and frame-buffer updates into the
 * bitmap the RemoteDesktop control paints. A new configuration or bare size rebuilds the screen
 * list, keeps the current screen if the new list holds an equal one or else takes the whole frame
 * buffer, then recreates the bitmap at that screen's size and refills it from the core. Updates
 * are clipped to the current screen and copied into the bitmap under _bitmapLock, which painting
 * also holds, so a copy and a paint never interleave. Control changes and events go through OnUi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.Viewer.WinForms.Scaling;

namespace GalreRo.Viewer.WinForms.Data
{
    /// <summary>
    /// Keeps the control's local bitmap of the current remote screen, fed from the core's frame
    /// buffer updates, the screen list from the desktop configuration, and the position strategy
    /// that paints the bitmap scaled or auto-scaled.
    /// </summary>
    internal class ScreenConfigurator
    {
        private readonly RemoteDesktop _remoteDesktop;
        private readonly ISdkLogger _localLogger;
        /// <summary>
        /// Guards _bitmap in CopyToBitmap, PaintEventHandler, RecreateBitmap and
        /// ClearRemoteDesktopBitmap; OnAcceptCore applies configurations through Task.Run, so these
        /// can run off the UI thread.
        /// </summary>
        private readonly object _bitmapLock = new object();
        /// <summary>
        /// Null when the current screen is empty or after ClearRemoteDesktopBitmap; otherwise
        /// exactly the current screen's size, 32 bits per pixel.
        /// </summary>
        private Bitmap _bitmap;
        private IViewerCore _core;
        /// <summary>
        /// The last configuration applied; an incoming one equal to it causes no rebuild.
        /// </summary>
        private DesktopConfiguration _desktopConfiguration;
        /// <summary>
        /// Set by ClearRemoteDesktopBitmap; an unchanged configuration or size arriving while it is
        /// set rebuilds the bitmap through RecoverUi.
        /// </summary>
        private bool _uiCleared;

        public ScreenConfigurator(RemoteDesktop remoteDesktop, ILoggerFactory loggersConnector)
        {
            _remoteDesktop = remoteDesktop;
            _localLogger = loggersConnector.CreateLocalLogger(nameof(ScreenConfigurator));
            PositionStrategy = new ClippedPositionStrategy(remoteDesktop);
        }

        public event EventHandler<RemoteScreen> CurrentRemoteScreenChanged;
        public event EventHandler<List<RemoteScreen>> RemoteScreensChanged;

        public IPositionStrategy PositionStrategy { get; private set; }

        public RemoteScreen CurrentRemoteScreen { get; private set; } = new RemoteScreen();

        /// <summary>
        /// Every list assigned here comes from CreateScreenList or this initializer and so has at
        /// least one entry, which keeps RemoteScreens[0] in SelectRemoteScreen valid.
        /// </summary>
        public List<RemoteScreen> RemoteScreens { get; private set; } = new List<RemoteScreen> { new RemoteScreen() };

        private Rectangle ScreenRectangle => CurrentRemoteScreen?.Rectangle ?? Rectangle.Empty;

        public void UpdateScale()
        {
            PositionStrategy.SetScale(_remoteDesktop.Scale);
            UpdateLayout();
        }

        public void SetAutoScale(bool autoScale)
        {
            // The new strategy object is given the current screen rectangle and scale before the
            // layout is redone, since the previous strategy's settings are not carried over.
            PositionStrategy = autoScale ? new AutoScalePositionStrategy(_remoteDesktop) : (IPositionStrategy)new ClippedPositionStrategy(_remoteDesktop);
            PositionStrategy.SetScreenRectangle(ScreenRectangle);
            PositionStrategy.SetScale(_remoteDesktop.Scale);
            UpdateLayout();
        }

        /// <summary>
        /// Scrolling follows the strategy: the scaled screen's size with a fixed scale, none when
        /// auto-scaled.
        /// </summary>
        private void UpdateLayout()
        {
            OnUi(() =>
            {
                // Setting the minimum size turns scrolling on, so it goes first.
                _remoteDesktop.AutoScrollMinSize = PositionStrategy.IsAutoScroll && !ScreenRectangle.IsEmpty ? PositionStrategy.MinSize : Size.Empty;
                _remoteDesktop.AutoScroll = PositionStrategy.IsAutoScroll;
                _remoteDesktop.Invalidate();
            });
        }

        public void SelectRemoteScreen(RemoteScreen newScreen = null)
        {
            _localLogger.Debug($"Select {nameof(RemoteScreen)}: {newScreen}");
            // With no argument the first entry, the whole frame buffer, is chosen; otherwise the
            // match is by Equals, so an equal but distinct RemoteScreen is accepted and the stored
            // instance is used.
            var found = newScreen == null ? RemoteScreens[0] : RemoteScreens.FirstOrDefault(screen => Equals(screen, newScreen));
            if (found == null)
            {
                _localLogger.Debug($"Requested {nameof(RemoteScreen)} not found: {newScreen}");
                return;
            }
            UpdateCurrentRemoteScreen(found);
        }

        public void OnAcceptCore(IViewerCore core)
        {
            // Kept so RecreateBitmap can later reserve this core's frame buffer to refill the
            // bitmap.
            _core = core;
            var configuration = core.DesktopConfiguration;
            // The configuration, or without one the frame-buffer size, is applied on a pool
            // thread; a full refresh is then requested whether or not that step failed, and
            // refresh errors are only logged.
            Task.Run(() =>
            {
                if (configuration != null)
                    OnRemoteDesktopConfigurationChanged(configuration);
                else
                    OnFrameBufferSizeChanged(core.FrameBufferSize);
            }).ContinueWith(_ =>
            {
                try
                {
                    // Blocking on the async call keeps its exception inside this try so it can be
                    // logged.
                    core.RefreshFrameBufferAsync().GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    _localLogger.Debug($"error in {nameof(core.RefreshFrameBufferAsync)}", e);
                }
            });
        }

        public void OnRemoteDesktopConfigurationChanged(DesktopConfiguration desktopConfiguration)
        {
            _localLogger.Debug($"{nameof(OnRemoteDesktopConfigurationChanged)}: {desktopConfiguration}");
            // The argument must not be null, as Equals is called on it; an unchanged configuration
            // only restores the bitmap if ClearRemoteDesktopBitmap emptied it.
            if (desktopConfiguration.Equals(_desktopConfiguration))
            {
                if (_uiCleared)
                    RecoverUi();
                return;
            }
            SetDesktopConfiguration(desktopConfiguration);
        }

        /// <summary>
        /// A size without a screen layout is taken as a configuration of that size.
        /// </summary>
        public void OnFrameBufferSizeChanged(Size size)
        {
            _localLogger.Debug($"{nameof(OnFrameBufferSizeChanged)}: {size}");
            // Only the size is compared, so a size equal to the current configuration's keeps its
            // screen layout: with two screens on a 3840x1080 buffer, another 3840x1080 report
            // changes nothing.
            if (_desktopConfiguration?.FrameBufferSize is { } frameBufferSize && frameBufferSize.Equals(size))
            {
                if (_uiCleared)
                    RecoverUi();
                return;
            }
            // A different size becomes a new configuration built from the size alone.
            SetDesktopConfiguration(new DesktopConfiguration(size));
        }

        /// <summary>
        /// Copies the updated part of the current screen from the core's frame buffer into the
        /// bitmap and repaints it.
        /// </summary>
        public void OnFrameBufferUpdated(FrameBufferUpdatedEventArgs args)
        {
            // Example: with the current screen at (1920,0,1280,1024), an update at
            // (1900,10,100,20) becomes (1920,10,80,20); an update lying wholly on another screen
            // is empty and ignored.
            var update = Rectangle.Intersect(args.UpdatedRectangle, ScreenRectangle);
            if (update.IsEmpty)
                return;
            // The copy runs in the provider's Reserve callback with the frame buffer; the repaint
            // covers the update as the strategy places it in the control.
            args.FramebufferProvider.Reserve(fb => CopyToBitmap(fb, update));
            OnUi(() => _remoteDesktop.Invalidate(PositionStrategy.GetUpdateRectange(update)));
        }

        private void CopyToBitmap(FrameBuffer fb, Rectangle update)
        {
            lock (_bitmapLock)
            {
                var screen = ScreenRectangle;
                // The size check keeps every row offset computed below inside the frame buffer for
                // the whole screen rectangle.
                if (_bitmap == null || fb.Width < screen.Right || fb.Height < screen.Bottom)
                    return;
                update.Intersect(screen);
                // Converts to bitmap coordinates: with the screen at (1920,0), remote point
                // (1930,5) is bitmap pixel (10,5).
                var local = new Rectangle(update.X - screen.X, update.Y - screen.Y, update.Width, update.Height);
                local.Intersect(new Rectangle(Point.Empty, _bitmap.Size));
                if (local.IsEmpty)
                    return;
                // The whole bitmap is locked: Mono's libgdiplus writes a locked part back at the
                // bitmap's corner as well.
                var bits = _bitmap.LockBits(new Rectangle(Point.Empty, _bitmap.Size), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
                try
                {
                    // Each row moves Width*4 bytes, 4 per pixel on both sides; with fb.Stride 7680
                    // and an update at (1920,10), the first source row starts at byte
                    // 10*7680+1920*4 = 84480.
                    for (var row = 0; row < local.Height; row++)
                        Marshal.Copy(fb.Buffer, (update.Y + row) * fb.Stride + update.X * 4, bits.Scan0 + (local.Y + row) * bits.Stride + local.X * 4, local.Width * 4);
                }
                finally
                {
                    _bitmap.UnlockBits(bits);
                }
            }
        }

        public void PaintEventHandler(PaintEventArgs e)
        {
            lock (_bitmapLock)
            {
                // The control paints opaquely, so what lies around the screen is filled here.
                var screen = _bitmap == null ? Rectangle.Empty : PositionStrategy.GetScreenRectangle();
                using (var around = new Region(e.ClipRectangle))
                using (var background = new SolidBrush(_remoteDesktop.BackColor))
                {
                    // Excluding the screen leaves only the margin, so the bitmap area is not
                    // filled first; with no bitmap the excluded rectangle is empty and the whole
                    // clip area gets the background.
                    around.Exclude(screen);
                    e.Graphics.FillRegion(background, around);
                }
                if (_bitmap != null)
                    e.Graphics.DrawImage(_bitmap, screen);
            }
        }

        private void SetDesktopConfiguration(DesktopConfiguration desktopConfiguration)
        {
            if (_desktopConfiguration != null && _desktopConfiguration.Equals(desktopConfiguration))
                return;
            _desktopConfiguration = desktopConfiguration;
            var screens = CreateScreenList(desktopConfiguration);
            // Passing true rebuilds and refills the bitmap even when the selected screen is equal
            // to the current one, since the configuration behind it has changed.
            UpdateCurrentRemoteScreen(screens.FirstOrDefault(screen => Equals(screen, CurrentRemoteScreen)) ?? screens[0], true);
            // Listeners hear of a new list only when its contents differ by
            // RemoteScreen.ScreenListEquals.
            if (!RemoteScreen.ScreenListEquals(RemoteScreens, screens))
            {
                RemoteScreens = screens;
                // The captured list is passed, so a later replacement of RemoteScreens does not
                // change what this event carries.
                OnUi(() => RemoteScreensChanged?.Invoke(this, screens));
            }
        }

        /// <summary>
        /// The whole frame buffer first, then each screen when there are several.
        /// </summary>
        private List<RemoteScreen> CreateScreenList(DesktopConfiguration desktopConfiguration)
        {
            if (desktopConfiguration == null)
                return new List<RemoteScreen> { new RemoteScreen() };
            // Index 0 is always the whole frame buffer from the origin, which
            // SelectRemoteScreen(null) and the fallback in SetDesktopConfiguration rely on.
            var result = new List<RemoteScreen> { new RemoteScreen(new Rectangle(Point.Empty, desktopConfiguration.FrameBufferSize)) };
            // A single screen adds no entry; with two 1920x1080 screens side by side the list is
            // the 3840x1080 whole followed by both.
            if (desktopConfiguration.Screens is { Count: > 1 })
                result.AddRange(desktopConfiguration.Screens);
            return result;
        }

        /// <summary>
        /// Makes the bitmap the screen's size and fills it from the frame buffer as it is now.
        /// </summary>
        private void UpdateCurrentRemoteScreen(RemoteScreen screen, bool sizeChanged = false)
        {
            // Without sizeChanged an equal screen is a no-op; with it the bitmap and layout are
            // rebuilt, but CurrentRemoteScreenChanged fires only when the screen really differs.
            if (!sizeChanged && Equals(CurrentRemoteScreen, screen))
                return;
            var changed = !Equals(CurrentRemoteScreen, screen);
            // Assigned first because RecreateBitmap and UpdateLayout read it through
            // ScreenRectangle.
            CurrentRemoteScreen = screen;
            PositionStrategy.SetScreenRectangle(screen.Rectangle);
            RecreateBitmap();
            UpdateLayout();
            if (changed)
                OnUi(() => CurrentRemoteScreenChanged?.Invoke(this, screen));
        }

        private void RecreateBitmap()
        {
            lock (_bitmapLock)
            {
                _bitmap?.Dispose();
                // Replacing under the lock keeps paint from drawing a disposed bitmap; the new
                // bitmap is blank until the reservation below fills it.
                _bitmap = ScreenRectangle.IsEmpty ? null : new Bitmap(ScreenRectangle.Width, ScreenRectangle.Height, PixelFormat.Format32bppRgb);
                _uiCleared = false;
            }
            // Requested after the lock is released, and the callback takes the lock itself; with
            // no core, as before OnAcceptCore or after ResetState, the bitmap stays blank.
            _core?.ReserveFramebuffer(ScreenRectangle, fb => CopyToBitmap(fb, ScreenRectangle));
        }

        private void RecoverUi()
        {
            _localLogger.Debug("Recover UI after cleaning");
            RecreateBitmap();
            UpdateLayout();
        }

        public void ClearRemoteDesktopBitmap()
        {
            lock (_bitmapLock)
            {
                _bitmap?.Dispose();
                // The flag lets the next unchanged configuration or size bring the bitmap back.
                _bitmap = null;
                _uiCleared = true;
            }
            OnUi(() => _remoteDesktop.Invalidate());
        }

        public void ResetState()
        {
            _localLogger.Info("Reset state");
            // Forgetting the core and configuration makes the next configuration apply in full;
            // the screen becomes empty, leaving no bitmap, and the list returns to one empty entry
            // without raising RemoteScreensChanged.
            _core = null;
            _uiCleared = false;
            _desktopConfiguration = null;
            UpdateCurrentRemoteScreen(new RemoteScreen(), true);
            RemoteScreens = CreateScreenList(null);
        }

        private void OnUi(Action action)
        {
            // Before the handle exists BeginInvoke cannot be used, so the action runs on the
            // calling thread; on the UI thread it runs at once, otherwise it is posted and this
            // returns without waiting.
            if (!_remoteDesktop.IsHandleCreated)
                action();
            else if (_remoteDesktop.InvokeRequired)
                _remoteDesktop.BeginInvoke(action);
            else
                action();
        }
    }
}
