using System;
using System.Threading.Tasks;

namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    /// <summary>
    /// Big-endian writer over the session's output stream: one message is built, then written
    /// whole and flushed.
    /// </summary>
    public interface IViewerCoreBinaryWriter : IDisposable
    {
        Task WriteMessage(Action<IProtocolMessageBuilder> messageBuilder);
    }
}
