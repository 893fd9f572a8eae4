using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Logging;


namespace GalreRo.RemoteCoreSDK.Viewer.Network
{
    internal sealed class BigEndianBinaryReader : IViewerCoreBinaryReader
    {
        #region Constants
        private const string TargetFramework =
#if NET
            "'NET'";
#endif
#if NETFRAMEWORK
             "'.NET Framework'";
#endif
#if NETSTANDARD
            "'.NET Standard'";
#endif

        private const int ChunkSize = 81920;
        #endregion



        #region Fields
        private readonly Stream _stream;

        private readonly Task _delayTask;

        private readonly CancellationToken _cancellationToken;

        private readonly byte[] _internalBuf = new byte[16];

        private readonly IOLogger _logger;
        #endregion



        #region Constructors
        internal BigEndianBinaryReader(Stream input, LoggersConnector loggersConnector, CancellationToken cancellationToken = default)
            : this(input, cancellationToken)
        {
            _logger = new IOLogger(loggersConnector, nameof(BigEndianBinaryReader));
        }


        internal BigEndianBinaryReader(Stream input, CancellationToken cancellationToken = default)
        {
            _stream = new BufferedStream(input, 81920);
            _cancellationToken = cancellationToken;

            _delayTask = Task.Delay(-1, _cancellationToken);
        }
        #endregion



        #region Methods
        public byte ReadByte()
        {
            InternalReadBytes(_internalBuf, 1);
            return _internalBuf[0];
        }

        public ushort ReadUInt16()
        {
            return this.Read<UInt16>();
        }

        public async Task<ushort> ReadUInt16Async()
        {
            await InternalReadBytesAsync(_internalBuf, 2)
                .ConfigureAwait(false);
            return BigEndianConverter.ReadUInt16(_internalBuf, 0);
        }

        public async Task<uint> ReadUInt32Async()
        {
            await InternalReadBytesAsync(_internalBuf, 4)
                .ConfigureAwait(false);
            return BigEndianConverter.ReadUInt32(_internalBuf, 0);
        }

        public uint ReadUInt32()
        {
            InternalReadBytes(_internalBuf, 4);
            return BigEndianConverter.ReadUInt32(_internalBuf, 0);
        }

        public ulong ReadUInt64()
        {
            InternalReadBytes(_internalBuf, 8);
            return BigEndianConverter.ReadUInt64(_internalBuf, 0);
        }

        public async Task<ulong> ReadUInt64Async()
        {
            await InternalReadBytesAsync(_internalBuf, 8)
                .ConfigureAwait(false);
            return BigEndianConverter.ReadUInt64(_internalBuf, 0);
        }

        public short ReadInt16()
        {
            InternalReadBytes(_internalBuf, 2);
            return BigEndianConverter.ReadInt16(_internalBuf, 0);
        }

        public int ReadInt32()
        {
            InternalReadBytes(_internalBuf, 4);
            return BigEndianConverter.ReadInt32(_internalBuf, 0);
        }

        public async Task<int> ReadInt32Async()
        {
            await InternalReadBytesAsync(_internalBuf, 4)
                .ConfigureAwait(false);
            return BigEndianConverter.ReadInt32(_internalBuf, 0);
        }

        public long ReadInt64()
        {
            InternalReadBytes(_internalBuf, 8);
            return BigEndianConverter.ReadInt64(_internalBuf, 0);
        }

        public async Task<T> ReadAsync<T>() where T : unmanaged
        {
            var sizeOfType = Marshal.SizeOf(typeof(T));
            await InternalReadBytesAsync(_internalBuf, sizeOfType)
                .ConfigureAwait(false);
            return BigEndianConverter.FromBytes<T>(_internalBuf);
        }

        public T Read<T>() where T : unmanaged
        {
            var value = new T();
            Read(ref value);
            return value;
        }

        public unsafe void Read<T>(ref T data) where T : unmanaged
        {
            var sizeOfStruct = sizeof(T);
            InternalReadBytes(_internalBuf, sizeOfStruct);
            BigEndianConverter.FromBytes(_internalBuf, ref data);
        }

        public int ReadBytes(byte[] bytes, int count)
        {
            return ReadBytesSafe(bytes, count);
        }

        public int ReadBytes(byte[] bytes, int index, int count)
        {
            return ReadBytesSafe(bytes, index, count);
        }

        private int ReadBytesSafe(byte[] bytes, int count)
        {
            return ReadBytesSafe(bytes, 0, count);
        }

        private Task<int> ReadBytesSafeAsync(byte[] bytes, int count)
        {
            return ReadBytesSafeAsync(bytes, 0, count);
        }

        private int ReadBytesSafe(byte[] bytes, int index, int count)
        {
            return InternalReadBytes(bytes, index, count);
        }

        private Task<int> ReadBytesSafeAsync(byte[] bytes, int index, int count)
        {
            return InternalReadBytesAsync(bytes, index, count);
        }

        public string ReadString(int count)
        {
            return ReadString(count, Encoding.ASCII);
        }

        public Task<string> ReadStringAsync(int count)
        {
            return ReadStringAsync(count, Encoding.ASCII);
        }

        public string ReadString(int count, Encoding enc)
        {
            var buff = ReadPrefixedBytes(checked((uint)count));

            return enc.GetString(buff, 0, count);
        }

        public async Task<string> ReadStringAsync(int count, Encoding enc)
        {
            var buff = await ReadPrefixedBytesAsync(checked((uint)count))
                .ConfigureAwait(false);

            return enc.GetString(buff, 0, count);
        }

        public string ReadUTF8()
        {
            var count = ReadUInt32();
            var bytes = ReadPrefixedBytes(count);

            return Encoding.UTF8.GetString(bytes);
        }

