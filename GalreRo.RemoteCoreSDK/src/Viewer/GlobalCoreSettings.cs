namespace GalreRo.RemoteCoreSDK.Viewer
{
    /// <summary>
    /// Settings shared by every viewer in the process. Changing them affects all connections.
    /// </summary>
    public static class GlobalCoreSettings
    {
        /// <summary>
        /// Pass zero-length string as password when it's available. It is useful for dispatcher server when we
        /// want to skip the authorization progress. Feel free to try to find out whether this functionality is right for
        /// the server.
        /// </summary>
        public static bool AllowZeroPasswords { get; set; } = false;
    }
}
