/*
 * Deletes remote files and folders by walking a FilesNode tree, one request at a time, with each
 * reply moving the walk on. A file gets a remove request at once. A folder is listed first and its
 * listing attached as child nodes. The folder itself is removed only when the walk climbs back to
 * it after its contents. A failure is reported and the walk continues, and IsTerminating ends the
 * walk before the next request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
    class RemoteFilesDeleteOperation : FileTransferOperation
    {
        private FilesNode _deleteFilesNode;
        private readonly string _pathToTargetRoot;

        public RemoteFilesDeleteOperation(ICollection<FileTransferInfo> filesToDelete
            , IFileTransferOperationListener listener, string pathToTargetRoot)
            : base(listener)
        {
            _pathToTargetRoot = pathToTargetRoot;
            if (_pathToTargetRoot.Last() != '/')
            {
                _pathToTargetRoot += "/";
            }
            _deleteFilesNode = FilesNode.FromCollection(filesToDelete);
        }

        /// <summary>
        /// A failed remove or listing is reported for the current node, then the walk advances as
        /// if the request had succeeded.
        /// </summary>
        public override Task HandleLastRequestFailed(IViewerCoreBinaryReader input)
        {
            var path = Path.Combine(_pathToTargetRoot, _deleteFilesNode.GetAbsolutePath());
            NotifyError($"Error deleting '{path}'. Message: {ReplyBuffer.LastError}");
            return GoToNext();
        }

        public override Task HandleRemove(IViewerCoreBinaryReader input)
        {
            return GoToNext();
        }

        /// <summary>
        /// An empty folder has no child after SetChild and is removed at once; otherwise the walk
        /// descends to the folder's first entry.
        /// </summary>
        public override Task HandleFileList(IViewerCoreBinaryReader input)
        {
            _deleteFilesNode.SetChild(ReplyBuffer.FileInfos);
            var childNode = _deleteFilesNode.Child;
            if (childNode != null)
            {
                _deleteFilesNode = childNode;
                return ProcessCurrent(false);
            }
            return ProcessCurrent(true);
        }

        public override Task Start()
        {
            NotifyStart();
            return ProcessCurrent(false);
        }

        /// <summary>
        /// The walk prefers the first child, then the next sibling, then the parent. Climbing to
        /// the parent passes true, so the now emptied folder gets removed. For a folder D holding
        /// f: list D, remove f, climb and remove D, then finish because D has no parent.
        /// </summary>
        async Task  GoToNext()
        {
            var n = _deleteFilesNode;
            if (n.HasChild)
            {
                _deleteFilesNode = n.Child;
                await ProcessCurrent(false).ConfigureAwait(false);
            }
            else
            {
                if (n.HasNext)
                {
                    _deleteFilesNode = n.Next;
                    await ProcessCurrent(false).ConfigureAwait(false);
                }
                else
                {
                    if (n.HasParent)
                    {
                        _deleteFilesNode = n.Parent;
                        await ProcessCurrent(true).ConfigureAwait(false);
                    }
                    else
                    {
                        NotifyFinished();
                    }
                }
            }
        }

        async Task  ProcessCurrent(bool removeIfFolder)
        {
            if (IsTerminating)
            {
                NotifyFinished();
                return;
            }
            var n = _deleteFilesNode;
            if (n == null)
            {
                return;
            }
            var info = n.Value;
            var path = Path.Combine(_pathToTargetRoot, _deleteFilesNode.GetAbsolutePath());
           
            // Progress messages cover top-level items only. A folder is announced when its removal
            // is sent, not when it is listed.
            if (_deleteFilesNode.IsTopLevel && ((!info.IsDirectory) || removeIfFolder))
            {                
                NotifyInfo($"Deleting '{path}' {(info.IsDirectory ? "folder" : "file")}");
            }
            
            if (!info.IsDirectory || removeIfFolder)
            {
                await Sender.SendRemoveFileRequest(path).ConfigureAwait(false);
                if (info.IsDirectory)
                {
                    // The folder's children are dropped once its remove request is sent, so the
                    // next GoToNext does not descend into them again.
                    _deleteFilesNode.RemoveChild();
                }
            }
            else
            {
                await Sender.SendFileListRequest(path, ReplyBuffer.IsCompressionSupported).ConfigureAwait(false);
            }
        }

        public override string ToString()
        {
            return $"{nameof(RemoteFilesDeleteOperation)}: {_deleteFilesNode}";
        }
    }
}
