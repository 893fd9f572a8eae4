using System;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils
{
    /// <summary>
    /// What a UI toolkit gives the clipboard listener: its window, the messages that window gets,
    /// its UI thread and the local clipboard's text.
    /// </summary>
    public interface IClipboardEventsSource
    {
        /// <summary>
        /// The window handle, or zero while there is no window yet.
        /// </summary>
        IntPtr Hwnd { get; }

        /// <summary>
        /// callback gets the id of every message the window receives.
        /// </summary>
        void SetWndProcHook(Action<int> callback);

        /// <summary>
        /// Runs act on the UI thread.
        /// </summary>
        void Perform(Action act);

        void SetText(string text);

        string GetText();
    }
}
