/*
 * Deletes a set of local files and directories, named relative to one root, on a worker thread.
 * DoWork walks the top-level list and hands each directory to ProcessDirectory. ProcessDirectory
 * empties the directory depth first through ProcessFile, then removes the directory itself. Every
 * file and directory catches and reports its own exception, so one failure does not stop the rest.
 * DoWork's finally always sends the finish notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    class LocalFilesDeleteOperation : FileTransferOperation
    {
        private readonly string _pathToTargetRoot;
        private readonly ICollection<FileTransferInfo> _files;
        private Task _worker;

        public LocalFilesDeleteOperation(IFileTransferOperationListener listener, string pathToTargetRoot,
            ICollection<FileTransferInfo> files)
            : base(listener)
        {
            _pathToTargetRoot = pathToTargetRoot;
            // Appends '/' if missing so Path.Combine joins each name with '/'.
            if (_pathToTargetRoot.Last() != '/')
            {
                _pathToTargetRoot += "/";
            }
            _files = files;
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
                NotifyError("Error launch deleting", e);
                NotifyFinished();
                return Task.FromResult(0);
            }
        }

        public override void Terminate()
        {
            base.Terminate();
            // A running worker cannot be disposed; it stops at the next entry.
            if (_worker?.IsCompleted == true)
                _worker.Dispose();
        }

        void DoWork()
        {
            try
            {
                NotifyStart();
                foreach (var fileTransferInfo in _files)
                {
                    // Termination is checked only between top-level entries; a directory whose
                    // processing has begun is deleted to the end.
                    if (IsTerminating)
                    {
                        break;
                    }
                    var pathToTargetFile = Path.Combine(_pathToTargetRoot, fileTransferInfo.Name);

                    if (fileTransferInfo.IsDirectory)
                    {
                        ProcessDirectory(pathToTargetFile);
                    }
                    else
                    {
                        ProcessFile(pathToTargetFile);
                    }
                }
            }
            catch (Exception e)
            {
                NotifyError("Error deleting files.", e);
            }
            finally
            {
                NotifyFinished();
            }
        }

        void ProcessFile(string path)
        {
            try
            {
                NotifyInfo($"Deleting file '{path}'");
                // A file that no longer exists is skipped without error, though the info message
                // has already been sent.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                NotifyError($"Error deleting file '{path}'", e);
            }
        }

        void ProcessDirectory(string path)
        {
            try
            {
                NotifyInfo($"Deleting directory '{path}'");
                if (!Directory.Exists(path))
                {
                    return;
                }
                // Children go first because Directory.Delete without the recursive flag needs an
                // empty directory. If any child delete failed, that call throws and is reported as
                // a directory error. Example: for a/b/x.txt and a/y.txt the order is x.txt, b,
                // y.txt, a.
                var dirs = Directory.GetDirectories(path);
                foreach (var dir in dirs)
                {
                    ProcessDirectory(dir);
                }

                var files = Directory.GetFiles(path);
                foreach (var file in files)
                {
                    ProcessFile(file);
                }
                Directory.Delete(path);
            }
            catch (Exception e)
            {
                NotifyError($"Error deleting directory '{path}'", e);
            }
        }
    }
}
