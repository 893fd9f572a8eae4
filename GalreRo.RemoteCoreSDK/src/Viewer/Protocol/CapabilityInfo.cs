/*
 * Holds a capability's numeric code, vendor and name, all fixed at construction, plus a
 * Description that can be set or changed later.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.Protocol
{
    public class CapabilityInfo
    {
        public CapabilityInfo(uint code, string vendor, string name)
        {
            this.Code = code;
            this.Vendor = vendor;
            this.Name = name;
        }

        public uint Code { get; }

        public string Vendor { get; }

        public string Name { get; }

        public string Description { get; set; }
    }
}
