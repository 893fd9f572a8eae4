namespace GalreRo.RemoteCoreSDK.Viewer.Exceptions
{
    public class AuthenticationUnknownException : AuthenticationException
    {
        /// <summary>
        /// The message argument is never stored; Message comes from the base as an empty string.
        /// </summary>
        public AuthenticationUnknownException(string message)
        {
            _type = AuthErrorType.AuthUnknownType;
        }
    }
}
