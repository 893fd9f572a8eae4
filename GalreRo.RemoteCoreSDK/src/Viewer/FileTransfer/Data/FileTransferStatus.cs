namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data
{
    /// <summary>
    ///  Defines possible values for the FileTransferStatus of FileTransferCore
    /// </summary>
    public enum FileTransferStatus
    {
        /// <summary>
        /// Normal is the first member, so it is the default status value.
        /// </summary>
        Normal,
		ConflictActionRequested
    }
}
