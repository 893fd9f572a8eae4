/*
 * Gives each server-to-client message type its numeric code, 0 through 3.
 */
namespace GalreRo.RemoteCoreSDK.Constants
{
    public enum ServerToClientMessages
    {
        FramebufferUpdate = 0,
        SetColourMapEntries = 1,
        Bell = 2,
        ServerCutText = 3
    }
}
