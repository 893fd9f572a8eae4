/*
 * Holds one capability record read from the server: a u32 id, then 4 vendor bytes and 8 name
 * bytes, 16 bytes in all. The raw bytes are exposed internally and as ASCII strings publicly. An
 * enabled flag starts false and can only be turned on.
 */
using System.Text;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB
{
    /// <summary>
    /// One capability of the Tight protocol extensions: a u32 code, a 4-byte vendor and an 8-byte
    /// name.
    /// </summary>
    public class ProtocolCapability
    {
        private readonly uint _id;
        private readonly byte[] _vendor;
        private readonly byte[] _name;
        private bool _enabled;

        public ProtocolCapability(uint id, byte[] vendor, byte[] name)
        {
            _id = id;
            _vendor = vendor;
            _name = name;
        }

        /// <summary>
        /// Reads the fields in wire order. The 4 and 8 counts must match the fresh buffers, and
        /// nothing past these 16 bytes is consumed.
        /// </summary>
        internal static async Task<ProtocolCapability> InitFromStream(IViewerCoreBinaryReader reader)
        {
            var id = await reader.ReadUInt32Async().ConfigureAwait(false);
            var vendor = new byte[4];
            var name = new byte[8];
            await reader.ReadBytesAsync(vendor, 4).ConfigureAwait(false);
            await reader.ReadBytesAsync(name, 8).ConfigureAwait(false);
            return new ProtocolCapability(id, vendor, name);
        }

        public uint GetID() => _id;

        public string GetVendor() => Encoding.ASCII.GetString(_vendor);

        public string GetSignature() => Encoding.ASCII.GetString(_name);

        internal byte[] VendorBytes => _vendor;

        internal byte[] NameBytes => _name;

        public void SetEnabled() => _enabled = true;

        public bool IsEnabled() => _enabled;
    }
}
