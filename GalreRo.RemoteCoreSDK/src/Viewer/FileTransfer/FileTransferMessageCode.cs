namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    /// <summary>
    /// Codes of the file transfer messages: the client's requests and the server's replies. Each
    /// is a Tight capability of vendor TGHT.
    /// </summary>
    internal enum FileTransferMessageCode : uint
    {
        CompressionSupportRequest = 0xFC000100,
        Compress = 0xFC000101,
        FileListRequest = 0xFC000102,
        FileList = 0xFC000103,
        MD5Request = 0xFC000104,
        MD5 = 0xFC000105,
        UploadStartRequest = 0xFC000106,
        UploadStart = 0xFC000107,
        UploadDataRequest = 0xFC000108,
        UploadData = 0xFC000109,
        UploadEndRequest = 0xFC00010A,
        UploadEnd = 0xFC00010B,
        DownloadStartRequest = 0xFC00010C,
        DownloadStart = 0xFC00010D,
        DownloadDataRequest = 0xFC00010E,
        DownloadData = 0xFC00010F,
        DownloadEnd = 0xFC000110,
        MkdirRequest = 0xFC000111,
        Mkdir = 0xFC000112,
        RemoveRequest = 0xFC000113,
        Remove = 0xFC000114,
        RenameRequest = 0xFC000115,
        Rename = 0xFC000116,
        DirsizeRequest = 0xFC000117,
        Dirsize = 0xFC000118,
        LastRequestFailed = 0xFC000119
    }
}
