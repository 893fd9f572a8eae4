// The stand-in server's file transfer: the Tight file transfer messages served on one folder.
// Its root "/" lists one entry, the folder itself; below it paths start with the folder's name.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace RfbServer
{
    internal class FileServer
    {
        public static readonly uint[] Requests = { 0x100, 0x102, 0x104, 0x106, 0x108, 0x10A, 0x10C, 0x10E, 0x111, 0x113, 0x115, 0x117 };
        public static readonly uint[] Replies = { 0x101, 0x103, 0x105, 0x107, 0x109, 0x10B, 0x10D, 0x10F, 0x110, 0x112, 0x114, 0x116, 0x118, 0x119 };

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly Wire _wire;
        private readonly string _root;
        private FileStream _upload, _download;
        private string _uploadPath, _downloadPath;

        public FileServer(Wire wire, string root)
        {
            _wire = wire;
            _root = Path.GetFullPath(root).TrimEnd('/');
        }

        private string Name => Path.GetFileName(_root);

        /// <summary>
        /// One request, its code's first byte already read.
        /// </summary>
        public void Handle(uint code)
        {
            try
            {
                Serve(code & 0xFFF);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Program.Print("  failed: " + e.Message);
                Reply(0x119).Str(e.Message).Flush();
            }
        }

        private void Serve(uint code)
        {
            switch (code)
            {
                case 0x100:
                    Program.Print("FileTransfer CompressionSupport");
                    Reply(0x101).U8(1).Flush();
                    break;
                case 0x102:
                {
                    var compressed = _wire.U8() != 0;
                    var path = _wire.Str();
                    Program.Print($"FileTransfer FileList '{path}' compressed={compressed}");
                    var list = new MemoryStream();
                    var entries = path == "/" ? new FileSystemInfo[] { new DirectoryInfo(_root) } : new DirectoryInfo(Local(path, true)).GetFileSystemInfos();
                    var w = new Wire(list).U32((uint)entries.Length);
                    foreach (var entry in entries)
                    {
                        var isFolder = entry is DirectoryInfo;
                        w.U64(isFolder ? 0 : (ulong)((FileInfo)entry).Length).U64(Millis(entry.LastWriteTimeUtc)).U16(isFolder ? 1 : 0).Str(entry.Name);
                    }
                    SendData(0x103, list.ToArray(), compressed);
                    break;
                }
                case 0x106:
                {
                    var path = _wire.Str();
                    var flags = _wire.U8();
                    var offset = _wire.U64();
                    Program.Print($"FileTransfer UploadStart '{path}' flags={flags} offset={offset}");
                    _upload?.Dispose();
                    _uploadPath = Local(path, false);
                    _upload = new FileStream(_uploadPath, (flags & 2) != 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write);
                    _upload.SetLength((long)offset == 0 && (flags & 2) == 0 ? 0 : (long)offset);
                    _upload.Seek((long)offset, SeekOrigin.Begin);
                    Reply(0x107).Flush();
                    break;
                }
                case 0x108:
                {
                    var level = _wire.U8();
                    var size = (int)_wire.U32();
                    var rawSize = (int)_wire.U32();
                    var data = _wire.Read(size);
                    if (level > 0)
                        data = Inflate(data, rawSize);
                    Program.Print($"FileTransfer UploadData level={level} size={size} raw={rawSize}");
                    if (_upload == null)
                        throw new IOException("No upload started");
                    _upload.Write(data, 0, data.Length);
                    Reply(0x109).Flush();
                    break;
                }
                case 0x10A:
                {
                    _wire.U16();
                    var modified = _wire.U64();
                    Program.Print("FileTransfer UploadEnd");
                    _upload?.Dispose();
                    _upload = null;
                    if (_uploadPath != null)
                        File.SetLastWriteTimeUtc(_uploadPath, Epoch.AddMilliseconds(modified));
                    Reply(0x10B).Flush();
                    break;
                }
                case 0x10C:
                {
                    var path = _wire.Str();
                    var offset = _wire.U64();
                    Program.Print($"FileTransfer DownloadStart '{path}' offset={offset}");
                    _download?.Dispose();
                    _downloadPath = Local(path, true);
                    _download = File.OpenRead(_downloadPath);
                    _download.Seek((long)offset, SeekOrigin.Begin);
                    Reply(0x10D).Flush();
                    break;
                }
                case 0x10E:
                {
                    var level = _wire.U8();
                    var wanted = (int)_wire.U32();
                    if (_download == null)
                        throw new IOException("No download started");
                    var data = new byte[Math.Min(wanted, 1 << 20)];
                    var read = _download.Read(data, 0, data.Length);
                    Program.Print($"FileTransfer DownloadData level={level} wanted={wanted} read={read}");
                    if (read == 0)
                    {
                        _download.Dispose();
                        _download = null;
                        Reply(0x110).U8(0).U64(Millis(File.GetLastWriteTimeUtc(_downloadPath))).Flush();
                        break;
                    }
                    SendData(0x10F, data.Take(read).ToArray(), level > 0);
                    break;
                }
                case 0x111:
                {
                    var path = _wire.Str();
                    Program.Print($"FileTransfer Mkdir '{path}'");
                    var local = Local(path, false);
                    if (Directory.Exists(local) || File.Exists(local))
                        throw new IOException($"'{path}' exists");
                    Directory.CreateDirectory(local);
                    Reply(0x112).Flush();
                    break;
                }
                case 0x113:
                {
                    var path = _wire.Str();
                    Program.Print($"FileTransfer Remove '{path}'");
                    var local = Local(path, true);
                    if (Directory.Exists(local)) Directory.Delete(local); else File.Delete(local);
                    Reply(0x114).Flush();
                    break;
                }
                case 0x115:
                {
                    var from = _wire.Str();
                    var to = _wire.Str();
                    Program.Print($"FileTransfer Rename '{from}' -> '{to}'");
                    var source = Local(from, true);
                    var target = Local(to, false);
                    if (Directory.Exists(target) || File.Exists(target))
                        throw new IOException($"'{to}' exists");
                    if (Directory.Exists(source)) Directory.Move(source, target); else File.Move(source, target);
                    Reply(0x116).Flush();
                    break;
                }
                default:
                    Program.Print($"FileTransfer unsupported request 0x{code:X3}");
                    SkipUnsupported(code);
                    Reply(0x119).Str("Not supported").Flush();
                    break;
            }
        }

        private void SkipUnsupported(uint code)
        {
            if (code == 0x104) { _wire.Str(); _wire.U64(); _wire.U64(); }
            else if (code == 0x117) _wire.Str();
        }

        private Wire Reply(uint code) => _wire.U32(0xFC000000 | code);

        /// <summary>
        /// u8 compressed, u32 compressed size, u32 raw size, data.
        /// </summary>
        private void SendData(uint code, byte[] raw, bool compress)
        {
            var data = compress ? Deflate(raw) : raw;
            Reply(code).U8(compress ? 1 : 0).U32((uint)data.Length).U32((uint)raw.Length).Put(data).Flush();
        }

        /// <summary>
        /// The local path of a remote one; a path that leaves the folder is refused.
        /// </summary>
        private string Local(string path, bool mustExist)
        {
            var parts = path.Split('/');
            if (parts[0] != Name || parts.Any(p => p == ".." || p == "." || p.Length == 0))
                throw new ArgumentException($"No such path '{path}'");
            var local = Path.Combine(new[] { _root }.Concat(parts.Skip(1)).ToArray());
            if (mustExist && !File.Exists(local) && !Directory.Exists(local))
                throw new IOException($"'{path}' does not exist");
            return local;
        }

        private static ulong Millis(DateTime utc) => (ulong)(utc - Epoch).TotalMilliseconds;

        private static byte[] Deflate(byte[] raw)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                deflate.Write(raw, 0, raw.Length);
            output.Write(new byte[4], 0, 4); // Adler-32, not checked by the client
            return output.ToArray();
        }

        private static byte[] Inflate(byte[] data, int rawSize)
        {
            var raw = new byte[rawSize];
            // Skips the two zlib header bytes and never reads the Adler-32 trailer, so unlike a
            // zlib decoder this checks neither; a stream shorter than rawSize leaves the rest as
            // zero bytes instead of failing.
            using (var inflate = new DeflateStream(new MemoryStream(data, 2, data.Length - 2), CompressionMode.Decompress))
                for (int done = 0, n; done < rawSize && (n = inflate.Read(raw, done, rawSize - done)) > 0; done += n) { }
            return raw;
        }
    }
}
