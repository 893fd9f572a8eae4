/*
 * A WPF control that runs a remote desktop session and shows the remote screen. Its dependency
 * properties store their values in _settings and, when a core exists, push them to the current
 * core at once. The control passes itself to CoreManager. StartCore connects a core using
 * ConnectionMode, and OnCoreChanged attaches a new core's events and the keyboard and mouse
 * senders. Core callbacks are marshalled to the UI thread with Dispatcher. Frame buffer updates
 * are copied, under _bufferLock, into a BitmapBuffer sized to the selected remote screen, and from
 * there into DesktopBitmapSource on the UI thread. Clipboard sync is set up only after the control
 * is loaded.
 */
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Exceptions;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Utils;
using GalreRo.RemoteCoreSDK.Viewer.Utils.Extension;
using GalreRo.RemoteCoreSDK.Viewer.WPF.Clipboard;
using GalreRo.RemoteCoreSDK.Viewer.WPF.Data;
using GalreRo.RemoteCoreSDK.Viewer.WPF.Data.FileTransfer;
using GalreRo.RemoteCoreSDK.Viewer.WPF.Dialogs;
using GalreRo.RemoteCoreSDK.Viewer.WPF.Extensions;
using GalreRo.RemoteCoreSDK.Viewer.WPF.Input;
using ErrorEventArgs = GalreRo.RemoteCoreSDK.Viewer.ErrorEventArgs;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF
{
    public enum ControlRenderMode
    {
        CpuSpecific = 0,
        Hardware = 1,
        Software = 2,
        Unchanged = 3,
    }

    public enum CpuManufacturer
    {
        Intel,
        Amd,
        Other,
    }

    /// <summary>
    /// The WPF remote desktop control: the WPF twin of the WinForms RemoteDesktop, run through
    /// CoreManager. Its template (Themes/Generic.xaml) shows DesktopBitmapSource at ScaledWidth x
    /// ScaledHeight in a Border named PART_Desktop, and the conflict prompt of file transfer.
    /// </summary>
    public class RemoteDesktopControl : Control, ICoreConsumer, ICoreObserver, ILoggable
    {
        /// <summary>
        /// Used as Port's default value when the caller sets none.
        /// </summary>
        private const ushort DefaultPort = 5900;

        public static readonly DependencyProperty RemoteHostAddressProperty = Helper.RegisterProperty<string>(nameof(RemoteHostAddress));
        public static readonly DependencyProperty PortProperty = Helper.RegisterProperty(nameof(Port), defaultValue: DefaultPort);
        /// <summary>
        /// The password reaches only _settings.PredefinedPassword; a running core is not told about
        /// the change.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            Helper.RegisterProperty<string>(nameof(Password), (c, v) => c._settings.PredefinedPassword = v);
        public static readonly DependencyProperty ConnectionModeProperty = Helper.RegisterProperty<ConnectionMode>(nameof(ConnectionMode));
        /// <summary>
        /// The callbacks below share one pattern: store the new value in _settings so later cores
        /// start with it, then apply it to CurrentCore if one exists.
        /// </summary>
        public static readonly DependencyProperty AllowCopyRectProperty =
            Helper.RegisterProperty(nameof(AllowCopyRect), (c, v) => { c._settings.IsCopyRectEnabled = v; c.CurrentCore?.AllowCopyRect(v); }, true);
        /// <summary>
        /// AllowJPEG and JpegQualityLevel both call SetJpegQuality, which recomputes the code from
        /// both properties, so either change gives the same result.
        /// </summary>
        public static readonly DependencyProperty AllowJPEGProperty = Helper.RegisterProperty(nameof(AllowJPEG), (c, v) => c.SetJpegQuality(), true);
        public static readonly DependencyProperty JpegQualityLevelProperty =
            Helper.RegisterProperty(nameof(JpegQualityLevel), (c, v) => c.SetJpegQuality(), JpegQualityLevel.JpegLevel6);
        /// <summary>
        /// CustomCompressionLevelEnabled and CustomCompressionLevel both recompute through
        /// SetCompression in the same way.
        /// </summary>
        public static readonly DependencyProperty CustomCompressionLevelEnabledProperty =
            Helper.RegisterProperty<bool>(nameof(CustomCompressionLevelEnabled), (c, v) => c.SetCompression());
        public static readonly DependencyProperty CustomCompressionLevelProperty =
            Helper.RegisterProperty(nameof(CustomCompressionLevel), (c, v) => c.SetCompression(), CompressionLevel.CompressionLevel6);
        public static readonly DependencyProperty PixelFormatProperty =
            Helper.RegisterProperty<BppType>(nameof(PixelFormat), (c, v) => { c._settings.PixelFormat = v; c.CurrentCore?.SetPixelFormatAsync(v); });
        /// <summary>
        /// The property holds a ViewerEncodings value, but settings and core receive it cast to
        /// EncodingTypes.
        /// </summary>
        public static readonly DependencyProperty PreferredEncodingProperty =
            Helper.RegisterProperty(nameof(PreferredEncoding),
                (c, v) => { c._settings.PreferredEncoding = (EncodingTypes)v; c.CurrentCore?.SetPreferredEncoding((EncodingTypes)v); },
                ViewerEncodings.Tight);
        public static readonly DependencyProperty ForceFullUpdateRequestsProperty =
            Helper.RegisterProperty<bool>(nameof(ForceFullUpdateRequests),
                (c, v) => { c._settings.ForceFullUpdate = v; c.CurrentCore?.ForceFullUpdateRequests(v); });
        public static readonly DependencyProperty UpdateRequestsDelayProperty =
            Helper.RegisterProperty<int>(nameof(UpdateRequestsDelay),
                (c, v) => { c._settings.DeferUpdateRequest = v; c.CurrentCore?.DeferUpdateRequests(v); });
        public static readonly DependencyProperty TightSecurityEnabledProperty =
            Helper.RegisterProperty(nameof(TightSecurityEnabled),
                (c, v) => { c._settings.IsTightEnabled = v; c.CurrentCore?.SetTightSecurityEnabled(v); }, true);
        public static readonly DependencyProperty IsSessionSharedProperty =
            Helper.RegisterProperty(nameof(IsSessionShared), (c, v) => c._settings.IsShared = v, true);
        /// <summary>
        /// Auto scale and Scale only recompute ScaledWidth and ScaledHeight; the template draws the
        /// desktop at that size.
        /// </summary>
        public static readonly DependencyProperty IsAutoScaleProperty =
            Helper.RegisterProperty<bool>(nameof(IsAutoScale), (c, v) => c.UpdateScaledSize());
        public static readonly DependencyProperty ScaleProperty = Helper.RegisterProperty(nameof(Scale), (c, v) => c.UpdateScaledSize(), 100);
        public static readonly DependencyProperty ScaledWidthProperty = Helper.RegisterProperty<double>(nameof(ScaledWidth));
        public static readonly DependencyProperty ScaledHeightProperty = Helper.RegisterProperty<double>(nameof(ScaledHeight));
        /// <summary>
        /// One flag blocks both the mouse and the keyboard controllers.
        /// </summary>
        public static readonly DependencyProperty IgnoreInputProperty =
            Helper.RegisterProperty<bool>(nameof(IgnoreInput), (c, v) => { c.MouseController.IsBlocked = v; c._keyboardController.IsBlocked = v; });
        /// <summary>
        /// Stored inverted: PauseUpdates true means RequestUpdates false, in settings and on the
        /// core.
        /// </summary>
        public static readonly DependencyProperty PauseUpdatesProperty =
            Helper.RegisterProperty<bool>(nameof(PauseUpdates),
                (c, v) => { c._settings.RequestUpdates = !v; if (c.CurrentCore != null) c.CurrentCore.RequestUpdates = !v; });
        public static readonly DependencyProperty UseUpdatesCollectingProperty =
            Helper.RegisterProperty(nameof(UseUpdatesCollecting),
                (c, v) => { c._settings.CollectUpdates = v; if (c.CurrentCore != null) c.CurrentCore.UseUpdatesCollecting = v; }, true);
        public static readonly DependencyProperty UpdatesFlushingTimeoutProperty =
            Helper.RegisterProperty(nameof(UpdatesFlushingTimeout),
                (c, v) => { c._settings.UpdatesFlushingTimeout = v; if (c.CurrentCore != null) c.CurrentCore.UpdatesFlushingTimeout = v; }, 100);
        public static readonly DependencyProperty DesktopConfigurationEnabledProperty =
            Helper.RegisterProperty(nameof(DesktopConfigurationEnabled), (c, v) => c._settings.DesktopConfigurationEnabled = v, true);
        public static readonly DependencyProperty CursorTrackingModeProperty =
            Helper.RegisterProperty<CursorTrackingMode>(nameof(CursorTrackingMode),
                (c, v) => { c._settings.CursorMode = v; c.CurrentCore?.SetCursorTrackingMode(v); });
        public static readonly DependencyProperty ClipboardEnabledProperty =
            Helper.RegisterProperty<bool>(nameof(ClipboardEnabled), (c, v) => c.UpdateClipboard());
        public static readonly DependencyProperty ConnectionCheckIntervalProperty =
            Helper.RegisterProperty<int>(nameof(ConnectionCheckInterval),
                (c, v) => { c._settings.ConnectionCheckInterval = v; if (c.CurrentCore != null) c.CurrentCore.ConnectionCheckInterval = v; });
        public static readonly DependencyProperty AllowedPingTimeoutProperty =
            Helper.RegisterProperty(nameof(AllowedPingTimeout),
                (c, v) => { c._settings.AllowedPingTimeout = v; if (c.CurrentCore != null) c.CurrentCore.AllowedPingTimeout = v; }, 100);
        /// <summary>
        /// Goes to the CoreManager rather than to _settings.
        /// </summary>
        public static readonly DependencyProperty AutoReconnectProperty =
            Helper.RegisterProperty<AutoReconnectMode>(nameof(AutoReconnect), (c, v) => c._coreManager.AutoReconnectMode = v);
        public static readonly DependencyProperty SuppressDefaultHandlersProperty = Helper.RegisterProperty<bool>(nameof(SuppressDefaultHandlers));
        public static readonly DependencyProperty FileTransferLocalPathProperty =
            Helper.RegisterProperty(nameof(FileTransferLocalPath), defaultValue: "/");
        public static readonly DependencyProperty FileTransferRemotePathProperty =
            Helper.RegisterProperty(nameof(FileTransferRemotePath), defaultValue: "/");
        public static readonly DependencyProperty CurrentRemoteScreenProperty =
            Helper.RegisterProperty(nameof(CurrentRemoteScreen), defaultValue: new RemoteScreen());
        public static readonly DependencyProperty RemoteScreensProperty =
            Helper.RegisterProperty(nameof(RemoteScreens), defaultValue: new List<RemoteScreen> { new RemoteScreen() });
        public static readonly DependencyProperty DesktopBitmapSourceProperty = Helper.RegisterProperty<WriteableBitmap>(nameof(DesktopBitmapSource));
        /// <summary>
        /// Read-only to callers; only the file transfer callbacks in the constructor set or clear
        /// it through this key.
        /// </summary>
        private static readonly DependencyPropertyKey ConflictPromptPropertyKey =
            Helper.RegisterPropertyReadOnly<ConflictPromptContext>(nameof(ConflictPrompt));
        public static readonly DependencyProperty ConflictPromptProperty = ConflictPromptPropertyKey.DependencyProperty;
        /// <summary>
        /// Set only through this key, in OnCoreChanged and OnDisconnect, always on the UI thread.
        /// </summary>
        private static readonly DependencyPropertyKey IsConnectedPropertyKey = Helper.RegisterPropertyReadOnly<bool>(nameof(IsConnected));
        public static readonly DependencyProperty IsConnectedProperty = IsConnectedPropertyKey.DependencyProperty;

        private readonly CoreSettings _settings = CoreSettings.Default;
        /// <summary>
        /// The core manager, screen configurator and clipboard source take their loggers from this
        /// connector, so SetLogger reaches all of them.
        /// </summary>
        private readonly LoggersConnector _loggersConnector = new LoggersConnector();
        private readonly ISdkLogger _localLogger;
        private readonly CoreManager _coreManager;
        private readonly KeyboardController _keyboardController = new KeyboardController();
        private readonly List<IViewerCoreExtension> _extensions = new List<IViewerCoreExtension>();
        private readonly FileTransferExtension _fileTransfer = new FileTransferExtension();
        private readonly ScreenConfigurator _screenConfigurator;
        /// <summary>
        /// Guards _bitmapBuffer and _screenPixels, which FrameBufferUpdated writes inside the frame
        /// buffer reservation while ShowBitmapBuffer and CreateBitmapBuffer use them on the UI
        /// thread.
        /// </summary>
        private readonly object _bufferLock = new object();
        private BitmapBuffer _bitmapBuffer;
        /// <summary>
        /// Staging array of the selected screen, 4 bytes per pixel, row after row; it is pinned
        /// while its pixels are written into _bitmapBuffer.
        /// </summary>
        private byte[] _screenPixels = new byte[0];
        /// <summary>
        /// The DesktopBitmapSource that last received a full copy; a different bitmap instance
        /// means a full copy is needed again.
        /// </summary>
        private WriteableBitmap _shownBitmap;
        private ClipboardEventsSource _clipboardEventsSource;
        private ClipboardListener _clipboardListener;
        private ILogger _logger;
        /// <summary>
        /// Set when the password prompt is cancelled, so that the next OnAuthError shows nothing
        /// and clears it.
        /// </summary>
        private bool _authEscaped;
        /// <summary>
        /// The template's PART_Desktop border, which carries the mouse handlers.
        /// </summary>
        private Border _desktop;

        static RemoteDesktopControl()
        {
            // Points the control at its default style in the theme, so the template with
            // PART_Desktop is applied; making it focusable lets it receive key events.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RemoteDesktopControl), new FrameworkPropertyMetadata(typeof(RemoteDesktopControl)));
            FocusableProperty.OverrideMetadata(typeof(RemoteDesktopControl), new FrameworkPropertyMetadata(true));
        }

        public RemoteDesktopControl()
        {
            // Created before the manager and configurator, which take their loggers from the same
            // connector.
            _localLogger = _loggersConnector.CreateLocalLogger(nameof(RemoteDesktopControl));
            _coreManager = new CoreManager(this, _loggersConnector);
            // CoreManager raises StateChanged on its own terms; the event reaches subscribers on
            // the UI thread.
            _coreManager.StateChanged += state => Dispatcher.InvokeAsync(() => StateChanged?.Invoke(this, state));
            _screenConfigurator = new ScreenConfigurator(this, _loggersConnector);
            // A new selected screen size rebuilds the bitmap buffer on the UI thread, where
            // CurrentRemoteScreen can be read.
            _screenConfigurator.CurrentScreenSizeChanged += () => Dispatcher.InvokeAsync(CreateBitmapBuffer);
            _extensions.Add(_fileTransfer);
            // A file conflict is shown by publishing a ConflictPromptContext through the read-only
            // ConflictPrompt property, which the template can bind to.
            _fileTransfer.Core.ResolveFilesConflict = context => Dispatcher.InvokeAsync(() =>
            {
                var prompt = new ConflictPromptContext(context);
                SetValue(ConflictPromptPropertyKey, prompt);
            });
            _fileTransfer.Core.StatusChanged += (s, e) => Dispatcher.InvokeAsync(() =>
            {
                // Once the transfer status returns to Normal, the prompt is removed.
                if (e.NewStatus == FileTransferStatus.Normal)
                    SetValue(ConflictPromptPropertyKey, null);
            });
            Loaded += (s, e) =>
            {
                // The clipboard source needs the loaded control's window, so UpdateClipboard runs
                // here as well as when ClipboardEnabled changes.
                this.SetupGlobalControlSettings(_localLogger);
                UpdateClipboard();
            };
            SizeChanged += (s, e) => UpdateScaledSize();
            PreviewKeyDown += _keyboardController.PreviewKeyDownHandler;
            KeyDown += _keyboardController.KeyDownHandler;
            KeyUp += _keyboardController.KeyUpHandler;
            // Text input is marked handled and sent one character at a time; each send is awaited
            // before the next, so characters keep their order.
            TextInput += async (s, e) =>
            {
                e.Handled = true;
                foreach (var c in e.Text)
                    await _keyboardController.SendCharEventAsync(c);
            };
        }

        public CoreSettings Settings => _settings;

        internal MouseController MouseController { get; } = new MouseController();

        /// <summary>
        /// Same value as Core; the callbacks use this name and check it for null, since no core
        /// exists before a connection or after it ends.
        /// </summary>
        private IViewerCore CurrentCore => _coreManager.Core;

        public IViewerCore Core => _coreManager.Core;

        /// <summary>
        /// The file transfer of the current session, for FileTransferPanel.FileTransferCore.
        /// </summary>
        public IFileTransferCore FileTransferCore => _fileTransfer.Core;

        public string RemoteHostAddress { get => (string)GetValue(RemoteHostAddressProperty); set => SetValue(RemoteHostAddressProperty, value); }
        public ushort Port { get => (ushort)GetValue(PortProperty); set => SetValue(PortProperty, value); }
        public string Password { get => (string)GetValue(PasswordProperty); set => SetValue(PasswordProperty, value); }
        public ConnectionMode ConnectionMode
        {
            get => (ConnectionMode)GetValue(ConnectionModeProperty);
            set => SetValue(ConnectionModeProperty, value);
        }
        public Stream Stream { get; set; }
        public Socket Socket { get; set; }
        public bool AllowCopyRect { get => (bool)GetValue(AllowCopyRectProperty); set => SetValue(AllowCopyRectProperty, value); }
        public bool AllowJPEG { get => (bool)GetValue(AllowJPEGProperty); set => SetValue(AllowJPEGProperty, value); }
        public JpegQualityLevel JpegQualityLevel
        {
            get => (JpegQualityLevel)GetValue(JpegQualityLevelProperty);
            set => SetValue(JpegQualityLevelProperty, value);
        }
        public bool CustomCompressionLevelEnabled
        {
            get => (bool)GetValue(CustomCompressionLevelEnabledProperty);
            set => SetValue(CustomCompressionLevelEnabledProperty, value);
        }
        public CompressionLevel CustomCompressionLevel
        {
            get => (CompressionLevel)GetValue(CustomCompressionLevelProperty);
            set => SetValue(CustomCompressionLevelProperty, value);
        }
        public BppType PixelFormat { get => (BppType)GetValue(PixelFormatProperty); set => SetValue(PixelFormatProperty, value); }
        public ViewerEncodings PreferredEncoding
        {
            get => (ViewerEncodings)GetValue(PreferredEncodingProperty);
            set => SetValue(PreferredEncodingProperty, value);
        }
        public bool ForceFullUpdateRequests
        {
            get => (bool)GetValue(ForceFullUpdateRequestsProperty);
            set => SetValue(ForceFullUpdateRequestsProperty, value);
        }
        public int UpdateRequestsDelay { get => (int)GetValue(UpdateRequestsDelayProperty); set => SetValue(UpdateRequestsDelayProperty, value); }
        public bool TightSecurityEnabled
        {
            get => (bool)GetValue(TightSecurityEnabledProperty);
            set => SetValue(TightSecurityEnabledProperty, value);
        }
        public bool IsSessionShared { get => (bool)GetValue(IsSessionSharedProperty); set => SetValue(IsSessionSharedProperty, value); }
        public bool IsAutoScale { get => (bool)GetValue(IsAutoScaleProperty); set => SetValue(IsAutoScaleProperty, value); }
        public int Scale { get => (int)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public double ScaledWidth { get => (double)GetValue(ScaledWidthProperty); set => SetValue(ScaledWidthProperty, value); }
        public double ScaledHeight { get => (double)GetValue(ScaledHeightProperty); set => SetValue(ScaledHeightProperty, value); }
        public bool IgnoreInput { get => (bool)GetValue(IgnoreInputProperty); set => SetValue(IgnoreInputProperty, value); }
        public bool PauseUpdates { get => (bool)GetValue(PauseUpdatesProperty); set => SetValue(PauseUpdatesProperty, value); }
        public bool UseUpdatesCollecting
        {
            get => (bool)GetValue(UseUpdatesCollectingProperty);
            set => SetValue(UseUpdatesCollectingProperty, value);
        }
        public int UpdatesFlushingTimeout
        {
            get => (int)GetValue(UpdatesFlushingTimeoutProperty);
            set => SetValue(UpdatesFlushingTimeoutProperty, value);
        }
        public bool DesktopConfigurationEnabled
        {
            get => (bool)GetValue(DesktopConfigurationEnabledProperty);
            set => SetValue(DesktopConfigurationEnabledProperty, value);
        }
        public CursorTrackingMode CursorTrackingMode
        {
            get => (CursorTrackingMode)GetValue(CursorTrackingModeProperty);
            set => SetValue(CursorTrackingModeProperty, value);
        }
        public bool ClipboardEnabled { get => (bool)GetValue(ClipboardEnabledProperty); set => SetValue(ClipboardEnabledProperty, value); }
        public int ConnectionCheckInterval
        {
            get => (int)GetValue(ConnectionCheckIntervalProperty);
            set => SetValue(ConnectionCheckIntervalProperty, value);
        }
        public int AllowedPingTimeout { get => (int)GetValue(AllowedPingTimeoutProperty); set => SetValue(AllowedPingTimeoutProperty, value); }
        public AutoReconnectMode AutoReconnect
        {
            get => (AutoReconnectMode)GetValue(AutoReconnectProperty);
            set => SetValue(AutoReconnectProperty, value);
        }
        public bool SuppressDefaultHandlers
        {
            get => (bool)GetValue(SuppressDefaultHandlersProperty);
            set => SetValue(SuppressDefaultHandlersProperty, value);
        }
        public string FileTransferLocalPath
        {
            get => (string)GetValue(FileTransferLocalPathProperty);
            set => SetValue(FileTransferLocalPathProperty, value);
        }
        public string FileTransferRemotePath
        {
            get => (string)GetValue(FileTransferRemotePathProperty);
            set => SetValue(FileTransferRemotePathProperty, value);
        }
        public RemoteScreen CurrentRemoteScreen
        {
            get => (RemoteScreen)GetValue(CurrentRemoteScreenProperty);
            set => SetValue(CurrentRemoteScreenProperty, value);
        }
        public List<RemoteScreen> RemoteScreens
        {
            get => (List<RemoteScreen>)GetValue(RemoteScreensProperty);
            set => SetValue(RemoteScreensProperty, value);
        }
        public WriteableBitmap DesktopBitmapSource
        {
            get => (WriteableBitmap)GetValue(DesktopBitmapSourceProperty);
            set => SetValue(DesktopBitmapSourceProperty, value);
        }
        public ConflictPromptContext ConflictPrompt => (ConflictPromptContext)GetValue(ConflictPromptProperty);
        public bool IsConnected => (bool)GetValue(IsConnectedProperty);
        public bool IsStarted { get; private set; }
        public string RemoteDesktopName { get; private set; }
        public string ProtocolString { get; private set; }
        [Obsolete("All Dispatcher related functionality will be removed in a future major release")]
        public uint? DispatcherHostId { get => _settings.PredefinedDispatcherId; set => _settings.PredefinedDispatcherId = value; }

        public event EventHandler<PasswordRequestedEventArgs> PasswordRequested;
        [Obsolete("All Dispatcher related functionality will be removed in a future major release")]
        public event EventHandler<RequestDispatcherDataEventArgs> DispatcherDataRequested;
        public event EventHandler<RequestTightAuthCapabilityEventArgs> TightAuthCapabilityRequested;
        public event EventHandler<ErrorEventArgs> AuthenticationError;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler Connect;
        public event EventHandler Disconnect;
        public event EventHandler<FrameBufferCapturedEventArgs> Captured;
        public event EventHandler Bell;
        public event EventHandler<CutTextEventArgs> CutText;
        public event EventHandler PingTimeoutExpired;
        public event EventHandler<ServerCursorPositionChangedEventArgs> ServerCursorPositionChanged;
        public event EventHandler<ViewerState> StateChanged;
        public event EventHandler CoreChanged;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // When the template is applied again, the old border's handlers are removed first, so
            // mouse events are not forwarded twice.
            if (_desktop != null)
            {
                _desktop.MouseMove -= MouseController.MouseMoveHandler;
                _desktop.MouseDown -= MouseController.MouseDownHandler;
                _desktop.MouseUp -= MouseController.MouseUpHandler;
                _desktop.MouseWheel -= MouseController.MouseWheelHandler;
                _desktop.MouseEnter -= MouseController.MouseEnterEventHandler;
            }
            // Without a PART_Desktop border in the template, no mouse input is forwarded.
            _desktop = GetTemplateChild("PART_Desktop") as Border;
            if (_desktop == null)
                return;
            _desktop.MouseMove += MouseController.MouseMoveHandler;
            _desktop.MouseDown += MouseController.MouseDownHandler;
            _desktop.MouseUp += MouseController.MouseUpHandler;
            _desktop.MouseWheel += MouseController.MouseWheelHandler;
            _desktop.MouseEnter += MouseController.MouseEnterEventHandler;
            // A click on the desktop area focuses the control, so keyboard input follows.
            _desktop.MouseDown += (s, e) => Focus();
        }

        public void Start()
        {
            // IsStarted is set before the manager starts; the returned task is discarded, so Start
            // returns without waiting for the connection.
            IsStarted = true;
            _ = _coreManager.Start();
        }

        public void Stop()
        {
            _coreManager.Stop();
            // Clears the screen selection state, so the next session starts from a fresh
            // configuration.
            _screenConfigurator.ResetState();
            IsStarted = false;
        }

        public void TryConnect()
        {
            // Reconnecting is tried only in a started, unconnected session with auto-reconnect not
            // Disabled; after Stop or an error, IsStarted is false and nothing happens.
            if (IsStarted && !IsConnected && AutoReconnect != AutoReconnectMode.Disabled)
                _coreManager.TryReconnect();
        }

        public void CaptureScreen() => CurrentCore?.FrameBufferCapture();

        public void SendCad()
        {
            // The key sequence is sent only while the current core reports a connection.
            if (CurrentCore.IsConnected())
                _keyboardController.SendCAD();
        }

        public void SelectRemoteScreen(RemoteScreen screen) => _screenConfigurator.SelectRemoteScreen(screen);

        public void ResetConnectionChecker() => CurrentCore?.ResetConnectionChecker();

        public void RegisterLowLevelHooks()
        {
            try
            {
                // Any failure from the keyboard controller is rethrown as ViewerCoreException with
                // the original as inner exception.
                _keyboardController.RegisterLLHook();
            }
            catch (Exception err)
            {
                throw new ViewerCoreException("Some error occurred while viewer core was registering low level hooks.", err);
            }
        }

        public void UnRegisterLowLevelHooks()
        {
            try
            {
                _keyboardController.UnregisterLLHook();
            }
            catch (Exception err)
            {
                throw new ViewerCoreException("Some error occured while viewer core was unregistering low level hooks.", err);
            }
        }

        public void SetLogger(ILogger logger)
        {
            // Kept so that StartCore can give the logger to cores created later; the connector and
            // the current core get it now.
            _logger = logger;
            _loggersConnector.SetLogger(logger);
            (CurrentCore as ILoggable)?.SetLogger(logger);
        }

        /// <summary>
        /// Extensions are handed to a core only in StartCore, so one added during a session takes
        /// effect with the next core.
        /// </summary>
        public void RegisterExtension(IViewerCoreExtension extension) => _extensions.Add(extension);

        public virtual Task StartCore(IViewerCore core)
        {
            // ConnectionMode, host and port are read before the check for an existing core; if a
            // core is already current, the call does nothing.
            var mode = ConnectionMode;
            var host = RemoteHostAddress;
            var port = Port;
            if (CurrentCore != null)
                return Task.CompletedTask;
            core.SetLogger(_logger);
            foreach (var extension in _extensions)
                core.RegisterExtension(extension);
            switch (mode)
            {
                case ConnectionMode.NewConnection:
                    // A blank or whitespace host returns a completed task without connecting;
                    // otherwise the core connects asynchronously to host and port.
                    return string.IsNullOrWhiteSpace(host) ? Task.CompletedTask : core.StartAsync(host, port);
                case ConnectionMode.Socket:
                    // Socket and Stream modes start synchronously with IsSessionShared; a null
                    // Socket or Stream means no connection is attempted.
                    if (Socket != null) core.Start(Socket, IsSessionShared);
                    return Task.CompletedTask;
                case ConnectionMode.Stream:
                    if (Stream != null) core.Start(Stream, IsSessionShared);
                    return Task.CompletedTask;
                default:
                    throw new InvalidOperationException($"Wrong connection type: {mode}");
            }
        }

        public virtual string RequestPassword(bool isPredefined)
        {
            // Runs synchronously on the UI thread and blocks the calling thread until a password
            // is chosen.
            return Dispatcher.Invoke(() =>
            {
                // Order of precedence: a PasswordRequested handler, then the Password property
                // when the request is predefined or default handlers are suppressed, then the
                // dialog.
                if (PasswordRequested != null)
                {
                    var args = new PasswordRequestedEventArgs(isPredefined);
                    PasswordRequested(this, args);
                    _authEscaped = args.Cancel;
                    // A handler's null password becomes an empty string; its Cancel flag is still
                    // recorded in _authEscaped.
                    return args.Password ?? string.Empty;
                }
                if (isPredefined || SuppressDefaultHandlers)
                    return Password;
                var dialog = new AuthenticationDialog { HostName = $"{RemoteHostAddress}::{Port}", Owner = Window.GetWindow(this) };
                // Closing the dialog without confirming returns null and marks the attempt as
                // escaped, so the resulting auth error is not shown.
                _authEscaped = dialog.ShowDialog() != true;
                return _authEscaped ? null : dialog.Password;
            });
        }

        public TightSecurityTypes? RequestTightAuthCapability(List<TightSecurityTypes> supportedCapabilities)
        {
            var args = new RequestTightAuthCapabilityEventArgs(supportedCapabilities);
            Dispatcher.InvokeEx(TightAuthCapabilityRequested, this, args);
            // Returns whatever a handler left in SelectedCapability.
            return args.SelectedCapability;
        }

        [Obsolete("All Dispatcher related functionality will be removed in a future major release")]
        public virtual uint? RequestDispatcherId(bool isPredefined)
        {
            var args = new RequestDispatcherDataEventArgs(isPredefined);
            // When InvokeEx returns true, the handler's HostId is used; otherwise the predefined
            // id, or the dialog's id, with null if the dialog is cancelled.
            if (Dispatcher.InvokeEx(DispatcherDataRequested, this, args))
                return args.HostId;
            if (isPredefined || SuppressDefaultHandlers)
                return DispatcherHostId;
            return Dispatcher.Invoke(() =>
            {
                var dialog = new DispatcherDataDialog { Owner = Window.GetWindow(this) };
                return dialog.ShowDialog() == true ? dialog.ConnectionId : (uint?)null;
            });
        }

        public virtual void OnCoreChanged(IViewerCore newCore, IViewerCore oldCore)
        {
            if (oldCore != null)
            {
                // The old core loses the control's event handlers and the input senders, so
                // nothing more reaches it; IsConnected and the shown bitmap are reset on the UI
                // thread.
                oldCore.DetachCoreEvents(this);
                _keyboardController.ResetSender();
                MouseController.ResetSender();
                Dispatcher.InvokeAsync(() =>
                {
                    SetValue(IsConnectedPropertyKey, false);
                    _screenConfigurator.ClearRdcDesktopBitmap();
                });
            }
            // Switching to no core raises neither Connect nor CoreChanged.
            if (newCore == null)
                return;
            newCore.AttachCoreEvents(this);
            _keyboardController.SetSender(newCore);
            MouseController.SetSender(newCore);
            // Name and protocol are read on the calling thread and only assigned on the UI thread,
            // together with IsConnected and the events.
            var name = newCore.GetRemoteDesktopName();
            var protocol = newCore.GetProtocolString();
            Dispatcher.InvokeAsync(() =>
            {
                RemoteDesktopName = name;
                ProtocolString = protocol;
                SetValue(IsConnectedPropertyKey, true);
                Connect?.Invoke(this, EventArgs.Empty);
                CoreChanged?.Invoke(this, EventArgs.Empty);
            });
            // The screen configurator gets the new core last, after the input senders point at it.
            _screenConfigurator.OnAcceptCore(newCore);
        }

        public virtual void OnAuthError(IViewerCore core, string msg, AuthErrorType type)
        {
            // Any auth error ends the started state, so TryConnect stops retrying.
            IsStarted = false;
            if (_authEscaped)
            {
                _authEscaped = false;
                return;
            }
            // The error goes to AuthenticationError if handled, otherwise to a message box unless
            // SuppressDefaultHandlers is set.
            Dispatcher.InvokeAsync(() =>
            {
                if (AuthenticationError != null)
                    AuthenticationError(this, new ErrorEventArgs(msg));
                else if (!SuppressDefaultHandlers)
                    MessageBox.Show(msg, "Authentication error", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        public virtual void OnError(IViewerCore core, string reason)
        {
            // Same handling as OnAuthError, without the escape check and with the Error event.
            IsStarted = false;
            Dispatcher.InvokeAsync(() =>
            {
                if (Error != null)
                    Error(this, new ErrorEventArgs(reason));
                else if (!SuppressDefaultHandlers)
                    MessageBox.Show(reason, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        public virtual void OnDisconnect(IViewerCore core)
        {
            Dispatcher.InvokeAsync(() =>
            {
                SetValue(IsConnectedPropertyKey, false);
                // With auto-reconnect on, the control stays started for TryConnect.
                if (AutoReconnect == AutoReconnectMode.Disabled)
                    IsStarted = false;
                Disconnect?.Invoke(this, EventArgs.Empty);
            });
        }

        public void FrameBufferChanged(object sender, FrameBufferSizeChangedEventArgs args) =>
            _screenConfigurator.OnFrameBufferSizeChanged(args.NewSize);

        public void DesktopConfigurationChanged(object sender, DesktopConfigurationChangedEventArgs args) =>
            _screenConfigurator.OnRemoteDesktopConfigurationChanged(args.DesktopConfiguration);

        /// <summary>
        /// The updated part of the current screen goes into the screen-sized bitmap buffer, and
        /// from there, on the UI thread, into DesktopBitmapSource.
        /// </summary>
        public void FrameBufferUpdated(object sender, FrameBufferUpdatedEventArgs args)
        {
            // Reads the selected screen synchronously on the UI thread; with no screen, the empty
            // rectangle makes the update empty below.
            var screen = Dispatcher.Invoke(() => CurrentRemoteScreen?.Rectangle ?? System.Drawing.Rectangle.Empty);
            // Only the part inside the selected screen is copied. For example, an update at
            // (1900,0) of 100x100 on a screen at (1920,0) of 1920x1080 becomes (1920,0) of 80x100.
            var update = System.Drawing.Rectangle.Intersect(args.UpdatedRectangle, screen);
            if (update.IsEmpty)
                return;
            args.FramebufferProvider.Reserve(fb =>
            {
                lock (_bufferLock)
                {
                    // The update is dropped if the buffer does not match the screen size, for
                    // example while CreateBitmapBuffer is still pending, or if the frame buffer
                    // does not reach the screen's right or bottom edge.
                    if (_bitmapBuffer == null || _bitmapBuffer.Width != screen.Width || _bitmapBuffer.Height != screen.Height
                        || fb.Width < screen.Right || fb.Height < screen.Bottom)
                        return;
                    // Copies each row at 4 bytes per pixel, from absolute frame buffer offsets to
                    // screen-relative ones. For y=10 with screen X=1920, width 1920 and update
                    // X=1920, the row lands at ((10-0)*1920+0)*4 = 76800.
                    for (var y = update.Top; y < update.Bottom; y++)
                        Array.Copy(fb.Buffer, y * fb.Stride + update.X * 4, _screenPixels,
                            ((y - screen.Y) * screen.Width + update.X - screen.X) * 4, update.Width * 4);
                    // Pinning keeps the array's address fixed while WritePixels reads from it; the
                    // handle is freed even if the write throws.
                    var handle = GCHandle.Alloc(_screenPixels, GCHandleType.Pinned);
                    try
                    {
                        // The target rectangle is relative to the screen, matching the buffer
                        // whose origin is the screen's top-left corner.
                        _bitmapBuffer.WritePixels(new System.Drawing.Rectangle(update.X - screen.X, update.Y - screen.Y, update.Width, update.Height),
                            handle.AddrOfPinnedObject());
                    }
                    finally
                    {
                        handle.Free();
                    }
                }
            });
            // Queued after the lock is released, so the UI thread can take it while copying.
            Dispatcher.InvokeAsync(ShowBitmapBuffer);
        }

        private void ShowBitmapBuffer()
        {
            var bitmap = DesktopBitmapSource;
            lock (_bufferLock)
            {
                // Nothing is copied without a bitmap or buffer, when their sizes differ, or when
                // the buffer has not changed and the bitmap is the one already shown.
                if (bitmap == null || _bitmapBuffer == null || bitmap.PixelWidth != _bitmapBuffer.Width || bitmap.PixelHeight != _bitmapBuffer.Height
                    || !_bitmapBuffer.IsChanged && ReferenceEquals(bitmap, _shownBitmap))
                    return;
                // The back buffer may only be written between Lock and Unlock; Unlock runs even
                // when a copy throws.
                bitmap.Lock();
                try
                {
                    // A bitmap made anew (a recovered UI) gets all of the buffer, else what changed.
                    Int32Rect dirty;
                    if (ReferenceEquals(bitmap, _shownBitmap))
                    {
                        // Same bitmap as before: the extension copies into the back buffer and
                        // returns the rectangle to mark dirty.
                        dirty = BitmapBufferExtension.CopyPixels(_bitmapBuffer, bitmap.BackBuffer);
                    }
                    else
                    {
                        // A new bitmap instance gets the whole buffer, because none of its pixels
                        // came from this buffer yet.
                        dirty = new System.Drawing.Rectangle(0, 0, _bitmapBuffer.Width, _bitmapBuffer.Height).ToWpfRect();
                        _bitmapBuffer.CopyPixels(dirty, bitmap.BackBuffer);
                        _shownBitmap = bitmap;
                    }
                    // Only the dirty rectangle is redrawn by WPF.
                    bitmap.AddDirtyRect(dirty);
                }
                finally
                {
                    bitmap.Unlock();
                }
            }
        }

        /// <summary>
        /// A new current screen gets a buffer of its size, filled from the core's frame buffer.
        /// </summary>
        private void CreateBitmapBuffer()
        {
            // Reads CurrentRemoteScreen, so this runs on the UI thread; the constructor queues it
            // there.
            var screen = CurrentRemoteScreen?.Rectangle ?? System.Drawing.Rectangle.Empty;
            lock (_bufferLock)
            {
                // The old buffer is disposed under the lock, so FrameBufferUpdated never writes
                // into a disposed buffer.
                _bitmapBuffer?.Dispose();
                // An empty screen leaves no buffer, so updates and display skip until a screen is
                // selected. A 1920x1080 screen gets 1920*1080*4 = 8,294,400 staging bytes.
                _bitmapBuffer = screen.IsEmpty ? null : new BitmapBuffer(screen.Width, screen.Height, 32);
                _screenPixels = new byte[screen.Width * screen.Height * 4];
            }
            UpdateScaledSize();
            // Asks the core to resend the frame buffer, since the fresh buffer starts empty.
            CurrentCore?.RefreshFrameBufferAsync();
        }

        /// <summary>
        /// Auto-scale fits the screen into the control keeping its shape; otherwise Scale percent.
        /// </summary>
        internal void UpdateScaledSize()
        {
            var screen = CurrentRemoteScreen?.Rectangle ?? System.Drawing.Rectangle.Empty;
            // Without a selected screen, the scaled size is left as it is.
            if (screen.IsEmpty)
                return;
            if (IsAutoScale && ActualWidth > 0 && ActualHeight > 0)
            {
                // The smaller ratio keeps the screen's aspect. For a 960x600 control and a
                // 1920x1080 screen, the ratios are 0.5 and about 0.556, so the size becomes
                // 960x540.
                var factor = Math.Min(ActualWidth / screen.Width, ActualHeight / screen.Height);
                ScaledWidth = screen.Width * factor;
                ScaledHeight = screen.Height * factor;
            }
            else
            {
                // Before the control has a size, or with auto scale off, the screen configurator
                // sets the size.
                _screenConfigurator.ChangeScaledSize();
            }
        }

        /// <summary>
        /// Captured is raised on the caller's thread, unlike the other core events here.
        /// </summary>
        public void OnScreenCaptured(object sender, FrameBufferCapturedEventArgs args) => Captured?.Invoke(this, args);

        public void OnBellReceived(object sender, EventArgs args) => Dispatcher.InvokeAsyncEx(Bell, this);

        public void OnPingTimeoutExpired(object sender, EventArgs args) => Dispatcher.InvokeAsyncEx(PingTimeoutExpired, this);

        public void OnServerCursorMoved(object sender, ServerCursorPositionChangedEventArgs args) =>
            Dispatcher.InvokeAsyncEx(ServerCursorPositionChanged, this, args);

        public void OnCutText(object sender, CutTextEventArgs args)
        {
            // Remote clipboard text is written locally only while clipboard sync exists; the
            // CutText event fires on the UI thread either way.
            _clipboardListener?.SetClipboard(args.Text);
            Dispatcher.InvokeAsyncEx(CutText, this, args);
        }

        /// <summary>
        /// Also the handler for local clipboard changes, so copied text goes to the remote side.
        /// </summary>
        public void SendCutText(string cutText) => CurrentCore?.SendCutTextEventAsync(cutText);

        /// <summary>
        /// The clipboard source needs the control's window, so it is made once the control is loaded.
        /// </summary>
        private void UpdateClipboard()
        {
            // Before Loaded nothing is created, because the source needs the window; the Loaded
            // handler calls this again and creates it then.
            if (ClipboardEnabled && _clipboardListener == null && IsLoaded)
            {
                _clipboardEventsSource = new ClipboardEventsSource(this, _loggersConnector);
                _clipboardListener = new ClipboardListener(_clipboardEventsSource);
                _clipboardListener.ClipboardChanged += SendCutText;
            }
            else if (!ClipboardEnabled && _clipboardListener != null)
            {
                // Unsubscribes before disposing, so no more local changes are sent; both
                // references are dropped so a later enable creates them anew.
                _clipboardListener.ClipboardChanged -= SendCutText;
                _clipboardListener.Dispose();
                _clipboardListener = null;
                _clipboardEventsSource = null;
            }
        }

        private void SetJpegQuality()
        {
            // With JPEG off, the disable code is sent whatever quality level is set.
            var code = AllowJPEG ? JpegQualityLevel.GetCode() : JpegQualityCode.DisableJpeg;
            _settings.JpegQuality = code;
            CurrentCore?.SetJpegQuality(code);
        }

        private void SetCompression()
        {
            // With custom compression off, the auto code is sent whatever level is set.
            var code = CustomCompressionLevelEnabled ? CustomCompressionLevel.GetCode() : CompressionCode.Auto;
            _settings.CustomCompression = code;
            CurrentCore?.SetCompression(code);
        }
    }
}
