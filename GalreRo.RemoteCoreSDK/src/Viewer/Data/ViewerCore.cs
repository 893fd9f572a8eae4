/*
 * Runs one RFB viewer session. StartAsync opens a connection, then RunSession starts Session on
 * the thread pool. Session builds the protocol, performs the handshake, sends the pixel format and
 * encodings, starts update requesting and the connection checker, and then runs the message loop
 * until cancelled. Stop is the single exit: it cancels the shared token, closes the stream, sets
 * the final state, raises the matching event and releases WaitTermination. Setters store values in
 * Settings and send them only through ConnectedProtocol. Drawn updates are flushed to observers at
 * once or collected by a timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.RFB;
using GalreRo.RemoteCoreSDK.Viewer.Extensions;
using GalreRo.RemoteCoreSDK.Viewer.Network;
using GalreRo.RemoteCoreSDK.Viewer.Exceptions;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.RFB.Protocol;
using GalreRo.RemoteCoreSDK.Viewer.Utils;
using GalreRo.RemoteCoreSDK.Viewer.Utils.Extension;
using Timer = System.Threading.Timer;

namespace GalreRo.RemoteCoreSDK.Viewer.Data {
    public enum AutoReconnectMode {
        Disabled,
        OnlyAfterSuccessfulConnection,
        Always
    }

    /// <summary>
    /// Core states
    /// </summary>
    public enum ViewerState {
        /// <summary>
        /// New is the enum's zero, so State starts here and WaitTermination returns at once while
        /// still in it.
        /// </summary>
        New,
        Connecting,
        Established,
        AuthRequired,
        AuthFailed,
        Connected,
        Error,
        Disconnected,
        TightAuthCapabilityRequired,
        /// <summary>
        /// The core has been disposed.
        /// </summary>
        ShutDown
    }

    public enum ConnectedViewMode {
        None = -1,
        RemoteDesktop = 0,
        FileTransfer = 1
    }

    /// <summary>
    /// The numbers match the RFB protocol's encoding-type identifiers. The Description attribute
    /// holds the display name.
    /// </summary>
    public enum ViewerEncodings : uint {
        [Description("Raw")]
        Raw = 0,
        [Description("RRE")]
        RRE = 2,
        [Description("Hextile")]
        Hextitle = 5,
        [Description("Tight")]
        Tight = 7,
        [Description("ZRLE")]
        ZRLE = 16
    }

    /// <summary>
    /// One RFB session: connects, runs the handshake, keeps the local frame buffer drawn from the
    /// server's updates, and sends input and settings. Made by ViewerCoreFactory.
    /// </summary>
    public class ViewerCore : IViewerCore
    {
        /// <summary>
        /// This connector is shared with the connector, communications, protocol and update
        /// requester. Its InitPassed flag is set once the handshake succeeds.
        /// </summary>
        private readonly LoggersConnector _loggersConnector = new LoggersConnector();
        private readonly ISdkLogger _logger;
        private readonly FrameBufferRenderer _renderer;
        private readonly List<IViewerCoreExtension> _extensions = new List<IViewerCoreExtension>();
        /// <summary>
        /// This source is never recreated. Stop cancels it, and every session component receives
        /// its token.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Stop completes this task last, and WaitTermination blocks on it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _terminated = new TaskCompletionSource<bool>();
        /// <summary>
        /// Guards State and _stopping, so concurrent calls to Stop or SetState see one consistent
        /// value.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Guards _lastFlush and _flushTimer, which the update handler and the timer callback both
        /// touch.
        /// </summary>
        private readonly object _flushLock = new object();
        private AsyncConnector _connector;
        private Stream _stream;
        private RfbProtocol _protocol;
        private UpdateRequester _updateRequester;
        private ConnectionChecker _connectionChecker;
        /// <summary>
        /// MinValue lies far in the past, so the first collected update is flushed immediately
        /// instead of waiting out the timeout.
        /// </summary>
        private DateTime _lastFlush = DateTime.MinValue;
        private Timer _flushTimer;
        /// <summary>
        /// Set once by the first Stop and never cleared. It also tells Session's catch that a
        /// failure came from a deliberate stop.
        /// </summary>
        private bool _stopping;
        private bool _disposed;

        internal ViewerCore()
        {
            _logger = _loggersConnector.CreateLocalLogger(nameof(ViewerCore));
            _renderer = new FrameBufferRenderer(this);
        }

        internal CoreSettings Settings { get; } = CoreSettings.Default;

        public CoreEventsProvider EventsProvider { get; } = new CoreEventsProvider();

        public ViewerState State { get; private set; }

        [Obsolete("Use ViewerCoreEx method IsStarted instead")]
        public bool WasStarted => this.IsStarted();

        public Size FrameBufferSize => _renderer.BufferSize;

        public DesktopConfiguration DesktopConfiguration { get; private set; }

        /// <summary>
        /// Before a session exists, the format is derived from the configured BppType.
        /// </summary>
        internal FrameBufferPixelFormat PixelFormat => _protocol?.Format ?? RfbProtocol.GetPixelFormat(Settings.PixelFormat);

        public string Password { get; set; }

        [Obsolete("All Dispatcher related functionality will be removed in a future major release")]
        public uint? DispatcherHostId { get; set; }

        public bool IsSessionShared
        {
            get => Settings.IsShared;
            set => Settings.IsShared = value;
        }

        public bool UseUpdatesCollecting
        {
            get => Settings.CollectUpdates;
            set => Settings.CollectUpdates = value;
        }

        public int UpdatesFlushingTimeout
        {
            get => Settings.UpdatesFlushingTimeout;
            set => Settings.UpdatesFlushingTimeout = value;
        }

        public bool RequestUpdates
        {
            get => Settings.RequestUpdates;
            set
            {
                Settings.RequestUpdates = value;
                // This pauses or resumes the live requester. Before the session starts, Session
                // applies the stored value itself.
                _updateRequester?.PauseUpdating(!value);
            }
        }

        public CursorTrackingMode CursorTrackingMode
        {
            get => Settings.CursorMode;
            set
            {
                // Cursor shapes are drawn locally only in TrackLocally mode. Encodings are resent
                // or a full refresh is requested only when SetCursorMode reports it is needed.
                var (updateEncodings, requestFullUpdate) = Settings.SetCursorMode(value);
                _renderer.SetIgnoreCursorUpdates(value != CursorTrackingMode.TrackLocally);
                if (updateEncodings)
                    SendEncodings();
                if (requestFullUpdate == true)
                    RefreshFrameBufferAsync();
            }
        }

        public int ConnectionCheckInterval
        {
            get => Settings.ConnectionCheckInterval;
            set => Settings.ConnectionCheckInterval = value;
        }

        public int AllowedPingTimeout
        {
            get => Settings.AllowedPingTimeout;
            set => Settings.AllowedPingTimeout = value;
        }

        public bool DesktopConfigurationEnabled
        {
            get => Settings.DesktopConfigurationEnabled;
            set
            {
                // An unchanged value returns early, so no redundant SetEncodings message is sent.
                if (Settings.DesktopConfigurationEnabled == value)
                    return;
                Settings.DesktopConfigurationEnabled = value;
                SendEncodings();
            }
        }

        public IReadOnlyCollection<IViewerCoreExtension> RegisteredExtensions => _extensions.AsReadOnly();

        public void SetLogger(ILogger logger) => _loggersConnector.SetLogger(logger);

        public async Task StartAsync(string host, int port)
        {
            // The state changes before connecting, so observers see Connecting even when the
            // attempt fails.
            SetState(ViewerState.Connecting);
            _connector = new AsyncConnector(host, port, _loggersConnector);
            string failure = null;
            // The handler captures the reason in a local variable, which is checked once
            // ConnectAsync completes.
            _connector.Failed += (reason, exception) => failure = reason;
            await _connector.ConnectAsync().ConfigureAwait(false);
            if (failure != null)
            {
                Stop(failure, StopReason.Error);
                return;
            }
            // A Stop while connecting has closed the connection already.
            if (_stopping)
                return;
            // The session starts on the thread pool and is not awaited, so StartAsync finishes
            // once the connection is up.
            RunSession(_connector.GetStream());
        }

        [Obsolete("Use StartAsync instead")]
        public void Start(string host, ushort port, bool sharedFlag)
        {
            IsSessionShared = sharedFlag;
            StartAsync(host, port).GetAwaiter().GetResult();
        }

        public void Start(Stream stream, bool sharedFlag)
        {
            IsSessionShared = sharedFlag;
            SetState(ViewerState.Connecting);
            RunSession(stream);
        }

        public void Start(Socket socket, bool sharedFlag)
        {
            // Passing true makes the stream own the socket, so the stream disposed in Stop closes
            // the socket too.
            Start(new NetworkStream(socket, true), sharedFlag);
        }

        public Task StartAsync(ConnectionDetails connectionDetails)
        {
            // An empty password keeps the one already set. A missing port falls back to 5900, the
            // standard VNC port.
            if (!string.IsNullOrEmpty(connectionDetails.Password))
                Password = connectionDetails.Password;
            return StartAsync(connectionDetails.HostAddress, connectionDetails.Port ?? 5900);
        }

        private void RunSession(Stream stream)
        {
            // The stream is kept so that Stop can dispose it and unblock pending reads.
            _stream = stream;
            Task.Run(() => Session(stream));
        }

        private async Task Session(Stream stream)
        {
            // One token is shared by communications, the update requester, the connection checker
            // and the message loop. Cancelling _cts ends them all.
            var token = _cts.Token;
            try
            {
                var communications = new CommunicationsProvider(stream, _loggersConnector, token);
                _protocol = new RfbProtocol(this, communications, _renderer, _loggersConnector);
                // Extensions receive the writer only here, so an extension registered after this
                // point never gets SetOutput.
                foreach (var extension in _extensions)
                    extension.SetOutput(communications.Writer);
                SetState(ViewerState.Established);
                await _protocol.Handshake(IsSessionShared).ConfigureAwait(false);
                // Reached only after a successful handshake. An authentication failure throws
                // before this line.
                _loggersConnector.InitPassed = true;

                // The pixel format and encodings are sent before any update request, so the first
                // update arrives in the chosen format.
                await _protocol.SetPixelFormat(Settings.PixelFormat).ConfigureAwait(false);
                await _protocol.SetEncodings(Settings.Encodings).ConfigureAwait(false);
                // The handler is subscribed before the requester runs, so no drawn update misses a
                // flush.
                _protocol.UpdateProceeded += OnUpdateProceeded;
                _updateRequester = new UpdateRequester(_loggersConnector, _renderer, StopOnError, token);
                _updateRequester.SetDeferInterval(Settings.DeferUpdateRequest);
                _updateRequester.SetForceFullUpdateRequest(Settings.ForceFullUpdate);
                _updateRequester.PauseUpdating(!Settings.RequestUpdates);
                // Connected is set before Run, because ConnectedProtocol, and with it all input
                // and setting sends, works only in this state.
                SetState(ViewerState.Connected);
                await _updateRequester.Run(_protocol).ConfigureAwait(false);
                // The checker starts only after Run returns, then runs beside the message loop,
                // which is awaited until the token is cancelled or a read fails.
                _connectionChecker = new ConnectionChecker(this, _protocol);
                _ = Task.Run(() => _connectionChecker.DoWork(token));
                await new MessageLoop(this, _protocol).DoWork(token).ConfigureAwait(false);
            }
            catch (AuthenticationException e)
            {
                // Authentication errors are reported as AuthFailed along with their type, even
                // though Stop ignores a second call.
                Stop(Messages.AuthFailed, StopReason.AuthError, e.Type);
            }
            catch (Exception e) when (!_stopping)
            {
                _logger.Error("Session failed", e);
                Stop(e is ViewerCoreException ? e.Message : Messages.ConnectionClosed, StopReason.Error);
            }
            catch (Exception)
            {
                // The session was stopped on purpose.
            }
        }

        /// <summary>
        /// Asks the consumer for the password, offering the predefined one first. An empty answer
        /// is asked again once unless zero-length passwords are allowed; no answer cancels.
        /// </summary>
        internal string AskPassword()
        {
            // A Password already set is offered as the predefined answer. With no handler and no
            // Password, RequestPassword returns null and the request is cancelled.
            SetState(ViewerState.AuthRequired);
            var predefined = !string.IsNullOrEmpty(Password);
            var password = RequestPassword(predefined);
            if (password == string.Empty && !GlobalCoreSettings.AllowZeroPasswords)
                password = RequestPassword(false);
            if (password == null || password == string.Empty && !GlobalCoreSettings.AllowZeroPasswords)
                throw new AuthenticationCanceledException();
            return password;
        }

        /// <summary>
        /// The dispatcher host id: the consumer's answer, else the one set on the core or in the
        /// settings. None stops the session.
        /// </summary>
        internal uint AskDispatcherHostId()
        {
            var args = new RequestDispatcherDataEventArgs(Settings.PredefinedDispatcherId.HasValue);
            // A handler's answer replaces DispatcherHostId even when it is null. Without a
            // handler, the stored id is used first, then the settings.
            DispatcherHostId = EventsProvider.OnRequestDispatcherData(this, args)
                ? args.HostId
                : DispatcherHostId ?? Settings.PredefinedDispatcherId;
            return DispatcherHostId ?? throw new ViewerCoreException(Messages.SessionInitializationFailed);
        }

        /// <summary>
        /// The consumer picks one of the Tight auth capabilities; with nobody asked, the first.
        /// </summary>
        internal TightSecurityTypes? AskTightAuthCapability(List<TightSecurityTypes> supported)
        {
            SetState(ViewerState.TightAuthCapabilityRequired);
            var args = new RequestTightAuthCapabilityEventArgs(supported);
            // With no handler, an empty list makes supported[0] throw. A handler may also leave
            // SelectedCapability null.
            return EventsProvider.OnRequestTightAuthCapability(this, args) ? args.SelectedCapability : supported[0];
        }

        private string RequestPassword(bool predefined)
        {
            var args = new RequestPasswordEventArgs(predefined);
            // Without a handler, only the predefined request yields a value: the stored Password.
            if (!EventsProvider.OnRequestPassword(this, args))
                return predefined ? Password : null;
            return args.Password;
        }

        /// <summary>
        /// Adapts Stop to the task-returning error callback that UpdateRequester expects.
        /// </summary>
        private Task StopOnError(string message)
        {
            Stop(message, StopReason.Error);
            return Task.CompletedTask;
        }

        public void Stop()
        {
            Stop(Messages.StoppedByUser, StopReason.StopByUser);
        }

        /// <summary>
        /// Ends the session once: the reason decides the final state and the event raised.
        /// </summary>
        internal void Stop(string message, StopReason reason, AuthErrorType authErrorType = AuthErrorType.AuthError)
        {
            // The first caller wins under the lock, and every later Stop returns here without
            // doing anything.
            lock (_stateLock)
            {
                if (_stopping)
                    return;
                _stopping = true;
            }
            _logger.Info($"Stopping: {message}");
            // Extensions stop their work first, so what fails as the connection closes is theirs to ignore.
            foreach (var extension in _extensions)
                (extension as IFileTransferExtension)?.Reset();
            // Cancelling before disposing lets the loops exit on the token rather than on a
            // disposed stream.
            _cts.Cancel();
            _updateRequester?.Stop();
            _flushTimer?.Dispose();
            _stream?.Dispose();
            _connector?.Dispose();
            // An AuthError ends in AuthFailed and an Error ends in Error. Any other reason,
            // including StoppedByUser and StoppedByDisposing, ends in Disconnected.
            switch (reason)
            {
                case StopReason.AuthError:
                    SetState(ViewerState.AuthFailed);
                    EventsProvider.OnAuthError(this, new AuthErrorEventArgs(message, authErrorType));
                    break;
                case StopReason.Error:
                    SetState(ViewerState.Error);
                    EventsProvider.OnError(this, new ErrorEventArgs(message));
                    break;
                default:
                    SetState(ViewerState.Disconnected);
                    EventsProvider.OnDisconnected(this, new DisconnectedEventArgs(message));
                    break;
            }
            // Completed after the state change and the event call have returned, so waiters resume
            // after the handlers.
            _terminated.TrySetResult(true);
        }

        public void WaitTermination()
        {
            // A core that was never started has nothing to wait for. Otherwise this blocks until
            // some Stop runs.
            if (State != ViewerState.New)
                _terminated.Task.Wait();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // If the session was already stopped, this Stop returns early and the state still
            // moves to ShutDown.
            Stop(Messages.StoppedByDisposing, StopReason.StopByUser);
            SetState(ViewerState.ShutDown);
            _updateRequester?.Dispose();
            _renderer.Dispose();
        }

        private void SetState(ViewerState state)
        {
            lock (_stateLock)
            {
                // Repeating the same state raises no duplicate OnStateChanged event.
                if (State == state)
                    return;
                State = state;
            }
            // Raised after the lock is released, so a slow handler does not hold up Stop or other
            // state changes.
            EventsProvider.OnStateChanged(this, state);
        }

        public string GetProtocolString() => _protocol?.ProtocolString;

        public string GetRemoteDesktopName() => _protocol?.DesktopName;

        [Obsolete("Should be replaced by RequestUpdates")]
        public void StopUpdating() => RequestUpdates = false;

        [Obsolete("Should be replaced by RequestUpdates")]
        public void ResumeUpdating() => RequestUpdates = true;

        [Obsolete("It's recommended to use RefreshFrameBufferAsync instead")]
        public void RefreshFrameBuffer() => RefreshFrameBufferAsync().GetAwaiter().GetResult();

        /// <summary>
        /// Before a session starts there is no requester, and the call completes immediately.
        /// </summary>
        public Task RefreshFrameBufferAsync() => _updateRequester?.RefreshFrameBuffer() ?? Task.CompletedTask;

        [Obsolete("It is recommended to use SendCutTextEventAsync")]
        public void SendCutTextEvent(string cutText) => SendCutTextEventAsync(cutText).GetAwaiter().GetResult();

        public Task SendCutTextEventAsync(string cutText) =>
            ConnectedProtocol?.SendCutText(cutText, Settings.ClipboardEncoding) ?? Task.CompletedTask;

        [Obsolete("It is recommended to use SendKeyboardEventAsync instead")]
        public void SendKeyboardEvent(bool downFlag, uint key) => SendKeyboardEventAsync(downFlag, key).GetAwaiter().GetResult();

        public Task SendKeyboardEventAsync(bool downFlag, uint key) =>
            ConnectedProtocol?.SendKeyEvent(downFlag, key) ?? Task.CompletedTask;

        [Obsolete("It is recommended to use SendPointerEventAsync instead")]
        public void SendPointerEvent(byte buttonMask, int x, int y) => SendPointerEventAsync(buttonMask, x, y).GetAwaiter().GetResult();

        public Task SendPointerEventAsync(byte bitmask, int x, int y)
        {
            // The renderer gets the local cursor event even when nothing is sent to the server.
            _renderer.LocalCursorEvent(bitmask, new Point(x, y));
            return ConnectedProtocol?.SendPointerEvent(bitmask, x, y) ?? Task.CompletedTask;
        }

        /// <summary>
        /// This is null outside Connected, so input and setting sends made before the handshake or
        /// after a stop are dropped as completed tasks.
        /// </summary>
        private RfbProtocol ConnectedProtocol => State == ViewerState.Connected ? _protocol : null;

        public void SetPreferredEncoding(EncodingTypes encodingType)
        {
            // The Settings.Set methods return true only on a change, so encodings are resent only
            // when they differ.
            if (Settings.SetPreferredEncoding(encodingType))
                SendEncodings();
        }

        public void AllowCopyRect(bool allow)
        {
            if (Settings.SetCopyRectEnabled(allow))
                SendEncodings();
        }

        public void SetJpegQuality(JpegQualityCode newJpegQualityCode)
        {
            if (Settings.SetJpegQuality(newJpegQualityCode))
                SendEncodings();
        }

        public void SetCompression(CompressionCode newCompressionCode)
        {
            if (Settings.SetCustomCompression(newCompressionCode))
                SendEncodings();
        }

        [Obsolete("Should be replaced by CursorMode")]
        public void EnableCursorShapeUpdates(bool enabled) =>
            CursorTrackingMode = enabled ? CursorTrackingMode.TrackLocally : CursorTrackingMode.TrackRemote;

        [Obsolete("Should be replaced by CursorMode")]
        public void IgnoreCursorShapeUpdates(bool ignored) =>
            CursorTrackingMode = ignored ? CursorTrackingMode.DontShow : CursorTrackingMode.TrackLocally;

        public void DeferUpdateRequests(int milliseconds)
        {
            Settings.DeferUpdateRequest = milliseconds;
            // The value is stored for the next session and also forwarded to a running requester.
            _updateRequester?.SetDeferInterval(milliseconds);
        }

        public void ForceFullUpdateRequests(bool forceUpdate)
        {
            Settings.ForceFullUpdate = forceUpdate;
            _updateRequester?.SetForceFullUpdateRequest(forceUpdate);
        }

        [Obsolete("Use SetPixelFormatAsync instead")]
        public void SetPixelFormat(BppType newFormat) => SetPixelFormatAsync(newFormat).GetAwaiter().GetResult();

        public Task SetPixelFormatAsync(BppType newFormat)
        {
            // An unchanged format sends nothing. A changed one is stored, and it is sent only
            // while connected.
            if (!Settings.SetPixelFormat(newFormat))
                return Task.CompletedTask;
            return ConnectedProtocol?.SetPixelFormat(newFormat) ?? Task.CompletedTask;
        }

        public void SetTightSecurityEnabled(bool enabled) => Settings.IsTightEnabled = enabled;

        public void SetClipboardEncoding(Encoding encoding) => Settings.ClipboardEncoding = encoding;

        public void FrameBufferCapture()
        {
            // With a running session, the capture goes through the requester. Otherwise the
            // renderer captures its buffer directly.
            if (_updateRequester != null)
                _updateRequester.CaptureFramebuffer();
            else
                _renderer.Capture();
        }

        public void RegisterExtension(IViewerCoreExtension extension) => _extensions.Add(extension);

        public void AttachCoreEvents(ICoreObserver coreObserver) => EventsProvider.Attach(coreObserver);

        public void DetachCoreEvents(ICoreObserver coreObserver) => EventsProvider.Detach(coreObserver);

        /// <summary>
        /// Takes every value of settings; on a live session the changed ones are sent at once.
        /// </summary>
        public async Task ApplySettings(CoreSettings settings)
        {
            // The encoding list is taken as a snapshot first, so a single SetEncodings is sent at
            // the end if any encoding-related value changed.
            var encodings = Settings.Encodings;
            IsSessionShared = settings.IsShared;
            Settings.IsTightEnabled = settings.IsTightEnabled;
            Settings.PredefinedPassword = settings.PredefinedPassword;
            // A null predefined password leaves the current Password as it is.
            if (settings.PredefinedPassword != null)
                Password = settings.PredefinedPassword;
            Settings.PredefinedDispatcherId = settings.PredefinedDispatcherId;
            Settings.ClipboardEncoding = settings.ClipboardEncoding;
            ForceFullUpdateRequests(settings.ForceFullUpdate);
            DeferUpdateRequests(settings.DeferUpdateRequest);
            Settings.SetCollectUpdates(settings.CollectUpdates);
            Settings.SetUpdatesFlushingTimeout(settings.UpdatesFlushingTimeout);
            RequestUpdates = settings.RequestUpdates;
            ConnectionCheckInterval = settings.ConnectionCheckInterval;
            AllowedPingTimeout = settings.AllowedPingTimeout;
            Settings.ViewOnly = settings.ViewOnly;
            Settings.PreferredEncoding = settings.PreferredEncoding;
            Settings.IsCopyRectEnabled = settings.IsCopyRectEnabled;
            Settings.JpegQuality = settings.JpegQuality;
            Settings.CustomCompression = settings.CustomCompression;
            // This writes Settings directly rather than through the property, so the change is
            // sent only by the comparison below. The CursorTrackingMode setter may still send on
            // its own.
            Settings.DesktopConfigurationEnabled = settings.DesktopConfigurationEnabled;
            CursorTrackingMode = settings.CursorMode;
            if (!encodings.SequenceEqual(Settings.Encodings))
                await SendEncodings().ConfigureAwait(false);
            // The pixel format comes last and is skipped when unchanged.
            await SetPixelFormatAsync(settings.PixelFormat).ConfigureAwait(false);
        }

        private Task SendEncodings() => ConnectedProtocol?.SetEncodings(Settings.Encodings) ?? Task.CompletedTask;

        public void ResetConnectionChecker() => _connectionChecker?.Reset();

        public void ReserveFramebuffer(Rectangle update, Action<FrameBuffer> callback)
        {
            // The callback reads the frame buffer while holding the renderer's SyncRoot.
            lock (_renderer.SyncRoot)
                callback(_renderer.FrameBuffer);
        }

        internal void OnDesktopConfiguration(DesktopConfigurationData data)
        {
            var configuration = new DesktopConfiguration(data);
            // The first configuration is compared with null and is therefore always raised. An
            // identical layout afterwards raises nothing.
            if (configuration.Equals(DesktopConfiguration))
                return;
            DesktopConfiguration = configuration;
            EventsProvider.OnDesktopConfigurationChanged(this, new DesktopConfigurationChangedEventArgs(configuration));
        }

        private Task OnUpdateProceeded()
        {
            // Without collecting, every processed update is flushed at once.
            if (!UseUpdatesCollecting)
            {
                FlushUpdates();
                return Task.CompletedTask;
            }
            lock (_flushLock)
            {
                // Example: with a 100 ms timeout and the last flush 30 ms ago, wait is 70 ms, so a
                // one-shot timer is set. If the last flush was 150 ms ago, the update is flushed
                // now. Only one timer is pending at a time.
                var wait = _lastFlush.AddMilliseconds(UpdatesFlushingTimeout) - DateTime.UtcNow;
                if (wait <= TimeSpan.Zero)
                    FlushUpdates();
                else if (_flushTimer == null)
                    _flushTimer = new Timer(_ => FlushUpdates(), null, wait, Timeout.InfiniteTimeSpan);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raises FrameBufferUpdated with the regions drawn since the last flush.
        /// </summary>
        internal void FlushUpdates()
        {
            lock (_flushLock)
            {
                // The pending timer is cleared and the flush time reset, so the next update
                // measures its wait from now.
                _flushTimer?.Dispose();
                _flushTimer = null;
                _lastFlush = DateTime.UtcNow;
            }
            // Updates are taken outside the flush lock. The event fires only when something was
            // drawn since the last flush.
            var updates = _renderer.TakeUpdates();
            if (updates.Count > 0)
                EventsProvider.OnFrameBufferUpdated(this, new FrameBufferUpdatedEventArgs(this, updates));
        }
    }
}
