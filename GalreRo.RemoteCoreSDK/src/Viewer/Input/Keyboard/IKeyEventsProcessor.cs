namespace GalreRo.RemoteCoreSDK.Viewer.Input.Keyboard
{
    /// <summary>
    /// Key events processor.
    /// </summary>
    public interface IKeyEventsProcessor
    {
        /// <summary>
        /// Process key event. This method blocks until the message is completely processed. 
        /// </summary>
        /// <param name="virtKey">Virtual key.</param>
        /// <param name="addKeyData">Additional key data, see WM_KEYDOWN addition data</param>
        [System.Obsolete("Use ProcessKeyEventAsync instead")]
        void ProcessKeyEvent(ushort virtKey, uint addKeyData);

        /// <summary>
        /// Process key event. This method blocks until the message is completely processed. 
        /// </summary>
        /// <param name="virtKey">Virtual key.</param>
        /// <param name="addKeyData">Additional key data, see WM_KEYDOWN addition data</param>
        System.Threading.Tasks.Task ProcessKeyEventAsync(ushort virtKey, uint addKeyData);

        /// <summary>
        /// Process char event. This method blocks until the message is completely processed. 
        /// </summary>
        /// <param name="charCode">Symbol code.</param>
        [System.Obsolete("Use ProcessCharEventAsync instead")]
        void ProcessCharEvent(char charCode);

        /// <summary>
        /// Process char event. This method blocks until the message is completely processed. 
        /// </summary>
        /// <param name="charCode">Symbol code.</param>
        System.Threading.Tasks.Task ProcessCharEventAsync(char charCode);
    }
}
