using System;
using System.Runtime.InteropServices;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils
{
    /// <summary>
    /// Watches the local clipboard through WM_CLIPBOARDUPDATE on the source's window and reports
    /// new text; text put there from the server is not reported back. The window is registered
    /// for the message on Windows; where user32 is absent, only messages delivered to the window
    /// are seen.
    /// </summary>
    public class ClipboardListener : IDisposable
    {
        private const int WmClipboardUpdate = 0x031D;

        private readonly IClipboardEventsSource _source;
        private IntPtr _registered = IntPtr.Zero;
        private string _lastText;

        public ClipboardListener(IClipboardEventsSource source)
        {
            _source = source;
            _source.SetWndProcHook(OnWindowMessage);
            Register();
        }

        /// <summary>
        /// Raised with the local clipboard's new text.
        /// </summary>
        public event Action<string> ClipboardChanged;

        /// <summary>
        /// Puts text from the server into the local clipboard, on the UI thread.
        /// </summary>
        public void SetClipboard(string text)
        {
            _lastText = text;
            _source.Perform(() => _source.SetText(text));
        }

        private void OnWindowMessage(int message)
        {
            if (_registered == IntPtr.Zero)
                Register();
            if (message != WmClipboardUpdate)
                return;
            var text = _source.GetText();
            if (text == null || text == _lastText)
                return;
            _lastText = text;
            ClipboardChanged?.Invoke(text);
        }

        private void Register()
        {
            var hwnd = _source.Hwnd;
            if (hwnd == IntPtr.Zero)
                return;
            try
            {
                if (AddClipboardFormatListener(hwnd))
                    _registered = hwnd;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No user32 here: stay with the messages delivered to the window.
                _registered = new IntPtr(-1);
            }
        }

        public void Dispose()
        {
            _source.SetWndProcHook(null);
            if (_registered != IntPtr.Zero && _registered != new IntPtr(-1))
                RemoveClipboardFormatListener(_registered);
            _registered = IntPtr.Zero;
            (_source as IDisposable)?.Dispose();
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
    }
}