        public async Task<string> ReadUTF8Async()
        {
            var count = await ReadUInt32Async()
                .ConfigureAwait(false);
            var bytes = await ReadPrefixedBytesAsync(count)
                .ConfigureAwait(false);

            return Encoding.UTF8.GetString(bytes);
        }

        private byte[] ReadPrefixedBytes(uint count)
        {
            if (count > int.MaxValue)
            {
                throw new IOException($"Declared data length {count} is too large");
            }

            using (var result = new MemoryStream())
            {
                var chunk = new byte[(int)Math.Min(count, ChunkSize)];
                var remaining = (int)count;
                while (remaining > 0)
                {
                    var size = Math.Min(remaining, chunk.Length);
                    ReadBytesSafe(chunk, size);
                    result.Write(chunk, 0, size);
                    remaining -= size;
                }

                return result.ToArray();
            }
        }

        private async Task<byte[]> ReadPrefixedBytesAsync(uint count)
        {
            if (count > int.MaxValue)
            {
                throw new IOException($"Declared data length {count} is too large");
            }

            using (var result = new MemoryStream())
            {
                var chunk = new byte[(int)Math.Min(count, ChunkSize)];
                var remaining = (int)count;
                while (remaining > 0)
                {
                    var size = Math.Min(remaining, chunk.Length);
                    await ReadBytesSafeAsync(chunk, size)
                        .ConfigureAwait(false);
                    result.Write(chunk, 0, size);
                    remaining -= size;
                }

                return result.ToArray();
            }
        }


        private int InternalReadBytes(byte[] buffer, int index, int count)
        {
            var readTotal = 0;
            while (readTotal < count)
            {
                var bufferOffset = index + readTotal;
                var currentRead = _stream.Read(buffer, bufferOffset, count - readTotal);
                if (currentRead == 0)
                {
                    throw new IOException();
                }

                _logger?.Trace(() => BitConverter.ToString(buffer, bufferOffset, currentRead));

                readTotal += currentRead;
            }

            return readTotal;
        }

        private Task<int> InternalReadBytesAsync(byte[] buffer, int count)
        {
            return InternalReadBytesAsync(buffer, 0, count);
        }

        private async Task<int> InternalReadBytesAsync(byte[] buffer, int index, int count)
        {
            int readTotal = 0;
            while (readTotal < count)
            {
                var bufferOffset = index + readTotal;
                var readCount = count - readTotal;

                var readTask = _stream.ReadAsync(buffer, bufferOffset, readCount, _cancellationToken);
                int currentRead;
                if (readTask.IsCompleted)
                {
                    currentRead = readTask.Result;
                }
                else
                {
                    await Task
                        .WhenAny(readTask, _delayTask)
                        .ConfigureAwait(false);
                    if (_cancellationToken.IsCancellationRequested)
                    {
                        readTask.ContinueWith(task => _logger?.Debug("Error unattached read task", task.Exception?.Flatten()),
                            TaskContinuationOptions.OnlyOnFaulted);
                    }

                    _cancellationToken.ThrowIfCancellationRequested();

                    currentRead = readTask.GetAwaiter().GetResult();
                }

                if (currentRead == 0)
                {
                    var error = $"Reading bytes error: " +
                                $"Current read count: {currentRead}. " +
                                $"TargetFramework: {TargetFramework}. " +
                                $"Requested bytes count: {count}. " +
                                $"Requested index: {index}. " +
                                $"Total read count: {readTotal}.";

                    _logger?.Error(error, null);
                    throw new IOException(error);
                }

                readTotal += currentRead;
            }

            _logger?.Trace(() => BitConverter.ToString(buffer, index, readTotal));

            return readTotal;
        }

        public ValueTask<int> ReadBytesAsync(byte[] bytes, int offset, int count)
        {
            return InternalReadBytesAsyncEx(bytes, offset, count);
        }

        public ValueTask<int> ReadBytesAsync(byte[] bytes, int count)
        {
            return InternalReadBytesAsyncEx(bytes, 0, count);
        }

        public async ValueTask<byte> ReadByteAsync()
        {
            await InternalReadBytesAsyncEx(_internalBuf, 0, 1)
                .ConfigureAwait(false);

            return _internalBuf[0];
        }


        private async ValueTask<int> InternalReadBytesAsyncEx(byte[] buffer, int index, int count)
        {
            var readTotal = 0;
            while (readTotal < count)
            {
                var bufferOffset = index + readTotal;
                var readCount = count - readTotal;

                var memory = new Memory<byte>(buffer, bufferOffset, readCount);
                var readTask = _stream.ReadAsync(memory, _cancellationToken);
                int currentRead;
                if (readTask.IsCompleted)
                {
                    currentRead = readTask.Result;
                }
                else
                {
                    // A value task may be consumed once: the task made of it is awaited and read.
                    var pendingRead = readTask.AsTask();
                    await Task
                        .WhenAny(pendingRead, _delayTask)
                        .ConfigureAwait(false);
                    _cancellationToken.ThrowIfCancellationRequested();

                    currentRead = pendingRead.GetAwaiter().GetResult();
                }

                if (currentRead == 0)
                {
                    throw new IOException($"Reading bytes error: " +
                                          $"Current read count: {currentRead}. " +
                                          $"TargetFramework: {TargetFramework}. " +
                                          $"Requested bytes count: {count}. " +
                                          $"Requested index: {index}. " +
                                          $"Total read count: {readTotal}.");
                }

                readTotal += currentRead;
            }

            _logger?.Trace(() => BitConverter.ToString(buffer, index, readTotal));

            return readTotal;
        }


        private void InternalReadBytes(byte[] buffer, int count)
        {
            InternalReadBytes(buffer, 0, count);
        }


        public void Dispose()
        {
            _stream?.Dispose();
        }
        #endregion
    }
}
