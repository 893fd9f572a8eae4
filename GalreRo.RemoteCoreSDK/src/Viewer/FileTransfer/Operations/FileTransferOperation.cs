using System;
using System.Threading.Tasks;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    /// <summary>
    /// One file transfer job. Remote jobs send requests through Sender and go on from the replies
    /// they handle, after ReplyBuffer has read them; every job tells its listener when it starts,
    /// finishes, fails or has news.
    /// </summary>
    internal abstract class FileTransferOperation : FileTransferMessageHandler
    {
        private readonly IFileTransferOperationListener _listener;

        protected FileTransferOperation(IFileTransferOperationListener listener)
        {
            _listener = listener;
        }

        public Sender Sender { get; set; }

        public ReplyBuffer ReplyBuffer { get; set; }

        public bool IsTerminating { get; private set; }

        public abstract Task Start();

        public virtual void Terminate() => IsTerminating = true;

        protected void NotifyStart() => _listener.OperationStarted(this);

        protected void NotifyFinished() => _listener.OperationFinished(this);

        protected void NotifyError(string message, Exception ex = null) => _listener.OperationError(this, message, ex);

        protected void NotifyInfo(string message) => _listener.OperationInfo(this, message);
    }
}
