/*
 * Base authentication exception that carries an AuthErrorType. Both constructors set it to
 * AuthError, and subclasses overwrite the protected field in their own constructors after the base
 * constructor has run.
 */
using System;

namespace GalreRo.RemoteCoreSDK.Viewer.Exceptions
{
    public class AuthenticationException : ViewerCoreException
    {
        protected internal AuthErrorType _type;

        /// <summary>
        /// Passes an empty message to the base exception.
        /// </summary>
        public AuthenticationException() : base(string.Empty)
        {
            _type = AuthErrorType.AuthError;
        }

        protected AuthenticationException(string message) : base(message)
        {
            _type = AuthErrorType.AuthError;
        }

        public AuthErrorType Type
        {
            get
            {
                return _type;
            }
        }
    }
}
