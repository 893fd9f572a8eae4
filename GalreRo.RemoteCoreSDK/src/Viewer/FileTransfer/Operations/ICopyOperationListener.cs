/*
 * Internal listener for copy operations: it answers target-exists conflicts one file at a time,
 * asynchronously, and receives byte-count progress from the CopyOperation that sends it.
 */
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer.Operations
{
	internal interface ICopyOperationListener : IFileTransferOperationListener
	{
		/// <summary>
		/// Single-file response to a target existence conflict.
		/// </summary>
		Task<FilesConflictActionResponse> TargetFileExist(FilesConflictActionRequest request);
		
		void ShowProgress(CopyOperation sender, ulong totalBytesCopied, ulong totalBytesToCopy);
	}
}
