using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB
{
    /// <summary>
    /// Reads the body of an extension message whose code was registered for it.
    /// </summary>
    public interface IMessageHandler
    {
        Task HandleMessage(uint code, IViewerCoreBinaryReader input);
    }
}
