/*
 * Renames one local file or directory on a worker thread. The constructor joins both names onto a
 * shared root. It takes from the source alone whether to use the directory API or the file API.
 * Start runs DoWork on the thread pool, and DoWork wraps DoWorkImpl in start and finish
 * notifications. Any exception thrown during the work, including the existence checks, becomes an
 * error notification and never escapes the task.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    class LocalFileRenameOperation : FileTransferOperation
    {
        private readonly string _pathToSourceFile;
        private readonly string _pathToTargetFile;
        private Task _worker;
        private readonly bool _isDirectory;

        public LocalFileRenameOperation(FileTransferInfo src, FileTransferInfo target, IFileTransferOperationListener listener, 
            string pathToRoot)
            : base(listener)
        {
            // Forces a trailing '/' so Path.Combine joins each name with '/'; a root ending in '\'
            // still gets '/' appended.
            if (!pathToRoot.EndsWith("/"))
            {
                pathToRoot += "/";
            }
            // Only the source decides which branch DoWorkImpl takes; the target's own IsDirectory
            // is never read.
            _isDirectory = src.IsDirectory;

            _pathToTargetFile = Path.Combine(pathToRoot, target.Name) ;
            _pathToSourceFile = Path.Combine(pathToRoot, src.Name);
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
                // If the task cannot be launched, error and finish are reported here without any
                // start notification. An already completed task is returned so callers can still
                // await it.
                NotifyError("Error launch renaming", e);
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
                // NotifyFinished sits in the finally block, so a run that started always reports
                // finishing, whether the move succeeded or threw.
                NotifyStart();
                DoWorkImpl();
            }
            catch (Exception e)
            {
                NotifyError("Error launch renaming", e);
            }
            finally
            {
                NotifyFinished();
            }
        }

        public void DoWorkImpl()
        {
            // The target is checked before the source, so when both checks would fail the caller
            // sees the "exists" error first. Either exception becomes an error notification in
            // DoWork.
            if (_isDirectory)
            {
                if (Directory.Exists(_pathToTargetFile))
                {
                    throw new ArgumentException("File with target filename exist");
                }

                if (!Directory.Exists(_pathToSourceFile))
                {
                    throw new ArgumentException("Source file doesn't exist");
                }
                Directory.Move(_pathToSourceFile, _pathToTargetFile);
            }
            else
            {
                if (File.Exists(_pathToTargetFile))
                {
                    throw new ArgumentException("File with target filename exist");
                }

                if (!File.Exists(_pathToSourceFile))
                {
                    throw new ArgumentException("Source file doesn't exist");
                }
                File.Move(_pathToSourceFile, _pathToTargetFile);
            }
        }

        public override string ToString()
        {
            return $"LocalFileListOperation:{_pathToTargetFile}";
        }
    }
}
