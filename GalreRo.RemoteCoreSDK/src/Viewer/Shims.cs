using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    /// <summary>
    /// Members of newer frameworks that net48 lacks.
    /// </summary>
    internal static class Shims
    {
        public static ValueTask<int> ReadAsync(this Stream stream, Memory<byte> buffer, CancellationToken token)
        {
            if (MemoryMarshal.TryGetArray<byte>(buffer, out var segment))
                return new ValueTask<int>(stream.ReadAsync(segment.Array, segment.Offset, segment.Count, token));
            throw new NotSupportedException("Only array-backed memory is read");
        }

        /// <summary>
        /// Null when the folder is no link (a reparse point); otherwise the folder it points to,
        /// followed to the last link with returnFinalTarget. Where the target cannot be read
        /// (Windows junctions under net48), the folder itself.
        /// </summary>
        public static FileSystemInfo ResolveLinkTarget(this DirectoryInfo directory, bool returnFinalTarget)
        {
            if (!directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return null;
            var target = directory;
            for (var hops = 0; hops < 40; hops++)
            {
                var link = ReadLink(target.FullName);
                if (link == null)
                    break;
                target = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(target.FullName) ?? "/", link));
                if (!returnFinalTarget)
                    break;
            }
            return target;
        }

        private static string ReadLink(string path)
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
                return null;
            var buffer = new byte[4096];
            var length = readlink(path.TrimEnd('/'), buffer, buffer.Length);
            return length > 0 ? System.Text.Encoding.UTF8.GetString(buffer, 0, length) : null;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);
    }
}
