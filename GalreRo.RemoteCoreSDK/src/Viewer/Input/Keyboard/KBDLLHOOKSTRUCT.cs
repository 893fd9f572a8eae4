namespace GalreRo.RemoteCoreSDK.Viewer.Input.Keyboard
{
    /// <summary>
    /// Keyboard tools. For internal use only.
    /// </summary>
    internal struct KBDLLHOOKSTRUCT
    {
        /// <summary>
        /// Field order mirrors the native hook structure; reordering breaks marshalling of hook
        /// data.
        /// </summary>
        public int vkCode;
        public int scanCode;
        public int flags;
        private int time;
        private int dwExtraInfo;
    }
}
