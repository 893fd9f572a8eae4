using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using GalreRo.RemoteCoreSDK;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Exceptions;
using GalreRo.RemoteCoreSDK.Viewer.Input;
using GalreRo.RemoteCoreSDK.Viewer.Input.Keyboard;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Utils;
using GalreRo.RemoteCoreSDK.Viewer.Utils.Extension;
using GalreRo.Viewer.WinForms.Clipboard;
using GalreRo.Viewer.WinForms.Data;
using GalreRo.Viewer.WinForms.Dialogs;
using GalreRo.Viewer.WinForms.Input;
using ErrorEventArgs = GalreRo.RemoteCoreSDK.Viewer.ErrorEventArgs;

namespace GalreRo.Viewer.WinForms
{
    public class RemoteDesktop
        : ScrollableControl, ICoreConsumer, ICoreObserver, ILoggable
    {
        #region Private fields

        private ILogger _logger;

        const ushort DefaultPort = 5900;

        private int _port = RemoteDesktop.DefaultPort;
        private bool _customCompressionLevelEnabled;
        private CompressionLevel _customCompressionLevel = CompressionLevel.CompressionLevel6;
        private bool _allowJpeg = true;
        private JpegQualityLevel _jpegQualityLevel = JpegQualityLevel.JpegLevel6;
        private readonly List<IViewerCoreExtension> _coreExtensions = new List<IViewerCoreExtension>();
        private bool _authEscaped;
        private bool _isPaused;
        private bool _isInputBlocked;
        private bool _isLlHookRegistered;
        private readonly MouseController _mouseController = new MouseController();
        private readonly KeyboardController _keyboardController = new KeyboardController();
        private readonly CoreSettings _coreSettings = CoreSettings.Default;
        readonly CoreManager _coreManager;
        private int _scale = 100;
        private bool _isAutoScale;
        private bool _isDisposed;
        private ClipboardListener _clipboardListener;
        private ClipboardEventsSource _clipboardEventsSource;
        private readonly LoggersConnector _loggersConnector = new LoggersConnector();
        private readonly ISdkLogger _localLogger;
        private bool _clipboardEnabled;
        private ScreenConfigurator _screenConfigurator;
        #endregion

        /// <summary>
        /// Initializes a new instance of the RemoteDesktopControl class
        /// </summary>
        [Description("Initializes a new instance of the RemoteDesktopControl class")]
        public RemoteDesktop()
        {
            _localLogger = _loggersConnector.CreateLocalLogger(nameof(RemoteDesktop));
            // Created before any setter that uses it, such as IsAutoScale or Scale, can run.
            InitializeScreenConfigurator();

            // Opaque skips background erasing, and AllPaintingInWmPaint with DoubleBuffer draws in
            // one buffered pass. Selectable lets the control take focus for keyboard input.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            AutoScroll = true;

            // The control passes itself in as the receiver of the core's callbacks.
            _coreManager = new CoreManager(this, _loggersConnector);
            _coreManager.StateChanged += SetState;

            AttachEvents();
        }

        private void InitializeScreenConfigurator()
        {
            _screenConfigurator = new ScreenConfigurator(this, _loggersConnector);

            // Configurator events are re-raised with the configurator's own sender, not this
            // control.
            _screenConfigurator.CurrentRemoteScreenChanged += (sender, screen) => CurrentRemoteScreenChanged?.Invoke(sender, screen);
            _screenConfigurator.RemoteScreensChanged += (sender, remoteScreens) => RemoteScreensChanged?.Invoke(sender, remoteScreens);
        }

        public CoreSettings Settings => _coreSettings;
        /// <summary>
        /// View control status.
        /// </summary>
        public ViewerState State { get; private set; }

        #region Properties

        /// <summary>
        /// Gets or sets low-level base viewer core.
        /// </summary>
        [Description("Gets or sets low-level base viewer core.")]
        public IViewerCore Core
        {
            get => _coreManager.Core;
            set
            {
                try
                {
                    // Failures are not thrown to the caller. They are logged and raised as Error,
                    // with the rejected core as sender.
                    _coreManager.SetCore(value);
                }
                catch (Exception err)
                {
                    _localLogger.Info("Error occurred while installing the core.", err);
                    Error?.Invoke(value, new ErrorEventArgs(err.Message));
                }
            }
        }

        public AutoReconnectMode AutoReconnect
        {
            get => _coreManager.AutoReconnectMode;
            set => _coreManager.AutoReconnectMode = value;
        }

        private IViewerCore CurrentCore => _coreManager.Core;

        private ConnectionMode _connectionMode;
        /// <summary>
        /// Gets or sets the value that specifies way of connecting to server.
        /// </summary>
        [Description("Gets or sets the value that specifies way of connecting to server.")]
        public ConnectionMode ConnectionMode
        {
            get { return _connectionMode; }
            set { _connectionMode = value; }
        }

        /// <summary>
        /// Gets or sets a port that is used as connection parameter 
        /// when ConnectionMode is ConnectionMode.NewConnection
        /// </summary>
        [Description("Gets or sets a port that is used as connection parameter when ConnectionMode is ConnectionMode.NewConnection")]
        [DefaultValue(DefaultPort)]
        public int Port
        {
            get { return _port; }
            set
            {
                if (value <= 65535 && value >= 0)
                {
                    _port = value;
                }
                else
                {
                    // Out-of-range values fall back to 5900 rather than throwing. 0 is accepted
                    // here, but CanStart refuses to connect with port 0.
                    _port = RemoteDesktop.DefaultPort;
                }
            }
        }

        /// <summary>
        /// Gets or sets the remote host address that is used as connection parameter
        /// when ConnectionMode is ConnectionMode.NewConnection
        /// </summary>
        [Description("Gets or sets the remote host address that is used as connection parameter when ConnectionMode is ConnectionMode.NewConnection")]
        public string RemoteHostAddress { get; set; }

        /// <summary>
        /// Gets or sets the password that is used as authentication parameter
        /// when ConnectionMode is ConnectionMode.NewConnection
        /// </summary>
        [Description("Gets or sets the password that is used as authentication parameter when ConnectionMode is ConnectionMode.NewConnection")]
        public string Password {
            get => _coreSettings.PredefinedPassword;
            set => _coreSettings.PredefinedPassword = value;
        }

        /// <summary>
        /// Gets or sets socket that is used as source
        /// when ConnectionMode is ConnectionMode.Socket
        /// </summary>
        [Description("Gets or sets socket that is used as source when ConnectionMode is ConnectionMode.Socket")]
        public Socket Socket { get; set; }

        /// <summary>
        /// Gets or sets I/O-stream that is used as source
        /// when ConnectionMode is ConnectionMode.Stream
        /// </summary>
        [Description("Gets or sets I/O-stream that is used as source when ConnectionMode is ConnectionMode.Stream")]
        public Stream Stream { get; set; }

        /// <summary>
        /// Gets or sets value that indicates whether control allows copy rect encoding.
        /// </summary>
        [Description("Gets or sets value that indicates whether control allows copy rect encoding.")]
        public bool AllowCopyRect
        {
            get => _coreSettings.IsCopyRectEnabled;
            set
            {
                // The value is stored in settings whether or not a core exists. It is pushed to
                // the live core only when one is attached. The setters below follow the same
                // pattern.
                _coreSettings.IsCopyRectEnabled = value;
                CurrentCore?.AllowCopyRect(value);
            }
        }

        /// <summary>
        /// Gets or sets preferred encoding type.
        /// </summary>
        [Description("Gets or sets preferred encoding type.")]
        public ViewerEncodings PreferredEncoding
        {
            get => (ViewerEncodings)_coreSettings.PreferredEncoding;
            set
            {
                _coreSettings.PreferredEncoding = (GalreRo.RemoteCoreSDK.Constants.EncodingTypes)value;
                CurrentCore?.SetPreferredEncoding(_coreSettings.PreferredEncoding);
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates
        /// whether custom compression level enabled.
        /// </summary>
        [Description("Gets or sets a value that indicates whether custom compression level enabled.")]
        public bool CustomCompressionLevelEnabled
        {
            get => _customCompressionLevelEnabled;
            set
            {
                _customCompressionLevelEnabled = value;
                SetCompressionLevel();
            }
        }

        /// <summary>
        /// Gets or sets the custom compression level
        /// </summary>
        [Description("Gets or sets the custom compression level")]
        public CompressionLevel CustomCompressionLevel
        {
            get => _customCompressionLevel;
            set
            {
                _customCompressionLevel = value;
                // SetCompressionLevel overwrites this with Auto while custom compression is off,
                // so the settings hold a level code only while it is enabled.
                _coreSettings.CustomCompression = value.GetCode();
                SetCompressionLevel();
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates
        /// whether control allows JPEG option.
        /// </summary>
        [Description("Gets or sets a value that indicates whether control allows JPEG option.")]
        public bool AllowJPEG
        {
            get => _allowJpeg;
            set
            {
                _allowJpeg = value;
                SetJpegQualityLevel();
            }
        }

        /// <summary>
        /// Gets or sets JPEG image quality level.
        /// </summary>
        [Description("Gets or sets JPEG image quality level.")]
        public JpegQualityLevel JpegQualityLevel
        {
            get => _jpegQualityLevel;
            set
            {
                _jpegQualityLevel = value;
                // SetJpegQualityLevel overwrites this with DisableJpeg while JPEG is disallowed,
                // so the settings hold a quality code only while JPEG is allowed.
                _coreSettings.JpegQuality = value.GetCode();
                SetJpegQualityLevel();
            }
        }

        /// <summary>
        /// Gets or sets the cursor tracking mode.
        /// </summary>
        [Description("Gets or sets the cursor tracking mode.")]
        public CursorTrackingMode CursorTrackingMode {
            get => _coreSettings.CursorMode;
            set
            {
                _coreSettings.CursorMode = value;
                CurrentCore?.SetCursorTrackingMode(value);
            }
        }

        /// <summary>
        /// Gets or sets a value that viewer will force full update request.
        /// </summary>
        [Description("Gets or sets a value that viewer will force full update request.")]
        public BppType PixelFormat
        {
            get => _coreSettings.PixelFormat;
            set
            {
                _coreSettings.PixelFormat = value;
                // The returned task is not awaited, so the setter returns before the core has
                // applied the format.
                CurrentCore?.SetPixelFormatAsync(value);
            }
        }

        /// <summary>
        /// Gets or sets a value of request updates timeout in milliseconds.
        /// </summary>
        [Description("Gets or sets a value of request updates timeout in milliseconds.")]
        public int UpdateRequestsDelay
        {
            get => _coreSettings.DeferUpdateRequest;
            set
            {
                _coreSettings.DeferUpdateRequest = value;
                CurrentCore?.DeferUpdateRequests(value);
            }
        }

        /// <summary>
        /// Gets or sets a value that viewer will force full update request.
        /// </summary>
        [Description("Gets or sets a value that viewer will force full update request.")]
        public bool ForceFullUpdateRequests
        {
            get => _coreSettings.ForceFullUpdate;
            set
            {
                _coreSettings.ForceFullUpdate = value;
                CurrentCore?.ForceFullUpdateRequests(value);
            }
        }

        /// <summary>
        /// Gets or sets a value of updates flushing timeout in milliseconds.
        /// </summary>
        [Description("Gets or sets a value of updates flushing timeout in milliseconds.")]
        public int UpdatesFlushingTimeout
        {
            get => _coreSettings.UpdatesFlushingTimeout;
            set
            {
                _coreSettings.UpdatesFlushingTimeout = value;
                if (CurrentCore != null)
                    CurrentCore.UpdatesFlushingTimeout = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether
        /// the core use updates collecting during the rendering.
        /// </summary>
        [Description("Gets or sets a value that indicates whether the core use updates collecting during the rendering.")]
        public bool UseUpdatesCollecting
        {
            get => _coreSettings.CollectUpdates;
            set
            {
                _coreSettings.CollectUpdates = value;
                if (CurrentCore != null)
                    CurrentCore.UseUpdatesCollecting = value;
            }
        }

        /// <summary>
        /// Gets or sets the clipboard encoding value.
        /// </summary>
        [Description("Gets or sets the clipboard encoding value.")]
        public string ClipboardEncoding
        {
            get => _coreSettings.ClipboardEncoding.HeaderName;
            set
            {
                try
                {
                    // An unknown or null name makes GetEncoding throw. The catch logs it and keeps
                    // the previous encoding.
                    var encoding = Encoding.GetEncoding(value);
                    _coreSettings.ClipboardEncoding = encoding;
                    CurrentCore?.SetClipboardEncoding(encoding);
                }
                catch (Exception e)
                {
                    // _logger is null until SetLogger is called, so without a logger the failure
                    // goes unrecorded.
                    _logger?.Warn("Error settings encoding", new LogMetaInformation($"{nameof(RemoteDesktop)}", e));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether default error notifications are enabled.
        /// </summary>
        [Description("Gets or sets whether default error notifications are enabled.")]
        public bool SuppressDefaultHandlers { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether Tight security is enabled
        /// </summary>
        [Description("Gets or sets a value that indicates whether Tight security is enabled")]
        public bool TightSecurityEnabled
        {
            get => _coreSettings.IsTightEnabled;
            set
            {
                _coreSettings.IsTightEnabled = value;
                CurrentCore?.SetTightSecurityEnabled(value);
            }
        }

        /// <summary>
        /// Gets or sets the scale of the remote desktop in percents.
        /// </summary>
        [Description("Gets or sets the scale of the remote desktop in percents.")]
        public int Scale
        {
            get => _scale;
            set
            {
                _scale = value;
                // Before the handle exists, the scale is only stored and handed to the strategy.
                if(Created)
                {
                    _screenConfigurator.UpdateScale();
                }
                else
                {
                    _screenConfigurator.PositionStrategy.SetScale(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether new session will be shared
        /// </summary>
        [Description("Gets or sets a value that indicates whether new session will be shared")]
        public bool IsSessionShared
        {
            get => _coreSettings.IsShared;
            set => _coreSettings.IsShared = value;
        }

        /// <summary>
        /// Gets a name of the remote desktop.
        /// </summary>
        [Description("Gets a name of the remote desktop.")]
        public string RemoteDesktopName { get; private set; }

        /// <summary>
        /// Gets the protocol version string.
        /// </summary>
        [Description("Gets the protocol version string.")]
        public string ProtocolString { get; private set; }

        /// <summary>
        /// Gets a value that indicates whether the control is started.
        /// </summary>
        [Description("Gets a value that indicates whether the control is started.")]
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Gets a value that indicates whether the control is entered
        /// the normal interactive phase.
        /// </summary>
        [Description("Gets a value that indicates whether the control is entered the normal interactive phase.")]
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Gets a value that indicates whether a connection is established.
        /// </summary>
        [Description("Gets a value that indicates whether a connection is established.")]
        [Obsolete]
        public bool IsEstablished { get; }

        /// <summary>
        /// Gets or sets a value that indicates whether the control has 
        /// to change its size automatically to fill the parent's layout slot.
        /// </summary>
        [Description("Gets or sets a value that indicates whether the control has to change its size automatically to fill the parent's layout slot.")]
        public bool IsAutoScale
        {
            get => _isAutoScale;
            set
            {
                _isAutoScale = value;
                _screenConfigurator.SetAutoScale(value);
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether user input 
        /// is ignored.
        /// </summary>
        [Description("Gets or sets a value that indicates whether user input is ignored.")]
        public bool IgnoreInput
        {
            get { return _isInputBlocked; }
            set
            {
                // Mouse and keyboard are blocked or released together.
                _isInputBlocked = value;
                _mouseController.IsBlocked = value;
                _keyboardController.IsBlocked = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether updates are paused.
        /// </summary>
        [Description("Gets or sets a value that indicates whether updates are paused.")]
        public bool PauseUpdates
        {
            get => _isPaused;
            set
            {
                _isPaused = value;
                // Pausing tells the core to stop requesting updates; unpausing resumes the
                // requests.
                if (CurrentCore != null)
                    CurrentCore.RequestUpdates = !value;
            }
        }

        /// <summary>
        /// Registers low level hook for capture low level 
        /// keyboard shortcuts if the control receives the focus.
        /// </summary>
        [Description("Registers low level hook for capture low level keyboard shortcuts if the control receives the focus.")]
        public bool AutoRegisterLowLevelHooks { get; set; }

        /// <summary>
        /// Gets or sets the predefined TCP dispatcher host ID,
        /// which will be used in case of the dispatcher data requested
        /// from the TCP dispatcher.
        /// </summary>
        [Description("Gets or sets the predefined TCP dispatcher host ID, which will be used in case of the dispatcher data requested from the TCP dispatcher.")]
        [Obsolete("All Dispatcher related functionality will be removed in a future major release")]
        public uint? DispatcherHostId
        {
            get => _coreSettings.PredefinedDispatcherId;
            set => _coreSettings.PredefinedDispatcherId = value;
        }

        /// <summary>
        /// Gets or sets the time interval of the connection checker,
        /// in milliseconds (default is 0).
        /// </summary>
        [Description("Gets or sets the time interval of the connection checker, in milliseconds (default is 0).")]
        public int ConnectionCheckInterval
        {
            get => _coreSettings.ConnectionCheckInterval;
            set => _coreSettings.ConnectionCheckInterval = value;
        }

        /// <summary>
        /// Gets or sets the ping timeout, in milliseconds (default is 100).
        /// </summary>
        [Description("Gets or sets the ping timeout, in milliseconds (default is 100).")]
        public int AllowedPingTimeout
        {
            get => _coreSettings.AllowedPingTimeout;
            set => _coreSettings.AllowedPingTimeout = value;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether clipboard enabled.
        /// </summary>
        [Description("Gets or sets a value that indicates whether clipboard enabled.")]
        public bool ClipboardEnabled
        {
            get => _clipboardEnabled;
            set
            {
                if (value)
                {
                    EnableClipboard();
                }
                else
                {
                    DisableClipboard();
                }
            }
        }

        private void EnableClipboard()
        {
            // The flag guard means enabling twice does not create a second listener.
            if (!_clipboardEnabled)
            {
                _clipboardEventsSource = new ClipboardEventsSource(this, _loggersConnector);
                _clipboardListener = new ClipboardListener(_clipboardEventsSource);
                _clipboardListener.ClipboardChanged += SendCutText;

                // Text from the server is written to the local clipboard. Local changes go to the
                // server through SendCutText.
                CutText += SetClipboard;
                _localLogger.Trace("Clipboard enabled");
                _clipboardEnabled = true;
            }
        }

        private void DisableClipboard()
        {
            if (_clipboardEnabled)
            {
                // Handlers are removed before the listener is disposed, so no change callback
                // arrives during disposal.
                _clipboardListener.ClipboardChanged -= SendCutText;

                CutText -= SetClipboard;
                _clipboardListener.Dispose();
                _clipboardListener = null;
                _clipboardEventsSource = null;
                _localLogger.Trace("Clipboard disabled");
                _clipboardEnabled = false;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether
        /// 'PseudoEncodingTypes.DesktopConfiguration' is enabled.
        /// </summary>
        [Description("Gets or sets a value that indicates whether 'PseudoEncodingTypes.DesktopConfiguration' is enabled.")]
        public bool DesktopConfigurationEnabled
        {
            get => _coreSettings.DesktopConfigurationEnabled;
            set => _coreSettings.DesktopConfigurationEnabled = value;
        }

        /// <summary>
        /// Gets current remote screen when
        /// 'PseudoEncodingTypes.DesktopConfiguration' is supported.
        /// </summary>
        [Description("Gets current remote screen when 'PseudoEncodingTypes.DesktopConfiguration' is supported.")]
        public RemoteScreen CurrentRemoteScreen => _screenConfigurator.CurrentRemoteScreen;

        /// <summary>
        /// Gets remote screens list when
        /// 'PseudoEncodingTypes.DesktopConfiguration' is supported.
        /// </summary>
        [Description("Gets remote screens list when 'PseudoEncodingTypes.DesktopConfiguration' is supported.")]
        public List<RemoteScreen> RemoteScreens => _screenConfigurator.RemoteScreens;

        /// <summary>
        /// Selects remote screen to receive frame buffer updates for it.
        /// </summary>
        /// <param name="screen">Remote screen object.</param>
        /// <exception cref="ViewerCoreException">Operation failed.</exception>
        public void SelectRemoteScreen(RemoteScreen screen)
        {
            _screenConfigurator.SelectRemoteScreen(screen);
        }
        #endregion

        #region Events

        /// <summary>
        /// Occurs when password has been requested by the server.
        /// </summary>
        [Description("Occurs when password has been requested by the server.")]
        public event EventHandler<PasswordRequestedEventArgs> PasswordRequested;

        /// <summary>
        /// Occurs when connection ID has been requested by the tcp dispatcher.
        /// </summary>
        [Description("Occurs when connection ID has been requested by the tcp dispatcher.")]
        [Obsolete("All Dispatcher related functionality will be removed in a future major release")]
        public event EventHandler<RequestDispatcherDataEventArgs> DispatcherDataRequested;

        /// <summary>
        /// Occurs when authentication has been failed.
        /// </summary>
        [Description("Occurs when authentication has been failed.")]
        public event EventHandler<ErrorEventArgs> AuthenticationError;

        /// <summary>
        /// Occurs when some error has been occured.
        /// </summary>
        [Description("Occurs when some error has been occured.")]
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Occurs when the protocol has entered the normal interactive phase.
        /// </summary>
        [Description("Occurs when the protocol has entered the normal interactive phase.")]
        public event EventHandler Connect;

        /// <summary>
        /// Occurs when a connection with server is disconnected.
        /// </summary>
        [Description("Occurs when a connection with server is disconnected.")]
        public event EventHandler Disconnect;

        /// <summary>
        /// Occurs when a connection has been established.
        /// </summary>
        [Description("Occurs when a connection has been established.")]
        [Obsolete]
        public event EventHandler Established;

        /// <summary>
        /// Occurs when the framebuffer is captured.
        /// </summary>
        [Description("Occurs when the framebuffer is captured.")]
        public event EventHandler<FrameBufferCapturedEventArgs> Captured;

        /// <summary>
        /// Occurs when bell has been received from the server.
        /// </summary>
        [Description("Occurs when bell has been received from the server.")]
        public event EventHandler Bell;

        /// <summary>
        /// Occurs when text has been received from the server.
        /// </summary>
        [Description("Occurs when text has been received from the server.")]
        public event EventHandler<CutTextEventArgs> CutText;

        /// <summary>
        /// Occurs when the ping-response or any RFB type message is not received until the <see cref="AllowedPingTimeout"/> has expired
        /// </summary>
        [Description("Occurs when the ping-response or any RFB type message is not received until the AllowedPingTimeout has expired")]
        public event EventHandler PingTimeoutExpired;

        /// <summary>
        /// Occurs when the <see cref="GalreRo.RemoteCoreSDK.Viewer.ICoreObserver"/> cursor position changed.
        /// </summary>
        [Description("Occurs when the  cursor position changed.")]
        public event EventHandler<ServerCursorPositionChangedEventArgs> ServerCursorPositionChanged;

        /// <summary>
        /// Occurs when the core state changed.
        /// </summary>
        [Description("Occurs when the core state changed.")]
        public event EventHandler<ViewerState> StateChanged;

        /// <summary>
        /// Occurs when the core changed.
        /// </summary>
        [Description("Occurs when the core changed.")]
        public event EventHandler CoreChanged;

        /// <summary>
        /// Occurs when the <see cref="CurrentRemoteScreen"/> changed.
        /// </summary>
        [Description("Occurs when the CurrentRemoteScreen changed.")]
        public event EventHandler<RemoteScreen> CurrentRemoteScreenChanged;

        /// <summary>
        /// Occurs when the <see cref="RemoteScreens"/> changed.
        /// </summary>
        [Description("Occurs when the RemoteScreens changed.")]
        public event EventHandler<List<RemoteScreen>> RemoteScreensChanged;

        /// <summary>
        /// Occurs when number of Tight authentication capabilities supported is more than one.
        /// </summary>
        [Description("Occurs when number of Tight authentication capabilities supported is more than one.")]
        public event EventHandler<RequestTightAuthCapabilityEventArgs> TightAuthCapabilityRequested;
        #endregion

        #region Public methods

        /// <summary>
        /// Start requesting server for data.
        /// </summary>
        public void Start()
        {
            // Settings are logged before IsStarted is set and the manager starts.
            LoggingSettings();
            IsStarted = true;
            _coreManager?.Start();
        }

        /// <summary>
        /// Resets state and restarts the connection checker
        /// </summary>
        [Description("Resets state and restarts the connection checker")]
        public void ResetConnectionChecker()
        {
            CurrentCore?.ResetConnectionChecker();
        }

        /// <summary>
        /// Starts a new viewer core by the settings
        /// </summary>
        /// <param name="core">Viewer core</param>
        public virtual async Task StartCore(IViewerCore core)
        {
            if (!CanStart())
            {
                return;
            }
            // The logger and extensions go onto the core before it starts connecting.
            InitializeCore(core);
            switch (ConnectionMode)
            {
                case ConnectionMode.NewConnection:
                    // Only the host-and-port start is awaited; the socket and stream starts return
                    // synchronously.
                    await core.StartAsync(RemoteHostAddress, Port);
                    break;
                case ConnectionMode.Socket:
                    core.Start(Socket, IsSessionShared);
                    break;
                case ConnectionMode.Stream:
                    core.Start(Stream, IsSessionShared);
                    break;
                default:
                    throw new InvalidOperationException($"Wrong connection type: {ConnectionMode}");
            }
        }

        private bool CanStart()
        {
            // An attached core blocks starting another, so StartCore does nothing while a core is
            // active.
            if (CurrentCore != null)
            {
                return false;
            }
            switch (ConnectionMode)
            {
                case ConnectionMode.NewConnection:
                    if (string.IsNullOrWhiteSpace(RemoteHostAddress))
                    {
                        return false;
                    }
                    if (_port <= 0 || _port > 65535)
                    {
                        return false;
                    }
                    return true;
                case ConnectionMode.Socket:
                    return Socket != null;
                case ConnectionMode.Stream:
                    return Stream != null;
                default:
                    // Unknown modes throw here, before StartCore reaches its own default branch.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Try start new viewer core if possible
        /// </summary>
        public void TryConnect()
        {
            if (!CanTryConnect()) return;
            _coreManager?.TryReconnect();
        }

        private bool CanTryConnect()
        {
            // Reconnects only a control that is started, not connected, and has auto-reconnect on.
            return IsStarted && !IsConnected && AutoReconnect != AutoReconnectMode.Disabled;
        }

        /// <summary>
        /// Detaches the core from the data connection and terminate all active threads.
        /// </summary>
        [Description("Detaches the core from the data connection and terminate all active threads.")]
        public virtual void Stop()
        {
            _coreManager.Stop();
            _screenConfigurator.ResetState();
            // IsStarted is cleared on the UI thread. Invoke blocks until that is done and requires
            // a window handle.
            Invoke(new Action(() => { IsStarted = false; }));
            Invalidate();
        }

        private bool CanStop()
        {
            return IsStarted;
        }

        /// <summary>
        /// Tells the viewer to capture the screen
        /// </summary>
        [Description("Tells the viewer to capture the screen")]
        public void CaptureScreen()
        {
            if (CanCapture())
            {
                CurrentCore?.FrameBufferCapture();
            }
        }

        private bool CanCapture()
        {
            return CurrentCore.IsConnected();
        }

        /// <summary>
        /// Simulate and send signal that ctr+alt+delete were pressed.
        /// </summary>
        [Description("Simulate and send signal that ctr+alt+delete were pressed.")]
        public void SendCad()
        {
            if (CanSendCad())
            {
                _keyboardController?.SendCAD();
            }
        }

        private bool CanSendCad()
        {
            return CurrentCore.IsConnected() && _keyboardController != null;
        }

        /// <summary>
        /// Registers low level hook for capture low level keyboard shortcuts.
        /// </summary>
        [Description("Registers low level hook for capture low level keyboard shortcuts.")]
        public void RegisterLowLevelHooks()
        {
            if (!_isLlHookRegistered)
            {
                // The flag is set only after registration succeeds. A failed call throws
                // ViewerCoreException and leaves the flag false, so the next call tries again.
                RegisterLlHooksInternal();
                _isLlHookRegistered = true;
            }
        }

        /// <summary>
        /// Unregisters low level hook for capture low level keyboard shortcuts.
        /// </summary>
        [Description("Unregisters low level hook for capture low level keyboard shortcuts.")]
        public void UnRegisterLowLevelHooks()
        {
            if (_isLlHookRegistered)
            {
                // The flag is cleared only after unregistration succeeds, so a failed call can be
                // repeated.
                UnRegisterLlHooksInternal();
                _isLlHookRegistered = false;
            }
        }

        /// <summary>
        /// Sets the custom implemented logger
        /// </summary>
        /// <param name="logger">Logger</param>
        [Description("Sets the custom implemented logger")]
        public void SetLogger(ILogger logger)
        {
            _logger = logger;
            // The connector hands the logger to the local loggers. The current core gets it too
            // when it is ILoggable.
            _loggersConnector.SetLogger(_logger);
            (CurrentCore as ILoggable)?.SetLogger(_logger);
        }
        
        /// <summary>
        /// Adds the extension to extensions collection.
        /// </summary>
        public void RegisterExtension(IViewerCoreExtension extension)
        {
            // Extensions are applied to a core in InitializeCore, so one registered after a core
            // has started does not reach that core.
            _coreExtensions?.Add(extension);
        }
        #endregion

        /// <inheritdoc />
        public virtual string RequestPassword(bool isPredefined)
        {
            if (PasswordRequested != null)
            {
                // Invoke runs the handler on the UI thread and blocks until it finishes, so
                // Password is set before it is returned below.
                Invoke(new Action(() =>
                {
                    var args = new PasswordRequestedEventArgs(isPredefined);
                    PasswordRequested.Invoke(this, args);

                    // A null password from a handler is stored as empty. The handler's Cancel
                    // value overwrites the escape flag, so it can also clear an earlier escape.
                    Password = args.Password ?? string.Empty;
                    _authEscaped = args.Cancel;
                }));
            }
            else if (!isPredefined && !SuppressDefaultHandlers)
            {
                // The built-in dialog is used only when no handler is attached, the password is
                // not predefined, and default handlers are not suppressed.
                Invoke(new Action(() =>
                {
                    var dialog = new AuthenticationDialog { HostName = $"{RemoteHostAddress ?? string.Empty}::{Port}" };
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        // Closing the dialog any way but OK marks the attempt as escaped. Whatever
                        // was typed is still stored below.
                        _authEscaped = true;
                    }

                    Password = dialog.Password ?? string.Empty;
                }));
            }

            // With neither branch taken, this returns the stored Password unchanged, e.g. the
            // predefined one.
            return Password;
        }

        /// <inheritdoc />
        public TightSecurityTypes? RequestTightAuthCapability(List<TightSecurityTypes> supportedCapabilities)
        {
            var handler = TightAuthCapabilityRequested;
            var args = new RequestTightAuthCapabilityEventArgs(supportedCapabilities);

            if (handler != null)
            {
                Invoke(new Action(() =>
                {
                    handler(this, args);
                }));
            }

            // With no handler attached, the args' initial SelectedCapability is returned
            // unchanged.
            return args.SelectedCapability;
        }

        /// <inheritdoc />
        [Obsolete("All Dispatcher related functionality will be removed in a future major release")]
        public virtual uint? RequestDispatcherId(bool isPredefined)
        {
            var args = new RequestDispatcherDataEventArgs(isPredefined);

            // A handler takes precedence. Otherwise the dialog is shown, unless the ID is
            // predefined or default handlers are suppressed, in which case DispatcherHostId is
            // used.
            if (DispatcherDataRequested != null)
            {
                Invoke(new Action(() =>
                { DispatcherDataRequested(this, args); }));
            }
            else
            {
                if (!args.IsHostIdPredefined && !SuppressDefaultHandlers)
                {
                    Invoke(new Action(() =>
                    {
                        var dialog = new DispatcherDataDialog();
                        dialog.ShowDialog();

                        // The dialog's result is not checked; HostId is read however the dialog
                        // was closed.
                        args.HostId = dialog.HostId;
                    }));
                }
                else
                {
                    args.HostId = DispatcherHostId;
                }
            }

            return args.HostId;
        }

        /// <inheritdoc />
        public virtual void OnCoreChanged(IViewerCore newCore, IViewerCore oldCore)
        {
            // The old core's events are detached before its name, protocol and bitmap are cleared.
            if (oldCore != null)
            {
                oldCore.DetachCoreEvents(this);
                ClearUI();
            }

            if (newCore != null)
            {
                newCore.AttachCoreEvents(this);
                // OnConnect queues the name, protocol and Connect event before the core is
                // accepted and Core is assigned.
                OnConnect(newCore);
                AcceptCore(newCore);
                CoreChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ClearUI()
        {
            RemoteDesktopName = string.Empty;
            ProtocolString = string.Empty;
            _screenConfigurator.ClearRemoteDesktopBitmap();
        }

        private void AcceptCore(IViewerCore core)
        {
            // Input senders switch to the new core before Core is assigned on the UI thread.
            _keyboardController.SetSender(core);
            _mouseController.SetSender(core);
            _screenConfigurator.OnAcceptCore(core);

            Invoke(new Action(() =>
            {
                // This goes through the Core setter, which logs and raises Error instead of
                // throwing if SetCore fails.
                Core = core;
            }));
        }

        /// <inheritdoc />
        public virtual void OnAuthError(IViewerCore core, string msg, AuthErrorType type)
        {
            // A cancelled password prompt sets this flag, so the failure that follows is not
            // reported. The flag is cleared so the next attempt reports normally.
            if (_authEscaped)
            {
                _authEscaped = false;
            }
            else
            {
                if (AuthenticationError != null)
                {
                    Invoke(new Action(() =>
                    {
                        AuthenticationError(this, new ErrorEventArgs(msg));
                    }));
                }
                else if (!SuppressDefaultHandlers)
                {
                    MessageBox.Show(msg, "Authentication error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            // Clean is queued to the UI thread and runs after this method returns, whether the
            // failure was reported or escaped.
            BeginInvoke(new Action(() => Clean()));
        }

        /// <inheritdoc />
        public virtual void OnError(IViewerCore core, string reason)
        {
            if (Error != null)
            {
                Invoke(new Action(() =>
                {
                    Error(this, new ErrorEventArgs(reason));
                }));
            }
            else if (!SuppressDefaultHandlers)
            {
                MessageBox.Show(reason, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Clean runs without the disconnect flag here, so IsStarted is cleared even with
            // auto-reconnect on.
            BeginInvoke(new Action(() => Clean()));
        }

        /// <inheritdoc />
        public virtual void OnDisconnect(IViewerCore core)
        {
            RemoteDesktopName = string.Empty;
            ProtocolString = string.Empty;

            // Passing true keeps IsStarted set when auto-reconnect is on.
            Clean(true);

            IsConnected = false;

            // The local copy keeps the null check and the call on the same handler list, even if a
            // subscriber detaches in between.
            var handler = Disconnect;

            // BeginInvoke needs a window handle and throws without one, so with no handle the
            // Disconnect event is not raised.
            if (handler != null && IsHandleCreated)
            {
                BeginInvoke(new Action(() =>
                {
                    handler(this, EventArgs.Empty);
                }));
            }
        }

        /// <inheritdoc />
        public void FrameBufferChanged(object sender, FrameBufferSizeChangedEventArgs args)
        {
            _screenConfigurator.OnFrameBufferSizeChanged(args.NewSize);
        }

        /// <inheritdoc />
        public void DesktopConfigurationChanged(object sender, DesktopConfigurationChangedEventArgs args)
        {
            _screenConfigurator.OnRemoteDesktopConfigurationChanged(args.DesktopConfiguration);
        }

        /// <inheritdoc />
        public void FrameBufferUpdated(object sender, FrameBufferUpdatedEventArgs args)
        {
            _screenConfigurator.OnFrameBufferUpdated(args);
        }

        /// <inheritdoc />
        public void OnScreenCaptured(object sender, FrameBufferCapturedEventArgs args)
        {
            // Raised on the calling thread, without marshalling to the UI.
            Captured?.Invoke(this, args);
        }

        /// <inheritdoc />
        public void OnBellReceived(object sender, EventArgs args)
        {
            // Queued with BeginInvoke so the core's thread does not wait for UI handlers. The
            // local copy guards against a subscriber detaching between the check and the call.
            var handler = Bell;
            if (handler != null)
            {
                BeginInvoke(new Action(() => { handler(this, args); }));
            }
        }

        /// <inheritdoc />
        public void OnPingTimeoutExpired(object sender, EventArgs args)
        {
            // Same pattern as Bell: a local copy of the delegate, raised later on the UI thread.
            var handler = PingTimeoutExpired;
            if (handler != null)
            {
                BeginInvoke(new Action(() => { handler(this, args); }));
            }
        }

        /// <inheritdoc />
        public void OnServerCursorMoved(object sender, ServerCursorPositionChangedEventArgs args)
        {
            if (ServerCursorPositionChanged == null)
            {
                return;
            }
            // Runs the handlers synchronously on the UI thread; the calling thread waits for them.
            Invoke(this.ServerCursorPositionChanged, this, args);
        }

        /// <summary>
        /// Sends cut text (clipboard) to the server
        /// </summary>
        /// <param name="cutText">Text to be copied</param>
        [Description("Sends cut text (clipboard) to the server")]
        public void SendCutText(string cutText)
        {
            // The send task is not awaited. Without a core, the text is not sent.
            CurrentCore?.SendCutTextEventAsync(cutText);
        }

        /// <inheritdoc />
        public void OnCutText(object sender, CutTextEventArgs args)
        {
            // Queued to the UI thread. When the clipboard is on, SetClipboard is among these
            // handlers, so server text reaches the local clipboard from the UI thread.
            var handler = CutText;
            if (handler != null)
            {
                BeginInvoke(new Action(() => { handler(this, args); }));
            }
        }

        private void SetClipboard(object sender, CutTextEventArgs args)
        {
            // The listener is released on disable, hence the null-conditional call.
            _clipboardListener?.SetClipboard(args.Text);
        }

        #region Disposing
        /// <summary>
        /// Performs application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources
        /// of object that implements IDisposable interface.
        /// </summary>
        [Description("Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.")]
        public new void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected override void Dispose(bool disposing)
        {
            // Repeat calls are ignored.
            if (_isDisposed) return;
            _isDisposed = true;

            // Managed parts are disposed only from Dispose(true). The finalizer passes false and
            // leaves them alone.
            if (disposing)
            {
                _coreManager?.Dispose();
                _keyboardController?.Dispose();
                DisableClipboard();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The finalizer. Dispose unmanaged resources.
        /// </summary>
        [Description("The finalizer. Dispose unmanaged resources.")]
        ~RemoteDesktop()
        {
            Dispose(false);
        }

        #endregion

        #region Private methods
        private void InitializeCore(IViewerCore core)
        {
            if (core != null)
            {
                // _logger is passed as it is, including null when SetLogger was never called.
                core.SetLogger(_logger);
            }
            // Extensions are registered on the core in the order they were added.
            foreach (var extension in _coreExtensions)
            {
                core?.RegisterExtension(extension);
            }
        }

        private void AttachEvents()
        {
            MouseWheel += OnMouseWheel;
            KeyPress += _keyboardController.KeyPressHandler;
            GotFocus += GotFocusEventHandler;
            LostFocus += LostFocusEventHandler;
        }

        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            if (_screenConfigurator.PositionStrategy.IsInDesktop(e.X, e.Y))
            {
                _mouseController.MouseWheelHandler(this, e);
            }
        }

        private void UpdateMousePosition(MouseEventArgs e,
            Action<MouseButtons, Point> action)
        {
            // Pointer events outside the remote desktop area are dropped. Inside it, the location
            // is converted to remote coordinates.
            if (!_screenConfigurator.PositionStrategy.IsInDesktop(e.X, e.Y))
            {
                return;
            }
            Point afterTransformLocation = _screenConfigurator.PositionStrategy.GetPointerLocation(e.Location);
            action(e.Button, afterTransformLocation);
        }

        private void GotFocusEventHandler(object sender, EventArgs e)
        {
            // With auto-registration on, the hooks are held only while the control has focus.
            if (AutoRegisterLowLevelHooks)
            {
                if (!_isLlHookRegistered)
                {
                    RegisterLowLevelHooks();
                }
            }
        }

        private void LostFocusEventHandler(object sender, EventArgs e)
        {
            if (AutoRegisterLowLevelHooks)
            {
                if (_isLlHookRegistered)
                {
                    UnRegisterLowLevelHooks();
                }
            }
        }

        private void OnConnect(IViewerCore core)
        {
            var remoteDesktopNameCopy = core.GetRemoteDesktopName();
            var protocolCopy = core.GetProtocolString();

            // Name and protocol are read on the calling thread and assigned on the UI thread. The
            // Connect event is queued after this, and BeginInvoke runs in order, so Connect
            // handlers already see IsConnected as true.
            BeginInvoke(new Action(() =>
            {
                RemoteDesktopName = remoteDesktopNameCopy;
                ProtocolString = protocolCopy;
                IsConnected = true;
            }));

            var handler = Connect;
            if (handler != null)
            {
                BeginInvoke(new Action(() => { handler(this, EventArgs.Empty); }));
            }
        }

        private void SetCompressionLevel()
        {
            CompressionCode compressionCode;
            if (CustomCompressionLevelEnabled)
            {
                compressionCode = _customCompressionLevel.GetCode();
            }
            else
            {
                // Auto is stored in place of a level when custom compression is off. The same code
                // goes to the settings and to the live core.
                compressionCode = CompressionCode.Auto;
            }
            _coreSettings.CustomCompression = compressionCode;
            CurrentCore?.SetCompression(compressionCode);
        }

        private void SetJpegQualityLevel()
        {
            JpegQualityCode jpegQualityCode;
            if (AllowJPEG)
            {
                jpegQualityCode = _jpegQualityLevel.GetCode();
            }
            else
            {
                // DisableJpeg is stored in place of a quality code when JPEG is disallowed. The same code
                // goes to the settings and to the core.
                jpegQualityCode = JpegQualityCode.DisableJpeg;
            }
            _coreSettings.JpegQuality = jpegQualityCode;
            CurrentCore?.SetJpegQuality(jpegQualityCode);
        }

        private void PaintEventHandler(PaintEventArgs e)
        {
            _screenConfigurator.PaintEventHandler(e);
        }

        private void RegisterLlHooksInternal()
        {
            try
            {
                _keyboardController.RegisterLLHook();
            }
            catch (Exception err)
            {
                // Any failure is wrapped in ViewerCoreException, with the original as the inner
                // exception.
                throw new ViewerCoreException(
                    "Some error occurred while viewer core was registering low level hooks.", err);
            }
        }

        private void UnRegisterLlHooksInternal()
        {
            try
            {
                _keyboardController.UnregisterLLHook();
            }
            catch (Exception err)
            {
                throw new ViewerCoreException("Some error occured while viewer core was unregistering low level hooks.",
                    err);
            }
        }

        private void SetState(ViewerState state)
        {
            State = state;
            // This only ever sets IsStarted to true; Clean and Stop are what clear it. A ShutDown
            // state leaves the current value as it is.
            IsStarted |= state != ViewerState.ShutDown;
            StateChanged?.Invoke(this, state);
        }

        private void Clean(bool isDisconnect = false)
        {
            _keyboardController.ResetSender();
            _mouseController.ResetSender();
            _screenConfigurator.ClearRemoteDesktopBitmap();
            // After a disconnect with auto-reconnect on, IsStarted stays true so TryConnect, which
            // requires it, can start again. Errors and auth failures call this without the flag
            // and always clear it.
            if (AutoReconnect == AutoReconnectMode.Disabled || !isDisconnect)
            {
                IsStarted = false;
            }
            // Only the desktop rectangle is repainted.
            Invalidate(_screenConfigurator.PositionStrategy.GetScreenRectangle());
        }

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            Keys keyPressed = e.KeyData;
            // Tab and the arrow keys, alone or with Shift, normally move focus. Marking them as
            // input keys keeps them in this control so they can be forwarded.
            if ((keyPressed == Keys.Tab) ||
                (keyPressed == Keys.Up) || (keyPressed == Keys.Down) ||
                (keyPressed == Keys.Left) || (keyPressed == Keys.Right) ||
                (keyPressed == (Keys.Shift | Keys.Tab)) ||
                (keyPressed == (Keys.Shift | Keys.Up)) ||
                (keyPressed == (Keys.Shift | Keys.Down)) ||
                (keyPressed == (Keys.Shift | Keys.Left)) ||
                (keyPressed == (Keys.Shift | Keys.Right))
            )
            {
                e.IsInputKey = true;
            }
            base.OnPreviewKeyDown(e);
        }


        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus on click routes later key messages to this control's WndProc.
            if (!Focused)
            {
                Focus();
                Select();
            }
            UpdateMousePosition(e, _mouseController.MouseDownHandler);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            UpdateMousePosition(e, _mouseController.MouseUpHandler);
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            UpdateMousePosition(e, _mouseController.MouseMoveHandler);
            base.OnMouseMove(e);
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            // With the Opaque style no background is drawn, so nothing is painted until connected.
            if (IsConnected)
            {
                PaintEventHandler(args);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_screenConfigurator.PositionStrategy.IsInDesktop(e.X, e.Y))
            {
                _mouseController.MouseWheelHandler(this, e);
            }
            else
            {
                // Outside the desktop area the wheel falls through to ScrollableControl, so the
                // view scrolls.
                base.OnMouseWheel(e);
            }
        }

        protected override Size DefaultSize
        {
            get
            {
                // Size used when no size has been set, e.g. when the control is first placed on a
                // form.
                return new Size(400, 200);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Keys are read from the raw messages before base handling. The message is still
            // passed on to base.WndProc, so the normal WinForms key events fire too.
            KeyboardProc(ref m);
            // Null while the clipboard is off. While it is on, every window message reaches the
            // events source.
            _clipboardEventsSource?.OnWndProcCalled(m.Msg);
            base.WndProc(ref m);
        }

        private void KeyboardProc(ref Message m)
        {
            const int wmKeydown = 0x0100;
            const int wmKeyup = 0x0101;
            const int wmSyskeydown = 0x0104; //Used for Alt key system-messages
            const int wmSyskeyup = 0x0105;
            const int vkProcessKey = 0xE5;

            switch (m.Msg)
            {
                case wmKeydown:
                case wmSyskeydown:
                case wmKeyup:
                case wmSyskeyup:
                    var keycode = (int)m.WParam;
                    // Only the low 32 bits count; in a 64-bit process a key-up's lParam is above
                    // int.MaxValue, where the checked IntPtr-to-int conversion would throw.
                    var dword = new Dword { Value = (int)m.LParam.ToInt64() };
                    // The scan code is the low byte of High, which is bits 16–23 of the key
                    // message's lParam.
                    uint scanCode = (uint)(dword.High & 0xff);
                    // True when bit 31 of lParam (the transition state) is clear, which holds for
                    // key-down and sys-key-down messages. False selects the key-up handler below.
                    var isKeyDown = (dword.Value & 0x80000000) == 0;

                    // While an IME is composing, wParam carries VK_PROCESSKEY instead of the real
                    // key, so the key is recovered from the scan code.
                    if (keycode == vkProcessKey)
                    {
                        // Bit 24 of lParam marks an extended key. The 0xE000 prefix makes mapping
                        // type 3 return the extended key, e.g. scan code 0x1D becomes 0xE01D,
                        // right Ctrl rather than left.
                        if ((dword.High & 0x100) != 0)
                        {
                            scanCode += 0xe000;
                        }

                        // Convert the scanCode into a virtual key 
                        keycode = (int)Win32.MapVirtualKey(scanCode, 3);//convert to mappingType VK_EX
                    }

                    // A scan code with no mapping yields 0, which equals Keys.None, and then
                    // nothing is forwarded.
                    if (keycode != (int)Keys.None)
                    {
                        var keyArgs = new KeyEventArgs((Keys)keycode);
                        Action<object, KeyEventArgs, uint> handler = _keyboardController.KeyDownHandler;
                        if (!isKeyDown)
                        {
                            handler = _keyboardController.KeyUpHandler;
                        }
                        // The whole lParam goes along with the key, so the controller gets the
                        // scan code and flags as well as the virtual key.
                        handler(this, keyArgs, (uint)dword.Value);
                    }
                    break;
            }
        }

        /// <summary>
        /// Logged once per Start as a single line. Password is not among the values.
        /// </summary>
        private void LoggingSettings()
        {
            const string separateOn = ": ";
            const string separateOff = ", ";

            _localLogger.Info($"Startup configuration:");
            _localLogger.Info(
                $"{nameof(RemoteHostAddress)}{separateOn}{RemoteHostAddress}{separateOff}{nameof(Port)}{separateOn}{Port}{separateOff}" +
                $"{nameof(AllowCopyRect)}{separateOn}{AllowCopyRect}{separateOff}" +
                $"{nameof(AllowedPingTimeout)}{separateOn}{AllowedPingTimeout}{separateOff}" +
                $"{nameof(AllowJPEG)}{separateOn}{AllowJPEG}{separateOff}" +
                $"{nameof(AutoReconnect)}{separateOn}{AutoReconnect}{separateOff}" +
                $"{nameof(ClipboardEnabled)}{separateOn}{ClipboardEnabled}{separateOff}" +
                $"{nameof(ClipboardEncoding)}{separateOn}{ClipboardEncoding}{separateOff}" +
                $"{nameof(ConnectionCheckInterval)}{separateOn}{ConnectionCheckInterval}{separateOff}" +
                $"{nameof(ConnectionMode)}{separateOn}{ConnectionMode}{separateOff}" +
                $"{nameof(CursorTrackingMode)}{separateOn}{CursorTrackingMode}{separateOff}" +
                $"{nameof(CustomCompressionLevel)}{separateOn}{CustomCompressionLevel}{separateOff}" +
                $"{nameof(ForceFullUpdateRequests)}{separateOn}{ForceFullUpdateRequests}{separateOff}" +
                $"{nameof(IgnoreInput)}{separateOn}{IgnoreInput}{separateOff}" +
                $"{nameof(IsAutoScale)}{separateOn}{IsAutoScale}{separateOff}" +
                $"{nameof(IsSessionShared)}{separateOn}{IsSessionShared}{separateOff}" +
                $"{nameof(JpegQualityLevel)}{separateOn}{JpegQualityLevel}{separateOff}" +
                $"{nameof(PauseUpdates)}{separateOn}{PauseUpdates}{separateOff}" +
                $"{nameof(PixelFormat)}{separateOn}{PixelFormat}{separateOff}" +
                $"{nameof(PreferredEncoding)}{separateOn}{PreferredEncoding}{separateOff}" +
                $"{nameof(SuppressDefaultHandlers)}{separateOn}{SuppressDefaultHandlers}{separateOff}" +
                $"{nameof(TightSecurityEnabled)}{separateOn}{TightSecurityEnabled}{separateOff}" +
                $"{nameof(UpdateRequestsDelay)}{separateOn}{UpdateRequestsDelay}{separateOff}" +
                $"{nameof(UpdatesFlushingTimeout)}{separateOn}{UpdatesFlushingTimeout}{separateOff}" +
                $"{nameof(UseUpdatesCollecting)}{separateOn}{UseUpdatesCollecting}"
            );
        }

        #endregion
    }
}
