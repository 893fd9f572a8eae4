/*
 * Creates one local directory, given as a full path, on a worker thread. Start runs DoWork, which
 * wraps DoWorkImpl in start, error and finish notifications. A launch failure reports error and
 * finish directly and returns a completed task.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    class LocalFolderCreateOperation : FileTransferOperation
    {
        private readonly string _pathToTargetFile;
        private Task _worker;

        public LocalFolderCreateOperation(IFileTransferOperationListener listener, string fullFolderName)
            : base(listener)
        {
            // The path is used as given; unlike the rename and delete operations, no trailing '/'
            // is added.
            _pathToTargetFile = fullFolderName;
        }

        public override Task Start()
        {
            try
            {
                _worker = Task.Run(DoWork);
                return _worker;
            }
            catch (Exception e)
            {
                NotifyError("Error launch creating", e);
                NotifyFinished();
                return Task.FromResult(0);
            }
        }

        public override void Terminate()
        {
            base.Terminate();
            // A running worker cannot be disposed; it finishes by itself.
            if (_worker?.IsCompleted == true)
                _worker.Dispose();
        }

        public void DoWork()
        {
            try
            {
                NotifyStart();
                DoWorkImpl();
            }
            catch (Exception e)
            {
                NotifyError("Error launch creating folder", e);
            }
            finally
            {
                NotifyFinished();
            }
        }

        public void DoWorkImpl()
        {
            // Only a file already at the path is rejected. Directory.CreateDirectory also creates
            // missing parent directories and does nothing if the directory already exists, so an
            // existing folder is not an error.
            if (File.Exists(_pathToTargetFile))
            {
                throw new ArgumentException("File exist");
            }

            Directory.CreateDirectory(_pathToTargetFile);
        }

        public override string ToString()
        {
            return $"LocalFileListOperation:{_pathToTargetFile}";
        }
    }
}
