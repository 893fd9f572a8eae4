/*
 * Why a session stopped: error, authentication error or user request.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.Data
{
    enum StopReason
    {
        Error,
        AuthError,
        StopByUser
    };
}
