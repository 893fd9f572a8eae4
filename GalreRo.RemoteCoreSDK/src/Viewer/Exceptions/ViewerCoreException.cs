using System;

namespace GalreRo.RemoteCoreSDK.Viewer.Exceptions
{
    /// <summary>
    /// Base type of EncodingException; catching it also catches that one.
    /// </summary>
    public class ViewerCoreException : Exception
    {
        public ViewerCoreException(string message) : base(message)
        {
        }

        public ViewerCoreException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
