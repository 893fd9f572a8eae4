using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB
{
    /// <summary>
    /// Contains all capabilities information
    /// </summary>
    internal class CapabilityContainer : ICapabilityTester
    {
        /// <summary>
        /// Keyed by capability ID, so each ID can be added only once.
        /// </summary>
        private readonly Dictionary<uint, ProtocolCapability> _capabilities;
        private readonly ISdkLogger _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="loggerFactory">Logging factory</param>
        public CapabilityContainer(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLocalLogger(nameof(CapabilityContainer));
            _capabilities = new Dictionary<uint, ProtocolCapability>();
        }

        /// <summary>
        /// Reads capabilities from stream and adds into this container
        /// </summary>
        /// <param name="reader">Stream</param>
        /// <param name="count">Count of capabilities to read from stream</param>
        public async Task ReadFromReader(IViewerCoreBinaryReader reader, int count)
        {
            // Reads exactly count entries; zero reads nothing.
            _logger?.Debug("Receiving capabilities");
            for (var i = 0; i < count; i++)
            {
                var cap = await ProtocolCapability
                        .InitFromStream(reader)
                        .ConfigureAwait(false);
                _logger?.Debug($"Received capability ID: {cap.GetID():X}, Signature: {cap.GetSignature()}, Vendor: {cap.GetVendor()}");
                // Only IDs registered beforehand through AddCapability are enabled; unknown ones
                // are logged and skipped.
                if (IsKnown(cap.GetID()))
                {
                    // The cast to int and back to uint in Enable keeps the full 32-bit value, so
                    // IDs such as 0xFFFFFF11 round-trip.
                    Enable((int)cap.GetID());
                }
                else
                {
                    _logger?.Info($"Unknown capability ID: {cap.GetID():X}. Capability not enabled.");
                }
            }
        }

        /// <summary>
        /// Checks if capability with identifier known
        /// </summary>
        /// <param name="id">Capability identifier</param>
        /// <returns>True if capability known; otherwise, false</returns>
        public bool IsKnown(uint id)
        {
            // Known means registered in this container, whether or not it is enabled.
            return _capabilities.ContainsKey(id);
        }

        /// <summary>
        /// Adds new unknown capability into container
        /// </summary>
        /// <param name="id">Identifier. Parsed from signature</param>
        /// <param name="vendor">Vendor code</param>
        /// <param name="name">Name code</param>
        public void AddCapability(uint id, string vendor, string name)
        {
            _logger?.Trace($"Add capability to container: ID: {id:X}, Signature: {name}, Vendor: {vendor}");
            // Strings are encoded as ASCII, so non-ASCII characters become '?'.
            AddCapability(id, GetBytes(vendor), GetBytes(name));
        }

        public void AddCapability(uint id, byte[] vendor, byte[] name)
        {
            // Dictionary.Add throws ArgumentException when the ID is already present.
            _capabilities.Add(id, new ProtocolCapability(id, vendor, name));
        }

        /// <summary>
        /// Specifies all capabilities in this container as enabled
        /// </summary>
        public void EnableAll()
        {
            foreach (var cap in this._capabilities)
            {
                _logger?.Trace($"Capability ID: {cap.Key:X}. Setting as enabled");
                cap.Value.SetEnabled();
            }
        }

        /// <summary>
        /// Specify <paramref name="id"/> as enabled. The capability must be known
        /// </summary>
        /// <param name="id">Unsigned 32-bits number capability identifier</param>
        public void Enable(int id)
        {
            _logger?.Trace($"Capability ID: {id:X}. Setting as enabled");
            // Throws KeyNotFoundException when the ID was never added.
            _capabilities[(uint)id].SetEnabled();
        }

        /// <summary>
        /// Checks if capability exists and enabled
        /// </summary>
        /// <param name="cap">Capability</param>
        /// <returns>Returns true if capability exists and enabled; otherwise, false</returns>
        public bool IsEnabled(ProtocolCapability cap)
        {
            return IsEnabled(cap.GetID());
        }

        /// <summary>
        /// Checks if capability with specified identifier exists and enabled
        /// </summary>
        /// <param name="id">Unique identifier</param>
        /// <returns>Returns true if capability with specified id exists and enabled; otherwise, false</returns>
        public bool IsEnabled(uint id)
        {
            // Checked with IsKnown first, so an unknown ID returns false instead of throwing.
            return IsKnown(id) && _capabilities[id].IsEnabled();
        }

        /// <summary>
        /// Inits known available capabilities by server for authentication
        /// </summary>
        /// <param name="cont">Capability container</param>
        public static void InitKnownAuthCaps(CapabilityContainer cont)
        {
            cont.AddCapability((uint)TightSecurityTypes.None, "STDV", "NOAUTH__");
            cont.AddCapability((uint)TightSecurityTypes.VNCAuthentication, "STDV", "VNCAUTH_");
            cont.AddCapability((uint)TightSecurityTypes.SRPAuthentication, GetBytes("TGHT"), GetBytes("SRPAUTC"));
        }

        /// <summary>
        /// Returns true when the NOTUNNEL capability (ID 0) is enabled; a real tunnel such as the
        /// secure channel does not count.
        /// </summary>
        public bool HaveNoTunnel()
        {
            return IsEnabled((uint)TunnelingTypes.None);
        }

        /// <summary>
        /// Inits known available capabilities by server for tunneling
        /// </summary>
        /// <param name="cont">Capability container</param>
        public static void InitKnownTunnelCaps(CapabilityContainer cont)
        {
            cont.AddCapability((uint)TunnelingTypes.None, Encoding.ASCII.GetBytes("TGHT"), Encoding.ASCII.GetBytes("NOTUNNEL"));
            cont.AddCapability((uint)TunnelingTypes.Sicr1, Encoding.ASCII.GetBytes("SICR"), Encoding.ASCII.GetBytes("SCHANNEL"));
            cont.AddCapability((uint)TunnelingTypes.Sicr2, Encoding.ASCII.GetBytes("SICR"), Encoding.ASCII.GetBytes("SCHANLPW"));
        }

        /// <summary>
        /// Registers encodings and the server-to-client control messages in one container;
        /// control-message IDs use the high 0xFFFFFFxx range to stay apart from encoding IDs.
        /// </summary>
        public static void InitKnownEncodingCaps(CapabilityContainer cont)
        {
            // Encodings capabilities
            cont.AddCapability((uint)EncodingTypes.CopyRect, "STDV", "COPYRECT");
            cont.AddCapability((uint)EncodingTypes.Hextile, "STDV", "HEXTILE_");
            cont.AddCapability((uint)EncodingTypes.Zlib, "TRDV", "ZLIB____");
            cont.AddCapability((uint)EncodingTypes.ZRLE, "TRDV", "ZRLE____");
            cont.AddCapability((uint)EncodingTypes.Tight, "TGHT", "TIGHT___");

            // Control messages: server to client

            // Cursor shape update messages
            cont.AddCapability((uint)PseudoEncodingTypes.Cursor, "TGHT", "RCHCURSR");
            cont.AddCapability((uint)PseudoEncodingTypes.CursorPos, "TGHT", "POINTPOS");

            // Desktop size updates messages
            cont.AddCapability((uint)PseudoEncodingTypes.DesktopSize, "TGHT", "NEWFBSIZ");
            cont.AddCapability((uint)PseudoEncodingTypes.DesktopConfiguration, "TGHT", "NEWFBCNF");
        }

        private static byte[] GetBytes(string str) => Encoding.ASCII.GetBytes(str);
    }
}
