using System.Runtime.InteropServices;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF
{
    /// <summary>
    /// user32 calls of the WPF control. Windows only.
    /// </summary>
    internal static class Win32
    {
        [DllImport("user32.dll")]
        public static extern int MapVirtualKey(uint uCode, uint uMapType);
    }
}
