/*
 * Runs one RFB session over a shared reader and writer. Handshake must come first: it settles the
 * version, runs security, sends ClientInit, reads ServerInit and lets registered extensions see
 * the server's capabilities. After that, ReadServerMessage is called once per message; it routes
 * each frame buffer rectangle either to pseudo-encoding handling or to the decoder for its
 * encoding, while the Send methods write client messages. SetPixelFormat and the read loop share
 * _requestOutstanding and _pendingFormat under _formatLock, so a new pixel format never reaches
 * the server while an update is on its way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Exceptions;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;
using GalreRo.RemoteCoreSDK.Viewer.Extensions;
using GalreRo.RemoteCoreSDK.Viewer.RFB.Encodings;
using SecureRemotePassword;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB.Protocol
{
    /// <summary>
    /// The RFB wire protocol of one session (RFC 6143): the handshake, the client messages, and
    /// the server messages read one at a time.
    /// </summary>
    internal class RfbProtocol : IProtocol
    {
        /// <summary>
        /// First byte of an extension message; it becomes the top eight bits of the 32-bit code
        /// looked up in the capabilities.
        /// </summary>
        private const byte ExtensionMessage = 0xFC;
        /// <summary>
        /// Matched against the whole version string read, newline included.
        /// </summary>
        private const string DispatcherGreeting = "RFB 000.000\n";
        /// <summary>
        /// The answer is always this many bytes: the ID text, cut off or padded with zero bytes.
        /// </summary>
        private const int DispatcherAnswerLength = 250;
        /// <summary>
        /// Accepts exactly three digits, a dot, three digits and a final newline.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(@"^RFB (\d{3})\.(\d{3})\n$");

        private readonly ViewerCore _core;
        private readonly IViewerCoreBinaryReader _reader;
        private readonly IViewerCoreBinaryWriter _writer;
        private readonly FrameBufferRenderer _renderer;
        private readonly ISdkLogger _logger;
        private readonly LoggersConnector _loggers;
        /// <summary>
        /// One decoder per encoding id, kept for the whole session so their buffers and the ZRLE
        /// stream state persist; a duplicate id would make ToDictionary throw.
        /// </summary>
        private readonly Dictionary<uint, DecoderBase> _decoders;
        /// <summary>
        /// Guards _requestOutstanding and _pendingFormat, which SetPixelFormat, the update request
        /// senders and the read loop all change.
        /// </summary>
        private readonly object _formatLock = new object();
        /// <summary>
        /// True from sending an update request until the next FramebufferUpdate has been read.
        /// </summary>
        private bool _requestOutstanding;
        /// <summary>
        /// Format asked for while an update was awaited; it is sent once that update has been read.
        /// </summary>
        private BppType? _pendingFormat;
        /// <summary>
        /// Minor number of the version sent back: 3, 7 or 8. It picks the 3.3 security path and
        /// decides whether failure reasons are read.
        /// </summary>
        private int _minorVersion;
        /// <summary>
        /// Set when the Tight security type was chosen; the server's capability lists then follow
        /// ServerInit.
        /// </summary>
        private bool _tight;
        private readonly CapabilitiesManager _capabilities;

        public event Func<Task> UpdateProceeded;
        public event Func<Task> PixelFormatUpdated;

        public RfbProtocol(ViewerCore core, ICommunicationsProvider communications, FrameBufferRenderer renderer, LoggersConnector loggers)
        {
            _core = core;
            _reader = communications.Reader;
            _writer = communications.Writer;
            _renderer = renderer;
            _loggers = loggers;
            _logger = loggers.CreateLocalLogger(nameof(RfbProtocol));
            // One manager per session; extensions register into it during Handshake.
            _capabilities = new CapabilitiesManager(loggers);
            _decoders = new DecoderBase[]
            {
                new RawDecoder(renderer, _reader, loggers),
                new CopyRectDecoder(renderer, _reader, loggers),
                new RreDecoder(renderer, _reader, loggers),
                new HextileDecoder(renderer, _reader, loggers),
                new ZrleDecoder(renderer, _reader, loggers),
                new ZlibDecoder(renderer, _reader, loggers),
                new TightDecoder(renderer, _reader, loggers),
                new CursorDecoder(renderer, _reader, loggers),
            }.ToDictionary(d => (uint)d.GetId());
        }

        /// <summary>
        /// When the last server message began.
        /// </summary>
        public DateTime LastReceived { get; set; } = DateTime.UtcNow;

        public string ProtocolString { get; private set; }

        public string DesktopName { get; private set; }

        /// <summary>
        /// The pixel format the server sends in.
        /// </summary>
        public FrameBufferPixelFormat Format { get; private set; }

        /// <summary>
        /// Steps keep RFC order: version, security, ClientInit, then ServerInit; a shared flag of 1
        /// asks the server to leave other clients connected.
        /// </summary>
        public async Task Handshake(bool shared)
        {
            await NegotiateVersion().ConfigureAwait(false);
            await Authenticate().ConfigureAwait(false);
            await _writer.WriteMessage(m => m.AddValue((byte)(shared ? 1 : 0))).ConfigureAwait(false);

            int width = await _reader.ReadUInt16Async().ConfigureAwait(false);
            int height = await _reader.ReadUInt16Async().ConfigureAwait(false);
            Format = await ReadPixelFormat().ConfigureAwait(false);
            var nameLength = await _reader.ReadUInt32Async().ConfigureAwait(false);
            // The checked cast makes a length above int.MaxValue throw rather than turn negative.
            DesktopName = await _reader.ReadStringAsync(checked((int)nameLength), Encoding.UTF8).ConfigureAwait(false);
            _logger.Info($"Desktop '{DesktopName}' {width}x{height}, {Format.BitsPerPixel} bpp");
            // The renderer takes the ServerInit size before any update is read.
            _renderer.SetFrameBufferSize(new Size(width, height));

            // Extensions register before the lists are read and check their status only
            // afterwards, so IsEnabled sees what the server sent.
            foreach (var extension in _core.RegisteredExtensions)
                extension.RegisterCapabilities(_capabilities);
            // The lists come only under Tight security.
            if (_tight)
                await _capabilities.ReadServerLists(_reader).ConfigureAwait(false);
            foreach (var extension in _core.RegisteredExtensions)
            {
                // Each extension that observes the context also gets the desktop name through the
                // context property.
                extension.CheckStatus(_capabilities);
                (extension as IExtensionsContextObserver)?.UpdateContext(
                    new Dictionary<string, string> { [ExtensionsContext.RemoteNameProperty] = DesktopName });
            }
        }

        /// <summary>
        /// Server 3.3 and 3.7 are answered in kind; 3.8 and anything newer as 3.8.
        /// </summary>
        internal static string ChooseVersion(string serverVersion)
        {
            // RFB 003.007 is answered as is, RFB 004.001 and RFB 003.008 are both answered as RFB
            // 003.008, and RFB 003.005 or anything off the pattern throws.
            var match = VersionPattern.Match(serverVersion);
            if (match.Success)
            {
                int major = int.Parse(match.Groups[1].Value), minor = int.Parse(match.Groups[2].Value);
                if (major == 3 && (minor == 3 || minor == 7))
                    return serverVersion;
                if (major > 3 || major == 3 && minor >= 8)
                    return "RFB 003.008\n";
            }
            throw new ViewerCoreException(string.Format(Messages.ProtocolNotSupported, serverVersion.TrimEnd('\n')));
        }

        private async Task NegotiateVersion()
        {
            var serverVersion = await _reader.ReadStringAsync(MessagesLength.ProtocolVersion).ConfigureAwait(false);
            // A dispatcher sends this greeting first; the host id is answered, and the server's
            // version string is read again after the answer.
            if (serverVersion == DispatcherGreeting)
            {
                var id = Encoding.ASCII.GetBytes($"ID:{_core.AskDispatcherHostId()}");
                var answer = new byte[DispatcherAnswerLength];
                // Copy cuts the ID at 250 bytes; a shorter ID leaves zero bytes after it.
                Array.Copy(id, answer, Math.Min(id.Length, answer.Length));
                await _writer.WriteMessage(m => m.AddBlock(answer, 0, answer.Length)).ConfigureAwait(false);
                serverVersion = await _reader.ReadStringAsync(MessagesLength.ProtocolVersion).ConfigureAwait(false);
            }
            var version = ChooseVersion(serverVersion);
            // Characters 8 to 10 are the minor number; e.g. RFB 003.008 gives 8.
            _minorVersion = int.Parse(version.Substring(8, 3));
            ProtocolString = version.TrimEnd('\n');
            await _writer.WriteMessage(m => m.AddString(version, Encoding.ASCII)).ConfigureAwait(false);
        }

        /// <summary>
        /// Under RFB 3.3 the server picks the type as a 32-bit value; under 3.7 and 3.8 it offers a
        /// list, and the client picks from it with one byte.
        /// </summary>
        private async Task Authenticate()
        {
            int type;
            if (_minorVersion == 3)
            {
                type = (int)await _reader.ReadUInt32Async().ConfigureAwait(false);
                // Invalid means the connection failed, and a reason string follows.
                if (type == SecurityTypes.Invalid)
                    throw new ViewerCoreException(await ReadReason().ConfigureAwait(false));
                if (!IsSupported(type))
                    throw new AuthenticationUnknownException(Messages.UnsupportedAuthType);
            }
            else
            {
                // A zero count means failure, and a reason string follows instead of types.
                var offered = new byte[await _reader.ReadByteAsync().ConfigureAwait(false)];
                if (offered.Length == 0)
                    throw new ViewerCoreException(await ReadReason().ConfigureAwait(false));
                await _reader.ReadBytesAsync(offered, offered.Length).ConfigureAwait(false);
                type = ChooseSecurityType(offered, _core.Settings.IsTightEnabled);
                await _writer.WriteMessage(m => m.AddValue((byte)type)).ConfigureAwait(false);
            }

            _logger.Debug($"Security type: {type}");
            // Tight wraps another type: NegotiateTight returns the auth to run next, and the
            // branches below handle it.
            if (type == SecurityTypes.Tight)
            {
                _tight = true;
                type = await NegotiateTight().ConfigureAwait(false);
            }
            if (type == SecurityTypes.VNCAuthentication)
            {
                await VncAuthenticate().ConfigureAwait(false);
            }
            else if (type == (int)TightSecurityTypes.SRPAuthentication)
            {
                await SrpAuthenticate().ConfigureAwait(false);
            }
            else if (_minorVersion < 8)
            {
                // Without authentication, 3.3 and 3.7 send no SecurityResult while 3.8 always
                // does; e.g. None under 3.7 returns here, and under 3.8 it goes on to read the
                // result.
                return;
            }
            await ReadSecurityResult().ConfigureAwait(false);
        }

        /// <summary>
        /// The Tight security type: a tunnel (only NOTUNNEL is taken), then an auth capability;
        /// returns the auth to run, None when the server lists none.
        /// </summary>
        private async Task<int> NegotiateTight()
        {
            // Known tunnel capabilities are loaded before the server's list is read.
            var tunnels = new CapabilityContainer(_loggers);
            CapabilityContainer.InitKnownTunnelCaps(tunnels);
            var count = (int)await _reader.ReadUInt32Async().ConfigureAwait(false);
            // When no tunnels are offered, no tunnel choice is sent.
            if (count > 0)
            {
                await tunnels.ReadFromReader(_reader, count).ConfigureAwait(false);
                if (!tunnels.IsEnabled((uint)TunnelingTypes.None))
                    throw new AuthenticationUnknownException(Messages.UnsupportedAuthType);
                await _writer.WriteMessage(m => m.AddValue((uint)TunnelingTypes.None)).ConfigureAwait(false);
            }

            var auths = new CapabilityContainer(_loggers);
            CapabilityContainer.InitKnownAuthCaps(auths);
            count = (int)await _reader.ReadUInt32Async().ConfigureAwait(false);
            // No auths listed means no authentication, and nothing is sent back.
            if (count == 0)
                return SecurityTypes.None;
            await auths.ReadFromReader(_reader, count).ConfigureAwait(false);
            // Usable types in enum order, each one enabled by the server's list.
            var usable = ((TightSecurityTypes[])Enum.GetValues(typeof(TightSecurityTypes)))
                .Where(t => auths.IsEnabled((uint)t)).ToList();
            // One usable type is taken at once and with several the user is asked; with none, or
            // with an answer outside the list, the negotiation fails.
            var choice = usable.Count == 1 ? usable[0] : usable.Count > 1 ? _core.AskTightAuthCapability(usable) : null;
            if (choice == null || !usable.Contains(choice.Value))
                throw new AuthenticationUnknownException(Messages.UnsupportedAuthType);
            await _writer.WriteMessage(m => m.AddValue((uint)choice.Value)).ConfigureAwait(false);
            return (int)choice.Value;
        }

        /// <summary>
        /// SRP-6a with an empty user name: salt and B in, A and the client's proof out, then the
        /// server's proof is checked.
        /// </summary>
        private async Task SrpAuthenticate()
        {
            var parameters = new SrpParameters();
            var salt = await _reader.ReadUTF8Async().ConfigureAwait(false);
            var serverPublic = await _reader.ReadUTF8Async().ConfigureAwait(false);
            // Salt and the server's public value B are checked before any key is derived.
            if (!parameters.IsValidSalt(salt) || !SrpUtility.IsValidInteger(serverPublic, parameters.PaddedLength))
                throw new AuthenticationException();
            var client = new SrpClient(parameters);
            var ephemeral = client.GenerateEphemeral();
            // The user name is always empty; only the password enters the private key.
            var privateKey = client.DerivePrivateKey(salt, string.Empty, _core.AskPassword());
            var session = client.DeriveSession(ephemeral.Secret, serverPublic, salt, string.Empty, privateKey);
            // Client's public value A, then its proof, as two UTF-8 strings in one message.
            await _writer.WriteMessage(m => m.AddUtf8String(ephemeral.Public).AddUtf8String(session.Proof)).ConfigureAwait(false);
            var serverProof = await _reader.ReadUTF8Async().ConfigureAwait(false);
            try
            {
                // A wrong server proof surfaces as SecurityException and is turned into an
                // authentication failure.
                client.VerifySession(ephemeral.Public, session, serverProof);
            }
            catch (System.Security.SecurityException)
            {
                throw new AuthenticationException();
            }
        }

        /// <summary>
        /// The first type of the client's preference that the server offers and this client can run.
        /// </summary>
        internal static int ChooseSecurityType(byte[] offered, bool tightEnabled)
        {
            // Walks the default order, so the client's preference wins over the server's; e.g.
            // Tight placed first but disabled is skipped for the next type offered.
            foreach (var type in CoreSettings.GetDefaultAuthTypes())
            {
                if (type == SecurityTypes.Tight && !tightEnabled)
                    continue;
                if (offered.Contains((byte)type) && IsSupported((int)type))
                    return (int)type;
            }
            throw new AuthenticationUnknownException(Messages.UnsupportedAuthType);
        }

        /// <summary>
        /// Types this client can run itself; the 3.3 path also checks the server's choice against
        /// them.
        /// </summary>
        private static bool IsSupported(int type) => type == SecurityTypes.None || type == SecurityTypes.VNCAuthentication || type == SecurityTypes.Tight;

        private async Task VncAuthenticate()
        {
            var challenge = new byte[MessagesLength.VNCAuthenticationchallenge];
            await _reader.ReadBytesAsync(challenge, challenge.Length).ConfigureAwait(false);
            var response = EncryptChallenge(_core.AskPassword(), challenge);
            // The response has the challenge's length, since ECB without padding keeps the size.
            await _writer.WriteMessage(m => m.AddBlock(response, 0, response.Length)).ConfigureAwait(false);
        }

        /// <summary>
        /// VNC authentication: the challenge encrypted with DES, keyed by the first eight bytes of
        /// the password with the bits of each byte reversed.
        /// </summary>
        internal static byte[] EncryptChallenge(string password, byte[] challenge)
        {
            // Unused key bytes stay zero: short passwords are padded, and characters past the
            // eighth are ignored.
            var key = new byte[8];
            // ISO-8859-1 gives one byte per character.
            var bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(password);
            for (var i = 0; i < key.Length && i < bytes.Length; i++)
            {
                var b = bytes[i];
                // Three swaps reverse the bits of each byte, first nibbles, then pairs, then
                // single bits; e.g. 'a' 0x61 becomes 0x86.
                b = (byte)((b & 0xF0) >> 4 | (b & 0x0F) << 4);
                b = (byte)((b & 0xCC) >> 2 | (b & 0x33) << 2);
                key[i] = (byte)((b & 0xAA) >> 1 | (b & 0x55) << 1);
            }
            using (var des = DES.Create())
            {
                // ECB with no padding encrypts each eight-byte block on its own, so the challenge
                // length must be a multiple of eight.
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                using (var encryptor = des.CreateEncryptor(key, new byte[8]))
                    return encryptor.TransformFinalBlock(challenge, 0, challenge.Length);
            }
        }

        private async Task ReadSecurityResult()
        {
            // OK returns, too many connections has its own error, and any other value is a
            // failure.
            var result = await _reader.ReadUInt32Async().ConfigureAwait(false);
            if (result == (uint)AuthenticationResult.RFBAuthOK)
                return;
            if (result == (uint)AuthenticationResult.RFBAuthTooMany)
                throw new ViewerCoreException(Messages.TooManyConnections);
            // Only 3.8 sends a reason after a failed result.
            var reason = _minorVersion >= 8 ? await ReadReason().ConfigureAwait(false) : null;
            _logger.Info($"Authentication failed: {reason}");
            throw new AuthenticationException();
        }

        private async Task<string> ReadReason()
        {
            var length = await _reader.ReadUInt32Async().ConfigureAwait(false);
            return await _reader.ReadStringAsync(checked((int)length), Encoding.UTF8).ConfigureAwait(false);
        }

        /// <summary>
        /// The 16-byte format block holds bits per pixel, depth, big-endian and true-colour flags,
        /// three 16-bit maxima, three shifts and padding; the flags and padding are not kept.
        /// </summary>
        private async Task<FrameBufferPixelFormat> ReadPixelFormat()
        {
            var data = new byte[16];
            await _reader.ReadBytesAsync(data, data.Length).ConfigureAwait(false);
            return new FrameBufferPixelFormat
            {
                BitsPerPixel = data[0],
                ColorDepth = data[1],
                RedMax = BigEndianConverter.ReadInt16(data, 4),
                GreenMax = BigEndianConverter.ReadInt16(data, 6),
                BlueMax = BigEndianConverter.ReadInt16(data, 8),
                RedShift = data[10],
                GreenShift = data[11],
                BlueShift = data[12],
            };
        }

        /// <summary>
        /// The three formats this client asks for, all little-endian true colour.
        /// </summary>
        internal static FrameBufferPixelFormat GetPixelFormat(BppType type)
        {
            switch (type)
            {
                case BppType.Bpp8:
                    // 8 bits as 3-3-2 with red lowest; e.g. pixel 0xC5 gives red 5 scaled to 182,
                    // green 0, and blue 3 scaled to 255.
                    return new FrameBufferPixelFormat { BitsPerPixel = 8, ColorDepth = 8, RedMax = 7, GreenMax = 7, BlueMax = 3, RedShift = 0, GreenShift = 3, BlueShift = 6 };
                case BppType.Bpp6:
                    // Two bits per channel in the low six bits of a byte, with red highest at
                    // shift 4.
                    return new FrameBufferPixelFormat { BitsPerPixel = 8, ColorDepth = 6, RedMax = 3, GreenMax = 3, BlueMax = 3, RedShift = 4, GreenShift = 2, BlueShift = 0 };
                default:
                    // Red at shift 16 puts a little-endian pixel in memory as B, G, R, X, the
                    // four-byte form the decoders read.
                    return new FrameBufferPixelFormat { BitsPerPixel = 32, ColorDepth = 24, RedMax = 255, GreenMax = 255, BlueMax = 255, RedShift = 16, GreenShift = 8, BlueShift = 0 };
            }
        }

        /// <summary>
        /// Sent at once while no update is awaited; otherwise after the awaited update, so no
        /// update is read in a format it was not sent in. A full update is asked for then, which
        /// the server answers even while its screen stays still.
        /// </summary>
        public async Task SetPixelFormat(BppType type)
        {
            bool awaited;
            lock (_formatLock)
            {
                // The check and the stash happen under one lock, so either the read loop finds
                // this format pending, or the awaited update was already done and it is sent at
                // once.
                awaited = _requestOutstanding;
                if (awaited)
                    _pendingFormat = type;
            }
            // The non-incremental request makes sure an update comes, after which the read loop
            // sends the pending format.
            if (awaited)
                await SendFrameBufferUpdateRequest(UpdateMode.NonIncremental).ConfigureAwait(false);
            else
                await SendPixelFormat(type).ConfigureAwait(false);
        }

        private async Task SendPixelFormat(BppType type)
        {
            var format = GetPixelFormat(type);
            // Format is switched before sending, so the next update read is decoded in it.
            Format = format;
            // Twenty bytes: the type, three padding bytes, then the sixteen-byte format block.
            await _writer.WriteMessage(m => m
                .AddValue((byte)ClientToServerMessages.SetPixelFormat)
                .AddBlock(new byte[3], 0, 3)
                .AddValue((byte)format.BitsPerPixel)
                .AddValue((byte)format.ColorDepth)
                .AddValue((byte)0) // little-endian pixels
                .AddValue((byte)1) // true colour
                .AddValue((ushort)format.RedMax)
                .AddValue((ushort)format.GreenMax)
                .AddValue((ushort)format.BlueMax)
                .AddValue((byte)format.RedShift)
                .AddValue((byte)format.GreenShift)
                .AddValue((byte)format.BlueShift)
                .AddBlock(new byte[3], 0, 3)).ConfigureAwait(false);
            // Handlers run only after the message is written.
            await Raise(PixelFormatUpdated).ConfigureAwait(false);
        }

        public Task SetEncodings(uint[] encodings)
        {
            return _writer.WriteMessage(m =>
            {
                // The type, one padding byte, the count, then each encoding as 32 bits in the
                // array's order.
                m.AddValue((byte)ClientToServerMessages.SetEncodings).AddValue((byte)0).AddValue((ushort)encodings.Length);
                foreach (var encoding in encodings)
                    m.AddValue(encoding);
            });
        }

        /// <summary>
        /// Asks for the whole frame buffer at the renderer's current size.
        /// </summary>
        public Task SendFrameBufferUpdateRequest(UpdateMode mode) => SendUpdateRequest(mode, _renderer.BufferSize);

        /// <summary>
        /// A full update of one pixel, which any live server answers.
        /// </summary>
        public Task SendPing() => SendUpdateRequest(UpdateMode.NonIncremental, new Size(1, 1));

        private Task SendUpdateRequest(UpdateMode mode, Size size)
        {
            // Marked before the write, so from here on a SetPixelFormat call holds its format
            // until the answer has been read.
            lock (_formatLock)
                _requestOutstanding = true;
            // Ten bytes: the type, the incremental flag, x and y of zero, then width and height.
            return _writer.WriteMessage(m => m
                .AddValue((byte)ClientToServerMessages.FramebufferUpdateRequest)
                .AddValue((byte)mode)
                .AddValue((ushort)0).AddValue((ushort)0)
                .AddValue((ushort)size.Width).AddValue((ushort)size.Height));
        }

        public Task SendKeyEvent(bool down, uint key)
        {
            // Eight bytes: the type, the down flag, two padding bytes and the 32-bit key.
            return _writer.WriteMessage(m => m
                .AddValue((byte)ClientToServerMessages.KeyEvent)
                .AddValue((byte)(down ? 1 : 0))
                .AddValue((ushort)0)
                .AddValue(key));
        }

        public Task SendPointerEvent(byte buttonMask, int x, int y)
        {
            // Negative coordinates are sent as 0.
            return _writer.WriteMessage(m => m
                .AddValue((byte)ClientToServerMessages.PointerEvent)
                .AddValue(buttonMask)
                .AddValue((ushort)Math.Max(0, x))
                .AddValue((ushort)Math.Max(0, y)));
        }

        public Task SendCutText(string text, Encoding encoding)
        {
            // The length sent is the byte count in the given encoding, not the character count.
            var bytes = encoding.GetBytes(text);
            return _writer.WriteMessage(m => m
                .AddValue((byte)ClientToServerMessages.ClientCutText)
                .AddBlock(new byte[3], 0, 3)
                .AddValue((uint)bytes.Length)
                .AddBlock(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// Reads and handles one server message.
        /// </summary>
        public async Task ReadServerMessage()
        {
            var type = await _reader.ReadByteAsync().ConfigureAwait(false);
            // Set once the type byte arrives, before the body is read.
            LastReceived = DateTime.UtcNow;
            switch (type)
            {
                case (byte)ServerToClientMessages.FramebufferUpdate:
                    await ReadFramebufferUpdate().ConfigureAwait(false);
                    break;
                case (byte)ServerToClientMessages.SetColourMapEntries:
                    // Colour map entries are read and dropped: padding, first colour and count,
                    // then six bytes per colour; e.g. 3 colours take 18 bytes.
                    await _reader.ReadByteAsync().ConfigureAwait(false);
                    await _reader.ReadUInt16Async().ConfigureAwait(false);
                    var colours = new byte[6 * await _reader.ReadUInt16Async().ConfigureAwait(false)];
                    await _reader.ReadBytesAsync(colours, colours.Length).ConfigureAwait(false);
                    break;
                case (byte)ServerToClientMessages.Bell:
                    // Bell has no body.
                    _core.EventsProvider.OnBellReceived(_core, EventArgs.Empty);
                    break;
                case (byte)ServerToClientMessages.ServerCutText:
                    // Three padding bytes, a 32-bit length, then the text in the clipboard
                    // encoding.
                    await _reader.ReadBytesAsync(new byte[3], 3).ConfigureAwait(false);
                    var length = await _reader.ReadUInt32Async().ConfigureAwait(false);
                    var text = await _reader.ReadStringAsync(checked((int)length), _core.Settings.ClipboardEncoding).ConfigureAwait(false);
                    _core.EventsProvider.OnCutText(_core, new CutTextEventArgs(text));
                    break;
                case ExtensionMessage:
                    // The code is the type byte, the next byte and a 16-bit value; e.g. FC 00 01
                    // 02 gives 0xFC000102.
                    var code = (uint)type << 24 | (uint)await _reader.ReadByteAsync().ConfigureAwait(false) << 16
                               | await _reader.ReadUInt16Async().ConfigureAwait(false);
                    // A code with no handler, or one the server did not enable, stops reading,
                    // since only a handler knows the length of the body.
                    var handler = _capabilities.GetHandler(code) ?? throw new ViewerCoreException($"{Messages.BadMsgID}: {code:X}");
                    await handler.HandleMessage(code, _reader).ConfigureAwait(false);
                    break;
                default:
                    throw new ViewerCoreException($"{Messages.BadMsgID}: {type}");
            }
        }

        private async Task ReadFramebufferUpdate()
        {
            // A padding byte, then the rectangle count.
            await _reader.ReadByteAsync().ConfigureAwait(false);
            int count = await _reader.ReadUInt16Async().ConfigureAwait(false);
            // BeginUpdate and EndUpdate bracket all rectangles of the message.
            _renderer.BeginUpdate();
            for (var i = 0; i < count; i++)
            {
                // C# evaluates arguments left to right, so the awaits read x, y, width, height and
                // encoding in wire order.
                var rect = new FramebufferUpdateRect(
                    await _reader.ReadUInt16Async().ConfigureAwait(false),
                    await _reader.ReadUInt16Async().ConfigureAwait(false),
                    await _reader.ReadUInt16Async().ConfigureAwait(false),
                    await _reader.ReadUInt16Async().ConfigureAwait(false),
                    await _reader.ReadUInt32Async().ConfigureAwait(false));
                switch (rect.Encoding)
                {
                    // DesktopSize and CursorPos carry no body; the header alone gives the size or
                    // the position.
                    case (uint)PseudoEncodingTypes.DesktopSize:
                        _renderer.SetFrameBufferSize(rect.Rectangle.Size);
                        break;
                    case (uint)PseudoEncodingTypes.CursorPos:
                        _renderer.SetRemoteCursorPosition(rect.Rectangle.Location);
                        break;
                    case (uint)PseudoEncodingTypes.DesktopConfiguration:
                        await ReadDesktopConfiguration(rect).ConfigureAwait(false);
                        break;
                    default:
                        // An encoding with no decoder ends the message with an exception.
                        if (!_decoders.TryGetValue(rect.Encoding, out var decoder))
                            throw new ViewerCoreException($"{Messages.BadEncID}: {rect.Encoding}");
                        // Decoded in the format in force when the rectangle is read.
                        await decoder.Decode(rect, Format).ConfigureAwait(false);
                        break;
                }
            }

            _renderer.EndUpdate();
            BppType? pending;
            lock (_formatLock)
            {
                // After this, a new SetPixelFormat call sends its format at once instead of
                // waiting.
                _requestOutstanding = false;
                pending = _pendingFormat;
                _pendingFormat = null;
            }
            // The stashed format goes out only now, after every rectangle of the awaited update
            // was read in the old format.
            if (pending.HasValue)
                await SendPixelFormat(pending.Value).ConfigureAwait(false);
            // Raised after the pending format is sent, so a handler's next request follows it.
            await Raise(UpdateProceeded).ConfigureAwait(false);
        }

        /// <summary>
        /// The rectangle's size is the new frame buffer size; the body lists the screens.
        /// </summary>
        private async Task ReadDesktopConfiguration(FramebufferUpdateRect rect)
        {
            // The first header byte is the screen count; the other three are not used.
            var header = new byte[4];
            await _reader.ReadBytesAsync(header, 4).ConfigureAwait(false);
            var screens = new List<RemoteScreenData>();
            for (var i = 0; i < header[0]; i++)
            {
                // Each screen is 16 bytes: id, x, y, width, height and flags.
                var id = await _reader.ReadUInt32Async().ConfigureAwait(false);
                var bounds = new Rectangle(
                    await _reader.ReadUInt16Async().ConfigureAwait(false),
                    await _reader.ReadUInt16Async().ConfigureAwait(false),
                    await _reader.ReadUInt16Async().ConfigureAwait(false),
                    await _reader.ReadUInt16Async().ConfigureAwait(false));
                screens.Add(new RemoteScreenData(id, bounds, await _reader.ReadUInt32Async().ConfigureAwait(false)));
            }
            // The renderer is resized only when the size differs from its current one.
            if (rect.Rectangle.Size != _renderer.BufferSize)
                _renderer.SetFrameBufferSize(rect.Rectangle.Size);
            _core.OnDesktopConfiguration(new DesktopConfigurationData(rect.Rectangle.Size, screens));
        }

        /// <summary>
        /// Invokes each handler in turn and awaits it before the next; one that throws stops the
        /// rest.
        /// </summary>
        private static async Task Raise(Func<Task> handlers)
        {
            if (handlers == null)
                return;
            foreach (Func<Task> handler in handlers.GetInvocationList())
                await handler().ConfigureAwait(false);
        }
    }
}
