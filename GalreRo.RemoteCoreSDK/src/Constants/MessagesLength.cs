/*
 * Fixed byte lengths of the protocol version message and authentication challenge.
 */
namespace GalreRo.RemoteCoreSDK.Constants
{
    public static class MessagesLength
    {
        public const int ProtocolVersion = 12;
        public const int VNCAuthenticationchallenge = 16;
    }
}
