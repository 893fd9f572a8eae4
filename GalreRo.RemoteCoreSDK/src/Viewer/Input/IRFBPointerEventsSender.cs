namespace GalreRo.RemoteCoreSDK.Viewer.Input
{
    /// <summary> Pointer events sender. </summary>
    public interface IRFBPointerEventsSender
    {
        /// <summary> Send pointer event. </summary>
        /// <param name="buttonMask">Button mask.</param>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        [System.Obsolete("It is recommended to use SendPointerEventAsync instead")]
        void SendPointerEvent(byte buttonMask, int x, int y);

        /// <summary> Send pointer event. </summary>
        /// <param name="bitmask">Button mask.</param>
        /// <param name="x">X coordinate.</param>
        /// <param name="y">Y coordinate.</param>
        System.Threading.Tasks.Task SendPointerEventAsync(byte bitmask, int x, int y);
    }
}
