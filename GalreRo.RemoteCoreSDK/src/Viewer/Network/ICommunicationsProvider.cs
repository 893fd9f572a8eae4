namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    /// <summary>
    /// Exposes the reader and the writer that share one connection.
    /// </summary>
    internal interface ICommunicationsProvider
    {
        IViewerCoreBinaryReader Reader { get; }
        IViewerCoreBinaryWriter Writer { get; }
    }
}
