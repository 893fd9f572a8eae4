/*
 * Adapts a WinForms control and the system clipboard to IClipboardEventsSource. Window messages
 * handed to OnWndProcCalled reach the one registered callback, work is marshalled to the control's
 * thread through Perform, and clipboard failures (ExternalException) are logged as warnings
 * instead of thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Utils;

namespace GalreRo.Viewer.WinForms.Clipboard
{
    /// <summary>
    /// The control's window, its messages (handed on by RemoteDesktop.WndProc) and the WinForms
    /// clipboard, for the core's ClipboardListener.
    /// </summary>
    internal class ClipboardEventsSource : IClipboardEventsSource
    {
        private readonly Control _control;
        private readonly ISdkLogger _logger;
        private Action<int> _callback;

        public ClipboardEventsSource(Control control, ILoggerFactory loggerFactory)
        {
            _control = control;
            _logger = loggerFactory.CreateLocalLogger(nameof(ClipboardEventsSource));
        }

        /// <summary>
        /// Zero until the control's handle exists, so reading this never forces the handle to be
        /// created.
        /// </summary>
        public IntPtr Hwnd => _control.IsHandleCreated ? _control.Handle : IntPtr.Zero;

        public void SetWndProcHook(Action<int> callback) => _callback = callback;

        public void OnWndProcCalled(int message) => _callback?.Invoke(message);

        /// <summary>
        /// BeginInvoke needs a handle, so before one exists the action runs synchronously on the
        /// caller's thread; afterwards it is queued to the control's thread and this returns at
        /// once.
        /// </summary>
        public void Perform(Action act)
        {
            if (_control.IsHandleCreated)
                _control.BeginInvoke(act);
            else
                act();
        }

        public void SetText(string text)
        {
            try
            {
                System.Windows.Forms.Clipboard.SetText(text);
            }
            catch (ExternalException e)
            {
                _logger.Warn("Can't set the system clipboard content", e);
            }
        }

        public string GetText()
        {
            try
            {
                // Null both when the clipboard holds no text and when it cannot be read.
                return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : null;
            }
            catch (ExternalException e)
            {
                _logger.Warn("Can't get the system clipboard content", e);
                return null;
            }
        }
    }
}
