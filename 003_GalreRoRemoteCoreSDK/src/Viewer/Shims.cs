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
        /// Null when the folder is no link (a reparse point); otherwise the folder itself, as net48
        /// cannot read a link's target.
        /// </summary>
        public static FileSystemInfo ResolveLinkTarget(this DirectoryInfo directory, bool returnFinalTarget)
        {
            return directory.Attributes.HasFlag(FileAttributes.ReparsePoint) ? directory : null;
        }
    }
}
