using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB
{
    /// <summary>
    /// The Tight interaction capabilities of a session: extensions register their messages here,
    /// the server's lists enable them, and extension messages are routed to their handlers.
    /// </summary>
    internal class CapabilitiesManager : ICapabilitiesManager, ICapabilityTester
    {
        private readonly CapabilityContainer _serverMessages;
        private readonly CapabilityContainer _clientMessages;
        private readonly CapabilityContainer _encodings;
        private readonly Dictionary<uint, IMessageHandler> _handlers = new Dictionary<uint, IMessageHandler>();

        public CapabilitiesManager(ILoggerFactory loggerFactory)
        {
            _serverMessages = new CapabilityContainer(loggerFactory);
            _clientMessages = new CapabilityContainer(loggerFactory);
            _encodings = new CapabilityContainer(loggerFactory);
            CapabilityContainer.InitKnownEncodingCaps(_encodings);
        }

        public void AddServerMessageCapability(uint code, string vendor, string name, IMessageHandler handler)
        {
            _serverMessages.AddCapability(code, vendor, name);
            _handlers[code] = handler;
        }

        public void AddClientMessageCapability(uint code, string vendor, string name)
        {
            _clientMessages.AddCapability(code, vendor, name);
        }

        public bool IsEnabled(uint id) => _serverMessages.IsEnabled(id) || _clientMessages.IsEnabled(id);

        /// <summary>
        /// Reads the lists the server sends after ServerInit under the Tight security type.
        /// </summary>
        public async Task ReadServerLists(IViewerCoreBinaryReader reader)
        {
            int serverMessages = await reader.ReadUInt16Async().ConfigureAwait(false);
            int clientMessages = await reader.ReadUInt16Async().ConfigureAwait(false);
            int encodings = await reader.ReadUInt16Async().ConfigureAwait(false);
            await reader.ReadUInt16Async().ConfigureAwait(false);
            await _serverMessages.ReadFromReader(reader, serverMessages).ConfigureAwait(false);
            await _clientMessages.ReadFromReader(reader, clientMessages).ConfigureAwait(false);
            await _encodings.ReadFromReader(reader, encodings).ConfigureAwait(false);
        }

        /// <summary>
        /// The handler of an enabled server message, or null.
        /// </summary>
        public IMessageHandler GetHandler(uint code) =>
            _serverMessages.IsEnabled(code) && _handlers.TryGetValue(code, out var handler) ? handler : null;
    }
}
