namespace GalreRo.RemoteCoreSDK.Viewer.RFB
{
    /// <summary>
    /// Lets an extension register the messages it sends and the server messages it handles.
    /// </summary>
    public interface ICapabilitiesManager
    {
        void AddServerMessageCapability(uint code, string vendor, string name, IMessageHandler handler);
        void AddClientMessageCapability(uint code, string vendor, string name);
    }
}
