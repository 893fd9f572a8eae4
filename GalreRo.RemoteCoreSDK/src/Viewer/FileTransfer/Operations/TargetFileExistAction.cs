namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    /// <summary> Available actions if target file already exists. </summary>
    public enum TargetFileExistAction
    {
        /// <summary> Overwrite file. </summary>
        Overwrite,
        /// <summary> Skip transferring file. </summary>
        Skip,
        /// <summary> Append data to the end of the existing file. </summary>
        Append,
        /// <summary> Cancel file transfer. </summary>
        Cancel
    }
}
