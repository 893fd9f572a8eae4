using System.Text;

namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    public interface IProtocolMessageBuilder
    {
        IProtocolMessageBuilder AddValue<T>(T value) where T : unmanaged;
        IProtocolMessageBuilder AddString(string text, Encoding enc);
        IProtocolMessageBuilder AddBlock(byte[] buffer, int startIndex, int count);
        /// <summary>
        /// A u32 byte count, then the UTF-8 bytes.
        /// </summary>
        IProtocolMessageBuilder AddUtf8String(string text);
    }
}
