/*
 * Drives the viewer's framebuffer update requests. Run attaches to the protocol's events and sends
 * one non-incremental request. Each processed update then leads to the next request, sent at once
 * or when a deferral timer fires. Pause, capture and send calls share _pauseLock, and SendRequest
 * drops unforced requests while paused. A failed send during Run, a timer tick or a paused capture
 * calls the core stopper with a connection-closed message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.RFB.Protocol;
using Timer = System.Timers.Timer;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils
{
    internal class UpdateRequester : IDisposable
    {
        private Timer _updateTimer;
        private readonly ISdkLogger _logger;
        private IProtocol _protocol;
        private readonly IRenderer _renderer;
        private readonly Func<string, Task> _coreStopper;
        private readonly CancellationToken _token;
        /// <summary>
        /// Milliseconds to wait after a processed update before the next request; zero or less
        /// requests at once.
        /// </summary>
        private int _updateInterval;
        private bool _forceFullUpdate;
        /// <summary>
        /// Set by a paused CaptureFramebuffer and cleared by the next processed update, which
        /// captures that frame.
        /// </summary>
        private bool _captureFlag;
        /// <summary>
        /// Lets at most one timer tick send a request at a time.
        /// </summary>
        private readonly SemaphoreSlim _timerLock = new(1, 1);
        /// <summary>
        /// Guards _isPaused, so a send sees the same pause state that PauseUpdating and
        /// CaptureFramebuffer set.
        /// </summary>
        private readonly object _pauseLock = new();
        private bool _isPaused;

        public UpdateRequester(ILoggerFactory loggerFactory, IRenderer renderer
            , Func<string, Task> coreStopper, CancellationToken token)
        {
            _renderer = renderer;
            _coreStopper = coreStopper;
            _token = token;
            _logger = loggerFactory.CreateLocalLogger(nameof(UpdateRequester));
        }

        /// <summary>
        /// For example, 500 creates the timer if needed and sets its interval. A later 0 keeps the
        /// timer and its 500 ms interval, because Timer rejects intervals of zero or less, but
        /// updates then take the immediate path.
        /// </summary>
        public void SetDeferInterval(int milliseconds)
        {
            _updateInterval = milliseconds;

            if (milliseconds <= 0 && _updateTimer == null) return;
            if (_updateTimer == null)
            {
                _updateTimer = new Timer();
                _updateTimer.Elapsed += OnUpdateTimer;
            }
            if (milliseconds > 0)
            {
                _updateTimer.Interval = milliseconds;
            }

        }

        public void SetForceFullUpdateRequest(bool force)
        {
            _forceFullUpdate = force;
        }

        /// <summary>
        /// The handlers are attached before the first request, so the update it produces is
        /// followed by the next request.
        /// </summary>
        public async Task Run(IProtocol protocol)
        {
            _protocol = protocol;
            _protocol.UpdateProceeded += OnProtocolUpdateProceeded;
            _protocol.PixelFormatUpdated += OnPixelFormatChanged;

            _logger.Info("Sending initial non-incremental request");
            try
            {
                await SendRequest(UpdateMode.NonIncremental).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error("Error sending initial FB update request", ex);
                await _coreStopper(Messages.ConnectionClosed);
            }
        }

        public Task RefreshFrameBuffer()
        {
            try
            {
                return SendRequest(UpdateMode.NonIncremental);
            }
            catch (Exception ex)
            {
                _logger.Error("Error sending non-incremental FB update request", ex);
                return _coreStopper(Messages.ConnectionClosed);
            }
        }

        /// <summary>
        /// A later SetDeferInterval with a positive value creates a new timer.
        /// </summary>
        public void Stop()
        {
            _updateTimer?.Stop();
            _updateTimer?.Dispose();
            _updateTimer = null;
        }

        private async Task OnProtocolUpdateProceeded()
        {
            if (_captureFlag)
            {
                _captureFlag = false;
                _renderer.Capture();
            }
            // With a positive interval, the timer is started after one has been set up; zero or
            // less skips the timer entirely.
            if (_updateInterval <= 0)
            {
                await SendSequentialRequest();
            }
            else
            {
                if ( !_updateTimer.Enabled)
                {
                    _logger.Debug("Starting update timer");
                    _updateTimer.Start();
                }
            }
        }

        private async void OnUpdateTimer(object sender, ElapsedEventArgs e)
        {
            _logger.Debug("UpdateTimer is fired!");
            // The timer restarts only on the next processed update, so each update is followed by
            // at most one deferred request.
            _updateTimer.Stop();
            // A zero timeout skips this tick if a previous tick's request is still being sent, so
            // requests never overlap. A tick after the session's token is cancelled sends nothing.
            if (!_token.IsCancellationRequested && await _timerLock.WaitAsync(0))
            {
                try
                {
                    await SendSequentialRequest();
                }
                catch (Exception ex)
                {
                    _logger.Error("Error sending FB update request in deffer times callback", ex);
                    await _coreStopper(Messages.ConnectionClosed);
                }
                finally
                {
                    _timerLock.Release();
                }
            }
        }

        public void CaptureFramebuffer()
        {
            lock (_pauseLock)
            {
                if (_isPaused)
                {
                    // The flag is set first, so an update that arrives at once is captured; a
                    // failed request stops the core as other failed requests do.
                    _captureFlag = true;
                    SendRequest(UpdateMode.NonIncremental, true).ContinueWith(
                        _ => _coreStopper(Messages.ConnectionClosed), TaskContinuationOptions.OnlyOnFaulted);
                    return;
                }
            }
            // When not paused, the renderer's current image is captured on the thread pool without
            // a new request.
            Task.Run(() => _renderer.Capture());
        }

        public void PauseUpdating(bool pause)
        {
            lock (_pauseLock)
            {
                // A repeated call with the same value does nothing, so unpausing twice sends only
                // one request.
                if (_isPaused == pause) return;
                _isPaused = pause;
                // Resuming restarts the request chain, which stopped when requests were dropped
                // during the pause, with a full-frame request.
                if (!_isPaused)
                    SendRequest(UpdateMode.NonIncremental);
            }
        }

        private Task SendSequentialRequest()
        {
            // Forcing full updates makes every follow-up request non-incremental.
            var mode = _forceFullUpdate ? UpdateMode.NonIncremental : UpdateMode.Incremental;
            return SendRequest(mode);
        }

        private Task SendRequest(UpdateMode mode, bool force = false)
        {
            lock (_pauseLock)
            {
                // Forced requests, used by a paused capture, bypass the pause.
                if (_isPaused && !force) return Task.FromResult(0);
            }
            // Before Run sets the protocol, nothing is sent and a completed task is returned.
            return _protocol?.SendFrameBufferUpdateRequest(mode) ?? Task.FromResult(0);
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// After a pixel format change a full frame is requested, so the whole image arrives in the
        /// new format.
        /// </summary>
        private Task OnPixelFormatChanged()
        {
            return SendRequest(UpdateMode.NonIncremental);
        }
    }
}
