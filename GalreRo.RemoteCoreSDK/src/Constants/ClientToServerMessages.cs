/*
 * Gives each client-to-server message type its numeric code; no member takes 1.
 */
namespace GalreRo.RemoteCoreSDK.Constants
{
    public enum ClientToServerMessages
    {
        SetPixelFormat = 0,
        SetEncodings = 2,
        FramebufferUpdateRequest = 3,
        KeyEvent = 4,
        PointerEvent = 5,
        ClientCutText = 6
    }
}
