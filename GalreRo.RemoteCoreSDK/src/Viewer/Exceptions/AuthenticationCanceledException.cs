/*
 * Marks an authentication failure as canceled by setting the inherited error type to AuthCanceled.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.Exceptions
{
    public class AuthenticationCanceledException : AuthenticationException
    {
        public AuthenticationCanceledException()
        {
            _type = AuthErrorType.AuthCanceled;
        }
    }
}
