using System.Runtime.InteropServices;

namespace GalreRo.Viewer.WinForms
{
    /// <summary>
    /// user32 calls of the control. Windows only.
    /// </summary>
    internal static class Win32
    {
        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, uint uMapType);
    }
}
