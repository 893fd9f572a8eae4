using System.Text;
using System.Threading.Tasks;

namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    /// <summary>
    /// Writes used by message segments; multi-byte values are written big-endian.
    /// </summary>
    internal interface IAsyncBinaryWriter
    {
        Task WriteAsync(byte[] bytes, int index, int count);
        Task WriteAsync<T>(T data) where T : unmanaged;
        Task WriteAsync(string text, Encoding enc);
        Task WriteUTF8Async(string text);
    }
}
