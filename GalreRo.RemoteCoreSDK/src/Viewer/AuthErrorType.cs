namespace GalreRo.RemoteCoreSDK.Viewer
{
    /// <summary>
    /// Holds enums of authentication errors to be passed to event handlers.
    /// </summary>
    public enum AuthErrorType
    {
        /// <summary>
        /// Numbering starts at 1, so 0 is not a defined error.
        /// </summary>
        AuthError = 1,
        AuthUnknownType,
        AuthCanceled
    }
}
