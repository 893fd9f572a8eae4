namespace GalreRo.RemoteCoreSDK.Viewer.RFB
{
    /// <summary>
    /// Tells an extension which of its capabilities the server announced.
    /// </summary>
    public interface ICapabilityTester
    {
        bool IsEnabled(uint id);
    }
}
