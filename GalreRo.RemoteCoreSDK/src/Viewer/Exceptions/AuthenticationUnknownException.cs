/*
 * Authentication exception for an unrecognized failure that keeps the caller's message and sets
 * the type to AuthUnknownType.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.Exceptions
{
    public class AuthenticationUnknownException : AuthenticationException
    {
        public AuthenticationUnknownException(string message) : base(message)
        {
            _type = AuthErrorType.AuthUnknownType;
        }
    }
}
