using System;
using System.Collections.Generic;
using GalreRo.RemoteCoreSDK.Viewer.Common;
using GalreRo.RemoteCoreSDK.Viewer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    /// <summary>
    /// The events of one core: session events for its owner, and frame buffer events passed on to
    /// every attached ICoreObserver. An observer that throws does not stop the others.
    /// </summary>
    public class CoreEventsProvider
    {
        private readonly object _lock = new object();
        /// <summary>
        /// The list is replaced, never changed in place, so Notify can walk the list it read
        /// without the lock while Attach and Detach run.
        /// </summary>
        private List<ICoreObserver> _observers = new List<ICoreObserver>();

        public event EventHandler<ViewerState> StateChanged;
        public event EventHandler<RequestPasswordEventArgs> RequestPassword;
        [Obsolete("All Dispatcher related functionality will be removed in a future major release")]
        public event EventHandler<RequestDispatcherDataEventArgs> RequestDispatcherData;
        public event EventHandler<RequestTightAuthCapabilityEventArgs> RequestTightAuthCapability;
        public event EventHandler<AuthErrorEventArgs> AuthError;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<DisconnectedEventArgs> Disconnected;

        internal void Attach(ICoreObserver observer)
        {
            lock (_lock)
                _observers = new List<ICoreObserver>(_observers) { observer };
        }

        internal void Detach(ICoreObserver observer)
        {
            lock (_lock)
            {
                var observers = new List<ICoreObserver>(_observers);
                // Remove drops only the first match, so an observer attached twice stays attached
                // once.
                observers.Remove(observer);
                _observers = observers;
            }
        }

        internal void OnStateChanged(object sender, ViewerState state) => StateChanged?.Invoke(sender, state);

        /// <summary>
        /// False when nobody handles the request, so the core keeps its own value.
        /// </summary>
        internal bool OnRequestPassword(object sender, RequestPasswordEventArgs args) => Raise(RequestPassword, sender, args);

        internal bool OnRequestDispatcherData(object sender, RequestDispatcherDataEventArgs args) => Raise(RequestDispatcherData, sender, args);

        internal bool OnRequestTightAuthCapability(object sender, RequestTightAuthCapabilityEventArgs args) => Raise(RequestTightAuthCapability, sender, args);

        internal void OnAuthError(object sender, AuthErrorEventArgs args) => AuthError?.Invoke(sender, args);

        internal void OnError(object sender, ErrorEventArgs args) => Error?.Invoke(sender, args);

        internal void OnDisconnected(object sender, DisconnectedEventArgs args) => Disconnected?.Invoke(sender, args);

        internal void OnFrameBufferChanged(object sender, FrameBufferSizeChangedEventArgs args) => Notify(o => o.FrameBufferChanged(sender, args));

        internal void OnFrameBufferUpdated(object sender, FrameBufferUpdatedEventArgs args) => Notify(o => o.FrameBufferUpdated(sender, args));

        internal void OnScreenCaptured(object sender, FrameBufferCapturedEventArgs args) => Notify(o => o.OnScreenCaptured(sender, args));

        internal void OnBellReceived(object sender, EventArgs args) => Notify(o => o.OnBellReceived(sender, args));

        internal void OnPingTimeoutExpired(object sender, EventArgs args) => Notify(o => o.OnPingTimeoutExpired(sender, args));

        internal void OnServerCursorMoved(object sender, ServerCursorPositionChangedEventArgs args) => Notify(o => o.OnServerCursorMoved(sender, args));

        internal void OnCutText(object sender, CutTextEventArgs args) => Notify(o => o.OnCutText(sender, args));

        internal void OnDesktopConfigurationChanged(object sender, DesktopConfigurationChangedEventArgs args) => Notify(o => o.DesktopConfigurationChanged(sender, args));

        /// <summary>
        /// The result tells whether any handler was subscribed, not whether a handler set a value
        /// in args.
        /// </summary>
        private static bool Raise<T>(EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
            return handler != null;
        }

        private void Notify(Action<ICoreObserver> call)
        {
            // The field is read once, so an observer attached during this pass is first called on
            // the next event.
            foreach (var observer in _observers)
                Helper.InvokeSafely(() => call(observer));
        }
    }
}
