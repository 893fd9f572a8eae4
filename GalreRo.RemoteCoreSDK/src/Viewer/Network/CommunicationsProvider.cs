/*
 * Gives one stream a reader and a writer, each created on first access and then reused; both wrap
 * the same stream, logger connector and cancellation token.
 */
using System;
using System.IO;
using System.Threading;
using GalreRo.RemoteCoreSDK.Viewer.Logging;

namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    internal class CommunicationsProvider : ICommunicationsProvider
    {
        private readonly Lazy<IViewerCoreBinaryReader> _reader;
        private readonly Lazy<IViewerCoreBinaryWriter> _writer;


        public CommunicationsProvider(Stream stream, LoggersConnector loggersConnector, CancellationToken token)
        {
            // Each one wraps the stream in its own BufferedStream, so reads and writes keep
            // separate buffers.
            _reader = new Lazy<IViewerCoreBinaryReader>(() => new BigEndianBinaryReader(stream, loggersConnector, token));
            _writer = new Lazy<IViewerCoreBinaryWriter>(() => new BigEndianBinaryWriter(stream, loggersConnector, token));
        }


        public IViewerCoreBinaryReader Reader => _reader.Value;

        public IViewerCoreBinaryWriter Writer => _writer.Value;
    }
}
