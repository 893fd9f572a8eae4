namespace GalreRo.RemoteCoreSDK.Constants
{
    /// <summary>
    /// Update mode requestd by client.
    /// </summary>
    public enum UpdateMode : byte
    {
        /// <summary>
        /// Sent as the incremental flag of a FramebufferUpdateRequest; 0 requests the whole area.
        /// </summary>
        NonIncremental = 0,
        Incremental = 1
    }
}
