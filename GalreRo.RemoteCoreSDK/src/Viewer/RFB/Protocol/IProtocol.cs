using System;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Protocol
{
    /// <summary>
    /// What the update requester needs of a running RFB session.
    /// </summary>
    internal interface IProtocol
    {
        /// <summary>
        /// Raised after each FramebufferUpdate message has been drawn.
        /// </summary>
        event Func<Task> UpdateProceeded;

        /// <summary>
        /// Raised after a new pixel format has been sent to the server.
        /// </summary>
        event Func<Task> PixelFormatUpdated;

        Task SendFrameBufferUpdateRequest(UpdateMode mode);
    }
}
