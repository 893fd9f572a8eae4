namespace GalreRo.RemoteCoreSDK.Viewer.Data
{
    /// <summary>
    /// BPP setting.
    /// </summary>
    public enum BppType
    {
        /// <summary>
        /// Ordinal values 0, 1, 2, not bit counts.
        /// </summary>
        Bpp32,
        Bpp8,
        Bpp6
    }
}
