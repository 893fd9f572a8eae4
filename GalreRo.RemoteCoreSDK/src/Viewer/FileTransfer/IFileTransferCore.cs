/*
 * Contract for a file-transfer session with a remote server. It covers downloads, uploads,
 * deletes, renames and folder creation on the local or remote side, plus directory listing, and
 * each of these returns a Task documented to throw FileTransferOperationException. Events report
 * errors, info, copy progress, operation start and finish, requests to refresh either side, and
 * status changes. Status can be Normal or ConflictActionRequested, and ConflictContext and
 * ResolveFilesConflict both work with FilesConflictContext.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Events;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{    
    public interface IFileTransferCore
    {
        bool ShowProgress { get; set; }

        string RemoteServerName { get; }

        /// <summary>
        /// Settable callback taking a FilesConflictContext; the obsolete TargetFileExist event
        /// names it as its replacement.
        /// </summary>
        Action<FilesConflictContext> ResolveFilesConflict { get; set; }

        FileTransferStatus Status { get; }

        FilesConflictContext ConflictContext { get; }

        /// <summary>
        /// Get-only, so callers work with the dictionary instance the implementation exposes and
        /// have no setter to replace it.
        /// </summary>
        IDictionary<string, object> ArbitraryData { get; }

        /// <summary>
        /// error: true makes any use of this event a compile error rather than a warning, unlike
        /// the obsolete list methods further down.
        /// </summary>
        [Obsolete("Use ResolveFilesConflict instead", error: true)]
        event EventHandler<TargetFileExistEventArgs> TargetFileExist;

		event EventHandler<FileTransferErrorEventArgs> Error;

		event EventHandler<FileTransferInfoEventArgs> Info;
		
		event EventHandler<FileCopyProgressEventArgs> CopyProgress;

        event EventHandler OperationStarted;

        event EventHandler OperationFinished;
	    
	    /// <summary>
	    /// RefreshLocal and RefreshRemote use plain EventHandler, so subscribers get no custom
	    /// arguments beyond the sender.
	    /// </summary>
	    event EventHandler RefreshLocal;

	    event EventHandler RefreshRemote;

	    event EventHandler<FileTransferStatusChangedEventArgs> StatusChanged;

		/// <exception cref="FileTransferOperationException"></exception>
		Task Download(ICollection<FileTransferInfo> files, string pathToTargetRoot, string pathToSourceRoot);
		
		/// <exception cref="FileTransferOperationException"></exception>
		Task Upload(ICollection<FileTransferInfo> files, string pathToTargetRoot, string pathToSourceRoot);

		/// <exception cref="FileTransferOperationException"></exception>
		Task LocalFilesDelete(ICollection<FileTransferInfo> filesToDelete, string pathToTargetRoot);
		
		/// <exception cref="FileTransferOperationException"></exception>
		Task RemoteFilesDelete(ICollection<FileTransferInfo> filesToDelete, string pathToTargetRoot);
		
		/// <exception cref="FileTransferOperationException"></exception>
		Task LocalFolderCreate(string fullFolderName);

		/// <exception cref="FileTransferOperationException"></exception>
		Task RemoteFolderCreate(string fullFolderName);

		/// <exception cref="FileTransferOperationException"></exception>
		Task LocalFilesRename(FileTransferInfo src, FileTransferInfo dst, string pathToTargetRoot);

		/// <exception cref="FileTransferOperationException"></exception>
		Task RemoteFilesRename(FileTransferInfo src, FileTransferInfo dst, string pathToTargetRoot);

		/// <summary>
		/// Obsolete, since v2021, it is recommended to use GetFileSystemEntries(side, path) instead
		/// </summary>
		/// <exception cref="FileTransferOperationException"></exception>
		[Obsolete(message: "Obsolete, since v2021, it is recommended to use GetFileSystemEntries(side, path) instead")]
		Task<ICollection<FileTransferInfo>> LocalFileList(string pathToTargetRoot);

		/// <summary>
		/// Obsolete, since v2021, it is recommended to use GetFileSystemEntries(side, path) instead
		/// </summary>
		/// <exception cref="FileTransferOperationException"></exception>
		[Obsolete(message: "Obsolete, since v2021, it is recommended to use GetFileSystemEntries(side, path) instead")]
		Task<ICollection<FileTransferInfo>> RemoteFileList(string pathToTargetRoot);

		/// <param name="path">absolute unix-style ('/' separators) path</param>
		/// <exception cref="FileTransferOperationException"></exception>
		Task<IReadOnlyCollection<FileSystemNodeModel>> GetFileSystemEntries(FileTransferSide side, string path, bool force);
		
		/// <summary>
		/// Synchronous and void, unlike every other operation here, so there is no Task to await
		/// for it.
		/// </summary>
		void TerminateCurrentOperation();

		/// <summary>
		/// Local and remote icon providers are set independently; each returns object, which leaves
		/// the icon type to the provider.
		/// </summary>
		void SetLocalIconProvider(IIconProvider provider);
		
		void SetRemoteIconProvider(IIconProvider provider);
    }
}
