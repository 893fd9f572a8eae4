/*
 * Owns the viewer core a consumer works with and replaces it when connections fail. Outside Always
 * mode, Start runs one core through the consumer's start callback and adopts it on its first
 * Connected state. In Always mode, or after that first connection in OnlyAfterSuccessfulConnection
 * mode, a background loop checks the current core every ten seconds and builds, starts and awaits
 * a fresh core once it is done. Core events reach the consumer and are mirrored into State, and
 * errors, auth failures and disconnects drop the current core. Two completion sources let the loop
 * wait for a core's reply or for TryReconnect.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Utils.Extension;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    public class CoreManager : IDisposable
    {
        /// <summary>
        /// Raised by SetState only when the mirrored state actually changes.
        /// </summary>
        public event Action<ViewerState> StateChanged;

        /// <summary>
        /// The setter only stores the mode and neither starts nor stops the loop, which reads the
        /// mode in Start, on the first connection and on every pass.
        /// </summary>
        public AutoReconnectMode AutoReconnectMode
        {
            get => _autoReconnectMode;
            set
            {
                _autoReconnectMode = value;
            }
        }
        public IViewerCore Core => _core;
        public ViewerState State { get; private set; }
        public bool IsStarted => _core?.IsStarted() == true;
        public bool IsConnected => _core.IsConnected();

        private Task _reconnectTask = null;
        /// <summary>
        /// Completed by OnStateChanged with the connecting core's reply and awaited by the loop;
        /// replaced, and the old one canceled, whenever the worker starts or stops.
        /// </summary>
        private TaskCompletionSource<ViewerState> _coreRepliedTcs = new TaskCompletionSource<ViewerState>();
        /// <summary>
        /// Completed by TryReconnect to release a loop that has run out of auth retries.
        /// </summary>
        private TaskCompletionSource<int> _tryReconnectTcs = new TaskCompletionSource<int>();
        private CancellationTokenSource _stopReconnect;
        private IViewerCore _core;
        /// <summary>
        /// Core the loop is starting; it becomes _core only on Connected, otherwise it is cleaned
        /// and disposed on the next attempt.
        /// </summary>
        private IViewerCore _connectingCore;
        /// <summary>
        /// First core made by Start outside Always mode, kept until it connects so that Stop can
        /// dispose it if it never does.
        /// </summary>
        private IViewerCore _startingCore;
        private readonly ICoreConsumer _consumer;
        /// <summary>
        /// Set when the consumer gives no password; it suppresses the auth error report that
        /// follows and is cleared whenever a core is cleaned.
        /// </summary>
        private bool _authCanceled;
        private volatile bool _isStarted;
        private AutoReconnectMode _autoReconnectMode;
        /// <summary>
        /// Becomes true on the starting core's first Connected state, so the loop starts once in
        /// OnlyAfterSuccessfulConnection mode; Stop resets it.
        /// </summary>
        private bool _hasConnected;
        private readonly ISdkLogger _logger;

        public CoreManager(ICoreConsumer consumer, LoggersConnector loggersConnector)
        {
            _consumer = consumer;
            _logger = loggersConnector.CreateLocalLogger(nameof(CoreManager));
        }

        /// <summary>
        /// Adopts an externally made core without disposing the previous one. Only StateChanged is
        /// attached, so the new core's password, error and disconnect events do not pass through
        /// this manager.
        /// </summary>
        public void SetCore(IViewerCore newCore)
        {
            // For the same instance nothing runs, so no duplicate handler is attached.
            if (ReferenceEquals(_core, newCore))
                return;

            // Refused while auto reconnect is on, because the loop swaps _core itself.
            if (_autoReconnectMode != AutoReconnectMode.Disabled)
            {
                throw new InvalidOperationException(
                    $"Attempt to change core when AutoReconnect is activated");
            }

            // A core that is still New or mid-connection is rejected, while null passes and clears
            // the current core.
            if (newCore != null && newCore.State != ViewerState.Connected
                && newCore.State != ViewerState.AuthFailed
                && newCore.State != ViewerState.Error
                && newCore.State != ViewerState.Disconnected)
            {
                throw new InvalidOperationException(
                    "Currently, you can only set connected core or core in the final state.");
            }
                
            if (newCore != null)
                newCore.EventsProvider.StateChanged += OnStateChanged;
                
            if (newCore != null)
                newCore.ApplySettings(_consumer.Settings);
            
            ChangeCore(newCore, false);
        }

        /// <summary>
        /// Comparing first means repeated states from several cores raise one event.
        /// </summary>
        private void SetState(in ViewerState state)
        {
            if (State == state)
                return;
            State = state;
            StateChanged?.Invoke(state);
        }

        public async Task Start()
        {
            // A second Start only logs and restarts nothing.
            if (_isStarted)
            {
                _logger.Debug($"The core cannot be started because the current start state: {_isStarted}");
                return;
            }

            _isStarted = true;

            // Always mode skips the first core: the loop counts a missing _core as done and builds
            // one on its first pass.
            if (_autoReconnectMode == AutoReconnectMode.Always)
            {
                StartConnectionWorker();
            }
            else
            {
                var firstCore = CreateCore();
                _startingCore = firstCore;
                // This lambda reacts only to Connected, and the handlers CreateCore attached still
                // route password, error and disconnect events.
                firstCore.EventsProvider.StateChanged += (sender, state) =>
                {
                    if (sender == null)
                        throw new ArgumentNullException(nameof(sender));
                    //Successful connection
                    if (state != ViewerState.Connected)
                        return;
                    ChangeCore((IViewerCore)sender, false);
                    _startingCore = null;
                    
                    // _hasConnected is set before ControlWorker so that its check passes, and only
                    // the first connection starts the loop.
                    if (AutoReconnectMode == AutoReconnectMode.OnlyAfterSuccessfulConnection
                        && !_hasConnected)
                    {
                        _hasConnected = true;
                        ControlWorker(AutoReconnectMode);
                    }

                    _hasConnected = true;
                };

                // Throws if the consumer's callback never started the core.
                await StartCore(firstCore).ConfigureAwait(false);
            }
        }

        public void Stop()
        {
            _logger.Debug("Stopping the current session");

            // Cancels the loop and its pending waits before any core is torn down.
            StopWorker();

            // If the current core reports started, it is dropped and disposed, which also notifies
            // the consumer; otherwise only the pending starting core is disposed.
            if (IsStarted)
            {
                ResetCore(true);
            }
            else
            {
                _startingCore?.Dispose();
            }

            _isStarted = false;
            _hasConnected = false;
            _connectingCore?.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        public void TryReconnect()
        {
            // Acts only while the loop's core sits in AuthFailed, where the loop blocks after its
            // retries run out; any other call is ignored.
            if (_connectingCore?.State == ViewerState.AuthFailed)
                _tryReconnectTcs.TrySetResult(0);
        }

        /// <summary>
        /// The consumer's callback has to call Start on the core; a core still New afterwards
        /// means it never did.
        /// </summary>
        private async Task StartCore(IViewerCore core)
        {
            await _consumer.StartCore(core).ConfigureAwait(false);
            if (core.State == ViewerState.New)
                throw new InvalidOperationException("No core Start method was invoked in the starter callback");
        }

        /// <summary>
        /// Drops and disposes the current core; a running loop then sees no core and reconnects on
        /// its next check.
        /// </summary>
        private void Fallback()
        {
            ResetCore(true);
        }

        /// <summary>
        /// For example, OnlyAfterSuccessfulConnection with _hasConnected true starts the loop,
        /// while Disabled, or that mode before any connection, stops it.
        /// </summary>
        private void ControlWorker(AutoReconnectMode autoReconnectMode)
        {
            var byConnectionAtFirst = autoReconnectMode == AutoReconnectMode.OnlyAfterSuccessfulConnection;
            if (autoReconnectMode == AutoReconnectMode.Always
                || (byConnectionAtFirst && _hasConnected))
            {
                StartConnectionWorker();
            }
            else
                StopWorker();
        }

        /// <summary>
        /// Each start gets a fresh token and fresh sources, and canceling the old sources releases
        /// anything still awaiting them.
        /// </summary>
        private void StartConnectionWorker()
        {
            if (_autoReconnectMode == AutoReconnectMode.Disabled)
                return;
            _stopReconnect = new CancellationTokenSource();
            Interlocked.Exchange(ref _coreRepliedTcs, new TaskCompletionSource<ViewerState>())?.TrySetCanceled();
            Interlocked.Exchange(ref _tryReconnectTcs, new TaskCompletionSource<int>())?.TrySetCanceled();
            _reconnectTask = ConnectionLoop();
        }

        private void StopWorker()
        {
            _stopReconnect?.Cancel();
            Interlocked.Exchange(ref _coreRepliedTcs, new TaskCompletionSource<ViewerState>())?.TrySetCanceled();
            Interlocked.Exchange(ref _tryReconnectTcs, new TaskCompletionSource<int>())?.TrySetCanceled();
            // Disposes the old loop task once it ends, without awaiting it here.
            _reconnectTask?.ContinueWith(t => t.Dispose());
        }

        /// <summary>
        /// The swap is atomic, but the steps after it are not: the consumer gets OnCoreChanged
        /// after the old core's handlers are removed and before it is disposed.
        /// </summary>
        private void ChangeCore(IViewerCore newCore, bool disposeOld)
        {
            var oldCore = Interlocked.Exchange(ref _core, newCore);

            if (newCore != null)
            {
                SetState(newCore.State);
            }
            else
            {
                SetState(ViewerState.Disconnected);
                // Dropping to no core is reported to the consumer as a disconnect with a null
                // core.
                _consumer.OnDisconnect(null);
            }

            // Detaching first keeps the old core's later events away from the named handlers.
            CleanCore(oldCore);

            _consumer.OnCoreChanged(newCore, oldCore);

            if (disposeOld && oldCore != null)
                oldCore.Dispose();
        }

        private void ResetCore(bool disposing)
        {
            // With no current core there is no state change and no consumer callback.
            if (_core == null)
                return;

            ChangeCore(null, disposing);
        }

        private void CleanCore(IViewerCore core)
        {
            if (core == null)
                return;

            core.EventsProvider.StateChanged -= OnStateChanged;
            core.EventsProvider.RequestPassword -= OnRequestPassword;
            core.EventsProvider.RequestDispatcherData -= OnRequestDispatcherData;
            core.EventsProvider.AuthError -= OnAuthError;
            core.EventsProvider.Error -= OnError;
            core.EventsProvider.Disconnected -= OnDisconnect;
            core.EventsProvider.RequestTightAuthCapability -= OnRequestTightAuthCapability;

            // A declined password belongs to one core, so the flag resets with it.
            _authCanceled = false;
        }

        private IViewerCore CreateCore()
        {
            var core = ViewerCoreFactory.Create();
                
            core.EventsProvider.StateChanged += OnStateChanged;
            core.EventsProvider.RequestPassword += OnRequestPassword;
            core.EventsProvider.RequestDispatcherData += OnRequestDispatcherData;
            core.EventsProvider.AuthError += OnAuthError;
            core.EventsProvider.Error += OnError;
            core.EventsProvider.Disconnected += OnDisconnect;
            core.EventsProvider.RequestTightAuthCapability += OnRequestTightAuthCapability;
            core.ApplySettings(_consumer.Settings);

            return core;
        }

        private void OnDisconnect(object sender, DisconnectedEventArgs e)
        {
            if (sender == null)
                throw new ArgumentNullException(nameof(sender));
                
            _consumer.OnDisconnect((IViewerCore)sender);
            Fallback();
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            if (sender == null)
                throw new ArgumentNullException(nameof(sender));
                
            _consumer.OnError((IViewerCore)sender, e.Message);
            // With reconnecting disabled nothing will restart the session, so Start is allowed
            // again.
            if (AutoReconnectMode == AutoReconnectMode.Disabled)
                _isStarted = false;
            Fallback();
        }

        /// <summary>
        /// Every core's state is mirrored, but only the loop's connecting core can complete the
        /// reply source. Its first final state completes the source; later ones are ignored.
        /// </summary>
        private void OnStateChanged(object sender, ViewerState state)
        {
            SetState(in state);

            if (sender != _connectingCore)
                return;
            
            _logger.Debug($"Connecting core state changed: {state}");
            switch (state)
            {
                case ViewerState.Connected: 
                case ViewerState.AuthFailed: 
                case ViewerState.Error: 
                case ViewerState.Disconnected: 
                    _coreRepliedTcs.TrySetResult(state); 
                    break;
            }

        }

        private void OnRequestPassword(object sender, RequestPasswordEventArgs args)
        {
            // A predefined password may come back null without effect; otherwise a null password
            // marks the auth as canceled and stops the consumer.
            args.Password = _consumer.RequestPassword(args.IsPasswordPredefined);
            if (!args.IsPasswordPredefined && args.Password == null)
            {
                _authCanceled = true;
                _consumer.Stop();
            }
        }

        private void OnRequestTightAuthCapability(object sender, RequestTightAuthCapabilityEventArgs args)
        {
            args.SelectedCapability = _consumer.RequestTightAuthCapability(args.SupportedTightAuthCapabilities);
        }

        private void OnRequestDispatcherData(object sender, RequestDispatcherDataEventArgs args)
        {
            args.HostId = _consumer.RequestDispatcherId(args.IsHostIdPredefined);
        }

        private void OnAuthError(object sender, AuthErrorEventArgs args)
        {
            if (sender == null)
                throw new ArgumentNullException(nameof(sender));

            // Not reported after a declined password, because the consumer was already stopped.
            if (!_authCanceled)
                _consumer.OnAuthError((IViewerCore)sender, args.Message, args.Type);

            if (AutoReconnectMode == AutoReconnectMode.Disabled)
                _isStarted = false;

            Fallback();
        }

        private async Task ConnectionLoop()
        {
            if (_autoReconnectMode == AutoReconnectMode.Disabled)
                return;

            var token = _stopReconnect.Token;

            // The post-decrement in the AuthFailed case allows two retries: 2>0 and 1>0 pass, then
            // 0>0 fails and the loop waits for TryReconnect with the counter at -1. Only Connected
            // restores it, so after a manual retry the next AuthFailed waits again.
            var authAttempts = 2;
            while (!token.IsCancellationRequested)
            {

                if (_autoReconnectMode == AutoReconnectMode.Disabled)
                    return;

                // A null core counts as done, so the first pass in Always mode connects at once,
                // while a live core is checked again every ten seconds.
                if (!(_core?.State.IsDone() ?? true)) 
                {
                    _logger.Trace("Core is working fine. Waiting to next check...");
                    // Cancellation throws out of the delay and ends the loop task.
                    await Task.Delay(10000, token).ConfigureAwait(false);
                    continue;
                }

                _logger.Debug("Core is broken. Start reconnecting attempt");


                _logger.Debug("Recreating the core to connect...");

                // The previous attempt's core, if it never connected, is detached and disposed
                // here.
                CleanCore(_connectingCore);
                _connectingCore?.Dispose();
                // A new source for each attempt, made once the old core's handlers are gone, so
                // none of its late states can complete it.
                _coreRepliedTcs = new TaskCompletionSource<ViewerState>();
                _connectingCore = CreateCore();


                _logger.Debug("The core is created. Starting...");

                // A Stop during the callback is noticed only after the callback returns.
                await _consumer.StartCore(_connectingCore).ConfigureAwait(false);

                if (token.IsCancellationRequested)
                {
                    _logger.Debug("Reconnecting has stopped. Exit the loop.");
                    return;
                }

                _logger.Debug("Waiting the core to the reply...");
                // Read after the new source was made, so it waits on this attempt's source, and
                // StopWorker canceling it throws and ends the loop.
                var state = await CoreRepliedTask.ConfigureAwait(false);
                _logger.Debug($"Core state: {state}");

                switch (state)
                {
                    case ViewerState.Connected:
                        _logger.Debug("Successful connection. Accepting the core...");
                        // Unlike the first connection in Start, the old core is disposed here.
                        ChangeCore(_connectingCore, true);
                        _connectingCore = null;
                        authAttempts = 2;
                        break;
                    case ViewerState.AuthFailed when authAttempts-- > 0:
                    case ViewerState.Error:
                    case ViewerState.Disconnected:
                        _logger.Debug("Connection failed. Going to be reconnected.");
                        // Error, Disconnected and AuthFailed with retries left all wait three
                        // seconds before the next pass.
                        await Task.Delay(3000, token).ConfigureAwait(false);
                        break;

                    case ViewerState.AuthFailed:
                        _logger.Debug($"AuthFailed. No attempts last. Waiting for TryReconnectCommand...");
                        // Blocks until TryReconnect completes the source or StopWorker cancels it.
                        await TryReconnectTask.ConfigureAwait(false);
                        // A fresh source, so the next exhausted run waits for another
                        // TryReconnect.
                        _tryReconnectTcs = new TaskCompletionSource<int>();
                        break;
                }
            }
        }

        /// <summary>
        /// Both properties read the field on each access, so they follow every replacement of the
        /// sources.
        /// </summary>
        private Task<ViewerState> CoreRepliedTask => _coreRepliedTcs.Task;
        private Task<int> TryReconnectTask => _tryReconnectTcs.Task;
    }
}
