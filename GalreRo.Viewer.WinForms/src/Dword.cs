using System.Runtime.InteropServices;

namespace GalreRo.Viewer.WinForms
{
    /// <summary>
    /// A 32-bit value and its two 16-bit halves, as in a key message's lParam.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Dword
    {
        [FieldOffset(0)] public int Value;
        [FieldOffset(0)] public ushort Low;
        [FieldOffset(2)] public ushort High;
    }
}
