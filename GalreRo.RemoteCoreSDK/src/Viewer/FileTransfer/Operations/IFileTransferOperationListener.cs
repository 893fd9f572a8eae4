namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    /// <summary> Interface of file transfer operation observer. </summary>
    /// <remarks>Avoid using Presentation Component in this project.</remarks>
    internal interface IFileTransferOperationListener
    {
        /// <summary> New operation has been started. </summary>
        /// <param name="sender">Operation instance.</param>
        void OperationStarted(FileTransferOperation sender);

        /// <summary> Operation has been finished. </summary>
        /// <param name="sender">Operation instance.</param>
        void OperationFinished(FileTransferOperation sender);

        /// <summary> Operation has gone wrong. </summary>
        /// <param name="sender">Operation instance.</param>
        /// <param name="message">Error message.</param>
        /// <param name="ex">Optional exception to log stack trace.</param>
        void OperationError(FileTransferOperation sender, string message, System.Exception? ex = null);

        /// <summary> Operation has informative message. </summary>
        /// <param name="sender">Operation instance.</param>
        /// <param name="message">Message.</param>
        void OperationInfo(FileTransferOperation sender, string message);
    }
}
