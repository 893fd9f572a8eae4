namespace GalreRo.RemoteCoreSDK.Viewer.Input
{
    /// <summary> Key events sender. </summary>
    public interface IRFBKeyEventsSender
    {
        /// <summary> Send key event. This method blocks until the message is completely sent out. </summary>
        /// <param name="downFlag">True if key is pressed.</param>
        /// <param name="key">X11 key symbol.</param>
        [System.Obsolete("It is recommended to use SendKeyboardEventAsync instead")]
        void SendKeyboardEvent(bool downFlag, uint key);

        /// <summary> Send key event. This method blocks until the message is completely sent out. </summary>
        /// <param name="downFlag">True if key is pressed.</param>
        /// <param name="key">X11 key symbol.</param>
        System.Threading.Tasks.Task SendKeyboardEventAsync(bool downFlag, uint key);
    }
}
