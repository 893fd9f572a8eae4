/*
 * Collects a message as an ordered list of deferred write operations against an async writer,
 * returning itself from each add so that calls can chain. Nothing is written while building; the
 * writer runs the segments later, in order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    internal class ProtocolMessage : IProtocolMessageBuilder
    {
        #region Fields
        private readonly IAsyncBinaryWriter _writer;

        private readonly List<Func<Task>> _tasks = new List<Func<Task>>(6);
        #endregion



        #region Constructors
        public ProtocolMessage(IAsyncBinaryWriter writer)
        {
            _writer = writer;
        }
        #endregion



        #region Methods
        public IProtocolMessageBuilder AddValue<T>(T value) where T : unmanaged
        {
            // The value is captured now, but encoding and writing wait until the segment is run.
            _tasks.Add(() => _writer.WriteAsync(value));

            return this;
        }

        public IProtocolMessageBuilder AddString(string text, Encoding enc)
        {
            _tasks.Add(() => _writer.WriteAsync(text, enc));

            return this;
        }

        public IProtocolMessageBuilder AddBlock(byte[] buffer, int startIndex, int count)
        {
            _tasks.Add(() => _writer.WriteAsync(buffer, startIndex, count));

            return this;
        }

        public IProtocolMessageBuilder AddUtf8String(string text)
        {
            _tasks.Add(() => _writer.WriteUTF8Async(text));

            return this;
        }

        public ICollection<Func<Task>> GetSegments()
        {
            // Returns the live list rather than a copy, so segments added later also appear in it.
            return _tasks;
        }
        #endregion
    }
}
