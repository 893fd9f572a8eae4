namespace GalreRo.RemoteCoreSDK.Viewer.WPF
{
    /// <summary>
    /// Explicit values keep each name's number fixed if members are reordered.
    /// </summary>
    public enum ControlRenderMode
    {
        CpuSpecific = 0,
        Hardware = 1,
        Software = 2,
        Unchanged = 3,
    }

    public enum CpuManufacturer
    {
        Intel,
        Amd,
        Other,
    }
}
