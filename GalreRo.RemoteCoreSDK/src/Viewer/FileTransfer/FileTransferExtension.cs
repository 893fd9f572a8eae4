using System;
using System.Collections.Generic;
using System.Linq;
using GalreRo.RemoteCoreSDK.Viewer.Extensions;
using GalreRo.RemoteCoreSDK.Viewer.Network;
using GalreRo.RemoteCoreSDK.Viewer.RFB;

namespace GalreRo.RemoteCoreSDK.Viewer.FileTransfer
{
    /// <summary>
    /// File transfer over the Tight protocol extensions. Register it with the core before the
    /// session starts (RegisterExtension); Core is usable once IsAvailable.
    /// </summary>
    public class FileTransferExtension : IFileTransferExtension, IExtensionsContextObserver
    {
        private readonly FileTransferProcessor _processor = new FileTransferProcessor();
        private readonly ReplyBuffer _replyBuffer = new ReplyBuffer();
        private readonly FileTransferCore _core;
        private IViewerCoreBinaryWriter _output;

        public FileTransferExtension()
        {
            _processor.AddHandler(_replyBuffer);
            _core = new FileTransferCore(_processor, _replyBuffer);
        }

        public IFileTransferCore Core => _core;

        public bool IsAvailable { get; private set; }

        private static IEnumerable<FileTransferMessageCode> Codes => Enum.GetValues(typeof(FileTransferMessageCode)).Cast<FileTransferMessageCode>();

        private static bool IsRequest(FileTransferMessageCode code) => code.ToString().EndsWith("Request");

        /// <summary>
        /// The capability name: "FT", then the code's last three hex digits, then "RQ_" for a
        /// request or "RP_" for a reply.
        /// </summary>
        private static string Name(FileTransferMessageCode code) => $"FT{(uint)code & 0xFFF:X3}{(IsRequest(code) ? "RQ_" : "RP_")}";

        /// <summary>
        /// The core sends through writer only once CheckStatus finds the session ready.
        /// </summary>
        public void SetOutput(IViewerCoreBinaryWriter writer)
        {
            Reset();
            _output = writer;
        }

        public void RegisterCapabilities(ICapabilitiesManager capabilitiesManager)
        {
            foreach (var code in Codes)
            {
                if (IsRequest(code))
                    capabilitiesManager.AddClientMessageCapability((uint)code, "TGHT", Name(code));
                else
                    capabilitiesManager.AddServerMessageCapability((uint)code, "TGHT", Name(code), _processor);
            }
        }

        /// <summary>
        /// Available when the server announced every message; then asks whether it compresses.
        /// </summary>
        public void CheckStatus(ICapabilityTester tester)
        {
            IsAvailable = Codes.Where(c => c != FileTransferMessageCode.MD5Request && c != FileTransferMessageCode.MD5
                                           && c != FileTransferMessageCode.DirsizeRequest && c != FileTransferMessageCode.Dirsize)
                .All(c => tester.IsEnabled((uint)c));
            if (!IsAvailable)
                return;
            _core.Sender = new Sender(_output);
            _core.Sender.SendCompressionSupportRequest();
        }

        /// <summary>
        /// Called by the core when its session ends, and before the next one.
        /// </summary>
        public void Reset()
        {
            IsAvailable = false;
            _replyBuffer.Reset();
            _core.Reset();
        }

        void IExtensionsContextObserver.UpdateContext(IReadOnlyDictionary<string, string> contextUpdate)
        {
            if (contextUpdate.TryGetValue(ExtensionsContext.RemoteNameProperty, out var name))
                _core.RemoteServerName = name;
        }
    }
}
