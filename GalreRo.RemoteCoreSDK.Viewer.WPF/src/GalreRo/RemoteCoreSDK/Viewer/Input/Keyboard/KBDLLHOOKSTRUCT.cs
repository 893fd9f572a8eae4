/*
 * Mirrors the low-level keyboard hook record as a sequential layout, so a hook's data can be read
 * into it.
 */
using System.Runtime.InteropServices;

namespace GalreRo.RemoteCoreSDK.Viewer.Input.Keyboard
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct KBDLLHOOKSTRUCT
    {
        public int vkCode;
        public int scanCode;
        public int flags;
        /// <summary>
        /// Kept private but present so the following fields and the struct size line up with the
        /// native record.
        /// </summary>
        private int time;
        private int dwExtraInfo;
    }
}
