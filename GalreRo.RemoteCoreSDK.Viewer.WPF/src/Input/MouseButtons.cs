namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Input
{
    /// <summary>
    /// The bits of an RFB pointer event's button mask.
    /// </summary>
    internal enum MouseButtons : byte
    {
        ButtonLeft = 1,
        ButtonMiddle = 2,
        ButtonRight = 4,
        ButtonWheelUp = 8,
        ButtonWheelDown = 16
    }
}
