/*
 * Keeps a RemoteDesktopControl's selectable remote screens, current screen and desktop bitmap in
 * step with the remote desktop layout. Layout changes arrive through OnAcceptCore,
 * OnRemoteDesktopConfigurationChanged or OnFrameBufferSizeChanged and become a
 * DesktopConfiguration. That configuration is turned into a screen list whose first entry covers
 * the whole frame buffer. The chosen screen and the list are written to the control on its
 * dispatcher. Change callbacks registered in the constructor copy them back into the fields and
 * resize the bitmap, scaled size and mouse area; Dispose removes those callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Logging;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Data;

internal class ScreenConfigurator : IDisposable
{
    private readonly RemoteDesktopControl _rdc;
    private List<RemoteScreen> _rdcRemoteScreens;
    private RemoteScreen _rdcCurrentRemoteScreen;
    private DesktopConfiguration _desktopConfiguration;
    private readonly ISdkLogger _localLogger;
    /// <summary>
    /// Set by ClearRdcDesktopBitmap. When the same layout arrives again no property changes fire,
    /// so this flag makes the handlers rebuild the bitmap through RecoverUi.
    /// </summary>
    private bool _rdcUiCleared;

    public ScreenConfigurator(RemoteDesktopControl rdc, ILoggerFactory loggersConnector)
    {
        _rdc = rdc;
        _localLogger = loggersConnector.CreateLocalLogger(nameof(ScreenConfigurator));

        _rdcRemoteScreens = _rdc.RemoteScreens;
        _rdcCurrentRemoteScreen = _rdc.CurrentRemoteScreen;
        DependencyPropertyDescriptor.FromProperty(RemoteDesktopControl.CurrentRemoteScreenProperty,
            typeof(RemoteDesktopControl)).AddValueChanged(_rdc, CurrentScreenChangedHandler);
        DependencyPropertyDescriptor.FromProperty(RemoteDesktopControl.RemoteScreensProperty,
            typeof(RemoteDesktopControl)).AddValueChanged(_rdc, RemoteScreensChangedHandler);
    }

    public void Dispose()
    {
        DependencyPropertyDescriptor.FromProperty(RemoteDesktopControl.CurrentRemoteScreenProperty,
            typeof(RemoteDesktopControl)).RemoveValueChanged(_rdc, CurrentScreenChangedHandler);
        DependencyPropertyDescriptor.FromProperty(RemoteDesktopControl.RemoteScreensProperty,
            typeof(RemoteDesktopControl)).RemoveValueChanged(_rdc, RemoteScreensChangedHandler);

        _rdcRemoteScreens.Clear();
        _rdcCurrentRemoteScreen = null;
        _desktopConfiguration = null;
    }

    public Action CurrentScreenSizeChanged;

    private void CurrentScreenChangedHandler(object sender, EventArgs e)
    {
        if (sender == null) return;
        var rdc = (RemoteDesktopControl)sender;
        // Outside the constructor and Dispose, this is the only place the field follows a new
        // screen; UpdateRdcCurrentRemoteScreen just sets the control property and relies on this
        // callback.
        _rdcCurrentRemoteScreen = rdc.CurrentRemoteScreen;
        UpdateRdcUi(_rdcCurrentRemoteScreen.Rectangle);
        CurrentScreenSizeChanged?.Invoke();
    }

    private void RemoteScreensChangedHandler(object sender, EventArgs e)
    {
        if (sender == null) return;
        var rdc = (RemoteDesktopControl)sender;
        _rdcRemoteScreens = rdc.RemoteScreens;
    }

    private DesktopConfiguration DesktopConfiguration
    {
        get => _desktopConfiguration;
        set
        {
            // An equal value is ignored, so repeated notifications cause no screen-list rebuild.
            // Nothing is skipped while the current value is null, so ResetState rebuilds the list
            // even when the state is already reset.
            if (_desktopConfiguration != null && _desktopConfiguration.Equals(value)) return;
            _desktopConfiguration = value;
            UpdateConfiguratorState(DesktopConfiguration);
        }
    }

    public void SelectRemoteScreen(RemoteScreen newScreen = null)
    {
        _localLogger.Debug($"Select {nameof(RemoteScreen)}: {newScreen}");

        if (newScreen == null)
        {
            UpdateRdcCurrentRemoteScreen(_rdcRemoteScreens[0]);
            return;
        }

        var foundRemoteScreen = _rdcRemoteScreens.FirstOrDefault(remoteScreen => Equals(remoteScreen, newScreen));
        if (foundRemoteScreen != null)
        {
            UpdateRdcCurrentRemoteScreen(foundRemoteScreen);
            return;
        }

        _localLogger.Debug($"Requested {nameof(RemoteScreen)} not found: {newScreen}");
    }

    public void ChangeScaledSize()
    {
        // Scale is a percentage: at 150 with a 1280x1024 screen the control gets 1920x1536.
        double scale = _rdc.Scale / 100.0;
        _rdc.ScaledWidth = scale * _rdc.CurrentRemoteScreen.Rectangle.Width;
        _rdc.ScaledHeight = scale * _rdc.CurrentRemoteScreen.Rectangle.Height;
    }

    public void OnAcceptCore(IViewerCore core)
    {
        if (core.DesktopConfiguration != null)
        {
            _localLogger.Debug("Get DesktopConfiguration on accepting core");
            // The layout update runs on a thread pool thread, which is why the control is only
            // touched through Dispatcher.Invoke. The continuation then asks the core to refresh
            // the frame buffer whether or not the update succeeded, and refresh errors are only
            // logged.
            Task.Run(() => OnRemoteDesktopConfigurationChanged(core.DesktopConfiguration))
                .ContinueWith(_ =>
                {
                    try
                    {
                        core.RefreshFrameBufferAsync().GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        _localLogger.Debug($"error in {nameof(core.RefreshFrameBufferAsync)}", e);
                    }
                });
        }
        else
        {
            _localLogger.Debug("Get FrameBufferSize on accepting core");
            Task.Run(() => OnFrameBufferSizeChanged(core.FrameBufferSize))
                .ContinueWith(_ =>
                {
                    try
                    {
                        core.RefreshFrameBufferAsync().GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        _localLogger.Debug($"error in {nameof(core.RefreshFrameBufferAsync)}", e);
                    }
                });
        }
    }

    public void OnRemoteDesktopConfigurationChanged(DesktopConfiguration desktopConfiguration)
    {
        _localLogger.Debug($"{nameof(OnRemoteDesktopConfigurationChanged)}: {desktopConfiguration}. " +
                           $"Current configuration: {DesktopConfiguration}");
        // An unchanged layout causes no rebuild, but a bitmap cleared by ClearRdcDesktopBitmap
        // still has to be recreated.
        if (desktopConfiguration.Equals(DesktopConfiguration))
        {
            if (_rdcUiCleared)
            {
                RecoverUi();
            }

            return;
        }

        DesktopConfiguration = desktopConfiguration;
    }

    private void RecoverUi()
    {
        _rdcUiCleared = false;
        _localLogger.Debug($"Recover UI after cleaning");

        _rdc.Dispatcher.Invoke(() =>
        {
            if (_rdcCurrentRemoteScreen != null)
            {
                UpdateRdcUi(_rdcCurrentRemoteScreen.Rectangle);
            }
        });
    }

    public void OnFrameBufferSizeChanged(Size size)
    {
        _localLogger.Debug($"{nameof(OnRemoteDesktopConfigurationChanged)}: {size}. " +
                           $"Current configuration: {DesktopConfiguration}");

        // Only the frame buffer size is compared, so a layout with the same size but different
        // screens also counts as unchanged here.
        if (DesktopConfiguration?.FrameBufferSize is { } frameBufferSize &&
            frameBufferSize.Equals(size))
        {
            if (_rdcUiCleared)
            {
                RecoverUi();
            }

            return;
        }

        DesktopConfiguration = new DesktopConfiguration(size);
    }

    private void UpdateConfiguratorState(DesktopConfiguration desktopConfiguration)
    {
        _localLogger.Debug($"Update {nameof(ScreenConfigurator)}. DesktopConfiguration: {desktopConfiguration}");

        var foundRemoteScreenList = CreateScreenList(desktopConfiguration);
        var foundNewRdcCurrentRemoteScreen =
            foundRemoteScreenList.FirstOrDefault(screen => Equals(screen, _rdcCurrentRemoteScreen));
        // The user's screen is kept if an equal one exists in the new list; otherwise the first
        // entry is used. CreateScreenList never returns an empty list, so index 0 is always
        // present.
        UpdateRdcCurrentRemoteScreen(foundNewRdcCurrentRemoteScreen ?? foundRemoteScreenList[0]);
        UpdateRdcRemoteScreens(foundRemoteScreenList);
    }

    private List<RemoteScreen> CreateScreenList(DesktopConfiguration desktopConfiguration)
    {
        if (desktopConfiguration == null)
        {
            return new List<RemoteScreen> { new RemoteScreen() };
        }

        var frameBufferSize = desktopConfiguration.FrameBufferSize;
        var remoteScreensList = desktopConfiguration.Screens;
        var result = new List<RemoteScreen>
        {
            new RemoteScreen(new Rectangle(new Point(0, 0), frameBufferSize))
        };

        // Individual screens are added only when there are two or more, since an empty list adds
        // nothing either way. Two monitors give three entries with the whole frame buffer first,
        // while a single screen or a null list leaves just that first entry.
        if (remoteScreensList is { Count: not 1 })
        {
            _localLogger.Debug($"{nameof(RemoteScreen)}s: {string.Join("; ", remoteScreensList)}");
            result.AddRange(remoteScreensList);
        }

        return result;
    }

    private void UpdateRdcUi(Rectangle rectangle)
    {
        UpdateUiBitmap(rectangle);
        _rdc.UpdateScaledSize();
        _rdc.MouseController.SetSize(rectangle);
    }

    private void UpdateUiBitmap(Rectangle rectangle)
    {
        if (rectangle == Rectangle.Empty)
        {
            // An empty rectangle drops the bitmap; freezing it first makes the old image read-only
            // for anything still holding it.
            _rdc.DesktopBitmapSource?.Freeze();
            _rdc.DesktopBitmapSource = null;
            return;
        }

        if (_rdc.DesktopBitmapSource == null)
        {
            _rdc.DesktopBitmapSource = new WriteableBitmap(rectangle.Width,
                rectangle.Height, 96.0, 96.0, System.Windows.Media.PixelFormats.Bgr32, null);
            return;
        }

        // A new Bgr32 bitmap at 96 dpi is made only when the size differs. At 96 dpi the bitmap's
        // Width and Height equal its pixel size, so a 1920x1080 bitmap compared with a 1920x1080
        // rectangle is kept.
        if (Math.Abs(_rdc.DesktopBitmapSource.Width - rectangle.Width) >= double.Epsilon ||
            Math.Abs(_rdc.DesktopBitmapSource.Height - rectangle.Height) >= double.Epsilon)
        {
            _rdc.DesktopBitmapSource = new WriteableBitmap(rectangle.Width,
                rectangle.Height, 96.0, 96.0, System.Windows.Media.PixelFormats.Bgr32, null);
        }
    }

    private void UpdateRdcCurrentRemoteScreen(RemoteScreen newRdcCurrentRemoteScreen)
    {
        if (Equals(_rdcCurrentRemoteScreen, newRdcCurrentRemoteScreen)) return;

        // Dispatcher.Invoke blocks until the UI thread has set the property, so the change
        // callbacks have run before this method returns.
        _rdc.Dispatcher.Invoke(() => { _rdc.CurrentRemoteScreen = newRdcCurrentRemoteScreen; });
    }

    private void UpdateRdcRemoteScreens(List<RemoteScreen> newRdcRemoteScreens)
    {
        if (RemoteScreen.ScreenListEquals(_rdcRemoteScreens, newRdcRemoteScreens)) return;

        _rdc.Dispatcher.Invoke(() => { _rdc.RemoteScreens = newRdcRemoteScreens; });
    }

    public void ClearRdcDesktopBitmap()
    {
        UpdateUiBitmap(Rectangle.Empty);
        _rdcUiCleared = true;
    }

    public void ResetState()
    {
        _localLogger.Info($"Reset state");
        _rdcUiCleared = false;
        // Goes through the property setter, so the control's screen list becomes a single default
        // screen.
        DesktopConfiguration = null;
    }
}
