/*
 * Writes protocol data to a stream through a buffer, encoding fixed-size values through
 * BigEndianConverter and strings with a chosen encoding. Callers build a whole message as an
 * ordered list of deferred writes. WriteMessage then runs them under a single-permit semaphore and
 * flushes once, so messages from concurrent callers do not interleave on the wire.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Logging;

namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    internal class BigEndianBinaryWriter : IViewerCoreBinaryWriter, IAsyncBinaryWriter
    {
        #region Fields
        private readonly CancellationToken _cancellationToken;

        private readonly Stream _stream;

        /// <summary>
        /// Scratch space for one encoded value, reused by every WriteAsync&lt;T&gt; call.
        /// </summary>
        private readonly byte[] _exchangeBuffer = new byte[16];

        /// <summary>
        /// Holds one permit, so at most one WriteMessage sends segments at a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        private readonly IOLogger _logger;
        #endregion



        #region Constructors
        public BigEndianBinaryWriter(Stream output, CancellationToken cancellationToken = default)
        {
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }
            _cancellationToken = cancellationToken;
            _stream = new BufferedStream(output);
        }


        public BigEndianBinaryWriter(Stream output, LoggersConnector loggersConnector, CancellationToken cancellationToken = default)
            : this(output, cancellationToken)
        {
            _logger = new IOLogger(loggersConnector, nameof(BigEndianBinaryWriter));
        }
        #endregion



        #region Methods
        public async Task WriteMessage(Action<IProtocolMessageBuilder> messageBuilder)
        {
            var message = new ProtocolMessage(this);
            // The builder runs before the lock is taken and only records writes, so building costs
            // other writers nothing.
            messageBuilder(message);

            await _semaphore.WaitAsync(_cancellationToken)
                .ConfigureAwait(false);

            try
            {
                // Checked again after the wait so a cancel that lands while waiting stops before
                // any byte is written; the lock is still released.
                _cancellationToken.ThrowIfCancellationRequested();

                var segments = message.GetSegments();
                foreach (var segment in segments)
                {
                    // Segments are awaited one by one in the order added, which also lets each
                    // value finish with _exchangeBuffer before the next value overwrites it.
                    await segment()
                        .ConfigureAwait(false);
                }
                // One flush per message pushes the buffered bytes to the underlying stream.
                await _stream.FlushAsync(_cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public Task WriteAsync(byte[] bytes, int index, int count)
        {
            // The hex dump, such as "01-AB" for bytes 0x01 0xAB, is built only if IOLogger decides
            // to trace.
            _logger?.Trace(() => BitConverter.ToString(bytes, index, count));

            return _stream.WriteAsync(bytes, index, count, _cancellationToken);
        }

        public Task WriteAsync<T>(T data) where T : unmanaged
        {
            var size = BigEndianConverter.ToBytes(data, _exchangeBuffer);
            return WriteAsync(_exchangeBuffer, 0, size);
        }

        /// <summary>
        /// Writes the encoded bytes with no length prefix.
        /// </summary>
        public Task WriteAsync(string text, Encoding enc)
        {
            var bytes = enc.GetBytes(text);
            return WriteAsync(bytes, 0, bytes.Length);
        }

        public async Task WriteUTF8Async(string text)
        {
            // The count goes out first as an int through WriteAsync<T>: "héllo" is 5 characters
            // but 6 UTF-8 bytes, so the value 6 precedes the 6 bytes.
            var byteSize = Encoding.UTF8.GetByteCount(text);
            var bytes = Encoding.UTF8.GetBytes(text);

            await WriteAsync(byteSize)
                .ConfigureAwait(false);
            await WriteAsync(bytes, 0, byteSize)
                .ConfigureAwait(false);
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
        #endregion
    }
}
