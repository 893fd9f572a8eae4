/*
 * Wraps the WPF clipboard and the message stream of the window that hosts a given Visual. The
 * constructor looks up that Visual's HwndSource once. If none is found, Hwnd stays zero and hook
 * calls do nothing. SetWndProcHook forwards each message id of that window to a callback, and
 * Perform queues work on the Visual's dispatcher. SetText and GetText run through TryPerform,
 * which turns a can't-open clipboard error into a logged warning and a null result. Dispose
 * removes whichever hook is installed at that moment.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Utils;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Clipboard
{
    /// <summary>
    /// Provides copy and paste clipboard actions and notice clipboard update event
    /// </summary>
    internal class ClipboardEventsSource : IClipboardEventsSource, IDisposable
    {
        /// <summary>
        /// Compared in TryPerform with the unsigned form of COMException.ErrorCode; only this code
        /// is tolerated, every other COM error is rethrown.
        /// </summary>
        private const uint ClipbrdECantOpen = 0x8004_01D0;
        
        /// <summary>
        /// Serves both for finding the hosting HwndSource and for its Dispatcher in Perform.
        /// </summary>
        private readonly Visual _visual;

        private readonly HwndSource _hwndSource;
        private readonly ISdkLogger? _logger;

        /// <summary>
        /// The delegate instance currently added to _hwndSource, or null when no hook is installed.
        /// </summary>
        private HwndSourceHook? _wndProc;

        public ClipboardEventsSource(Visual visual, ILoggerFactory? loggerFactory = null)
        {
            _logger = loggerFactory?.CreateLocalLogger(nameof(ClipboardEventsSource));

            _visual = visual;
            _hwndSource = GetHwndSource();
            
            // When no HwndSource was found, Hwnd keeps its default of zero.
            Hwnd = _hwndSource?.Handle ?? Hwnd;
        }

        /// <summary>
        /// Returns null when the Visual has no presentation source, when that source is not an
        /// HwndSource, or when the lookup throws; the exception is only logged.
        /// </summary>
        private HwndSource? GetHwndSource()
        {
            HwndSource? source = null;
            try
            {
                source = PresentationSource.FromVisual(_visual) as HwndSource;
            }
            catch (Exception e)
            {
                _logger?.Error($"Error getting HwndSource from Visual. Exception: {e.Message}");
            }

            return source;
        }

        public nint Hwnd { get; }

        /// <summary>
        /// The hook hands only the message id to the callback, returns zero and never sets handled,
        /// so WPF and later hooks still process the message.
        /// </summary>
        private HwndSourceHook SetWndProc(Action<int> callback) => (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            callback(msg);
            return IntPtr.Zero;
        };

        /// <summary>
        /// Replaces the hook; a null callback removes it.
        /// </summary>
        public void SetWndProcHook(Action<int>? callback)
        {
            // Kept so the same delegate instance that was added is removed.
            if (_wndProc != null)
            {
                _hwndSource?.RemoveHook(_wndProc);
            }
            // A null callback leaves _wndProc null, so nothing is added and Dispose later has
            // nothing to remove.
            _wndProc = callback == null ? null : SetWndProc(callback);
            if (_wndProc != null)
            {
                _hwndSource?.AddHook(_wndProc);
            }
        }

        public void Perform(Action act)
        {
            // BeginInvoke queues act and returns at once; act runs later on the Visual's UI
            // thread.
            _visual.Dispatcher.BeginInvoke(act);
        }

        public void SetText(string text)
        {
            if (_logger?.IsTraceEnabled() == true)
            {
                _logger.Trace("Setting the system clipboard content");
            }

            // Any exception that TryPerform lets through is logged here, so SetText does not pass
            // it on to the caller.
            try
            {
                TryPerform(() =>
                {
                    System.Windows.Clipboard.SetText(text, TextDataFormat.UnicodeText);
                    return null;
                });
            }
            catch (Exception e)
            {
                _logger?.Error("Error setting the system clipboard content", e);
            }
        }

        public string? GetText()
        {
            if (_logger?.IsTraceEnabled() == true)
            {
                _logger.Trace("Getting the system clipboard content");
            }

            string? data = null;
            try
            {
                // ContainsText runs outside TryPerform, so even a can't-open error here falls to
                // the catch below and the method returns null.
                if (!System.Windows.Clipboard.ContainsText())
                {
                    return null;
                }

                data = TryPerform(System.Windows.Clipboard.GetText);
            }
            catch (Exception e)
            {
                _logger?.Error("Error getting the system clipboard content", e);
            }
            return data;
        }

        private string? TryPerform(Func<string?> func)
        {
            string? data = null;
            try
            {
                data = func();

                return data;
            }
            catch (COMException e)
            {
                // ErrorCode is a signed HRESULT; the unchecked cast lets it match the unsigned
                // constant bit for bit.
                if (unchecked((uint) e.ErrorCode) != ClipbrdECantOpen)
                {
                    throw;
                }

                _logger?.Warn($"Can't open the system clipboard with error: {unchecked((uint) e.ErrorCode):X}");
            }

            // Reached only after the tolerated error, so the result is null.
            return data;
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed;

        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose call returns here without touching the hook again.
            if (_disposed) return;
            if (disposing)
            {
                if (_wndProc != null)
                {
                    _hwndSource?.RemoveHook(_wndProc);
                }
            }
            _disposed = true;
        }
        #endregion
    }
}
