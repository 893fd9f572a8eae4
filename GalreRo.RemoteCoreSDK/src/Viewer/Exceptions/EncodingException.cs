namespace GalreRo.RemoteCoreSDK.Viewer.Exceptions
{
    /// <summary>
    /// Thrown by a decoder for data that breaks its encoding's rules.
    /// </summary>
    public class EncodingException : ViewerCoreException
    {
        public EncodingException(string message) : base(message)
        {
        }
    }
}
