namespace GalreRo.RemoteCoreSDK
{
    /// <summary>
    /// Represents object with a possibility to set up debug.
    /// </summary>
    public interface ILoggable
    {
        /// <summary>
        /// Sets the logger used to write logging messages.
        /// </summary>
        /// <param name="logger"></param>
        void SetLogger(ILogger logger);
    }
}
