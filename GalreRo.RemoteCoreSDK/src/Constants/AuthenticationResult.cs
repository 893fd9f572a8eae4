namespace GalreRo.RemoteCoreSDK.Constants
{
    /// <summary>
    /// Authnetication results.
    /// </summary>
    public enum AuthenticationResult
    {
        /// <summary>
        /// Authentication succeeded.
        /// </summary>
        RFBAuthOK = 0,
        /// <summary>
        /// Authentication failed.
        /// </summary>
        RFBAuthFailed,
        /// <summary>
        /// To manny authentication failures.
        /// </summary>
        RFBAuthTooMany,
    }
}
