// Stand-in RFB server for trying and testing the SDK: a small VNC server (RFC 6143) with a
// synthetic desktop, for the protocol parts a Debian VNC server does not offer. It listens on
// 127.0.0.1 and prints one line to stdout for each client message it receives.
//   RfbServer PORT [--password PW] [--version 3.3|3.7|3.8] [--size WxH] [--name NAME]
//                  [--cut-text TEXT] [--bell] [--screens N] [--srp] [--dispatcher-id N] [--silent]
//                  [--files DIR]
// --files: serves file transfer on DIR (announced in the Tight lists).
// --silent: after the handshake it reads and prints client messages but sends nothing more.
// From version 3.7 on it offers the Tight security type (16) beside None or VNC authentication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SecureRemotePassword;

namespace RfbServer
{
    internal class Options
    {
        public int Port;
        public string Password;
        public int Minor = 8;
        public int Width = 640, Height = 480;
        public string Name = "RfbServer stand-in";
        public string CutText;
        public bool Bell;
        public int Screens;
        public bool Srp;
        public string DispatcherId;
        public bool Silent;
        public string Files;

        public static Options Parse(string[] args)
        {
            var o = new Options { Port = int.Parse(args[0]) };
            for (var i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--password": o.Password = args[++i]; break;
                    case "--version": o.Minor = int.Parse(args[++i].Split('.')[1]); break;
                    case "--size":
                        var size = args[++i].Split('x');
                        o.Width = int.Parse(size[0]);
                        o.Height = int.Parse(size[1]);
                        break;
                    case "--name": o.Name = args[++i]; break;
                    case "--cut-text": o.CutText = args[++i]; break;
                    case "--bell": o.Bell = true; break;
                    case "--screens": o.Screens = int.Parse(args[++i]); break;
                    case "--srp": o.Srp = true; break;
                    case "--dispatcher-id": o.DispatcherId = args[++i]; break;
                    case "--silent": o.Silent = true; break;
                    case "--files": o.Files = args[++i]; break;
                    default: throw new ArgumentException("Unknown option " + args[i]);
                }
            }
            return o;
        }
    }

    internal static class Program
    {
        private static readonly object ConsoleLock = new object();

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: RfbServer PORT [options]");
                return 2;
            }
            var options = Options.Parse(args);
            var listener = new TcpListener(IPAddress.Loopback, options.Port);
            listener.Start();
            Print($"Listening on 127.0.0.1:{options.Port}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, options)) { IsBackground = true }.Start();
            }
        }

        public static void Print(string line)
        {
            lock (ConsoleLock)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private static void Serve(TcpClient client, Options options)
        {
            try
            {
                using (client)
                    new Session(client.GetStream(), options).Run();
            }
            catch (EndOfStreamException)
            {
                Print("Client disconnected");
            }
            catch (IOException)
            {
                Print("Client disconnected");
            }
            catch (Exception e)
            {
                Print("Session failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Big-endian reads and writes over the client's stream.
    /// </summary>
    internal class Wire
    {
        private readonly Stream _stream;

        public Wire(Stream stream)
        {
            _stream = stream;
        }

        public byte[] Read(int count)
        {
            var data = new byte[count];
            for (var done = 0; done < count;)
            {
                var n = _stream.Read(data, done, count - done);
                if (n == 0)
                    throw new EndOfStreamException();
                done += n;
            }
            return data;
        }

        public byte U8() => Read(1)[0];
        public ushort U16() { var b = Read(2); return (ushort)(b[0] << 8 | b[1]); }
        public uint U32() { var b = Read(4); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
        public ulong U64() => (ulong)U32() << 32 | U32();
        public string Str() => Encoding.UTF8.GetString(Read((int)U32()));

        public Wire Put(params byte[] data) { _stream.Write(data, 0, data.Length); return this; }
        public Wire U8(int v) => Put((byte)v);
        public Wire U16(int v) => Put((byte)(v >> 8), (byte)v);
        public Wire U32(uint v) => Put((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        public Wire U64(ulong v) => U32((uint)(v >> 32)).U32((uint)v);
        public Wire Str(string s) { var b = Encoding.UTF8.GetBytes(s); return U32((uint)b.Length).Put(b); }
        public void Flush() => _stream.Flush();
    }

    internal class PixelFormat
    {
        public int Bpp = 32, Depth = 24, BigEndian, TrueColour = 1, RedMax = 255, GreenMax = 255, BlueMax = 255, RedShift = 16, GreenShift = 8, BlueShift = 0;

        public static PixelFormat Read(byte[] d) => new PixelFormat
        {
            Bpp = d[0], Depth = d[1], BigEndian = d[2], TrueColour = d[3],
            RedMax = d[4] << 8 | d[5], GreenMax = d[6] << 8 | d[7], BlueMax = d[8] << 8 | d[9],
            RedShift = d[10], GreenShift = d[11], BlueShift = d[12]
        };

        public byte[] ToBytes() => new byte[]
        {
            (byte)Bpp, (byte)Depth, (byte)BigEndian, (byte)TrueColour,
            (byte)(RedMax >> 8), (byte)RedMax, (byte)(GreenMax >> 8), (byte)GreenMax, (byte)(BlueMax >> 8), (byte)BlueMax,
            (byte)RedShift, (byte)GreenShift, (byte)BlueShift, 0, 0, 0
        };

        /// <summary>
        /// One pixel of 0xRRGGBB in this format.
        /// </summary>
        public void Encode(int rgb, byte[] target, int offset)
        {
            // The true-colour flag is ignored: pixels are always packed from the RGB maxima and
            // shifts, whereas in RFC 6143 a zero flag means the values are colour-map indices.
            uint value = (uint)(((rgb >> 16 & 0xFF) * RedMax / 255) << RedShift
                              | ((rgb >> 8 & 0xFF) * GreenMax / 255) << GreenShift
                              | ((rgb & 0xFF) * BlueMax / 255) << BlueShift);
            var bytes = Bpp / 8;
            for (var i = 0; i < bytes; i++)
            {
                var shift = 8 * (BigEndian != 0 ? bytes - 1 - i : i);
                target[offset + i] = (byte)(value >> shift);
            }
        }

        public override string ToString() =>
            $"bpp={Bpp} depth={Depth} bigendian={BigEndian} truecolour={TrueColour} max={RedMax}/{GreenMax}/{BlueMax} shift={RedShift}/{GreenShift}/{BlueShift}";
    }

    internal class Session
    {
        private readonly Wire _wire;
        private readonly Options _options;
        private readonly int[] _desktop;
        private PixelFormat _format = new PixelFormat();
        private Rectangle? _dirty;
        private bool _updateWanted;
        private bool _sendCursor, _sendScreens;
        private bool _tight;
        private FileServer _files;

        public Session(Stream stream, Options options)
        {
            _wire = new Wire(stream);
            _options = options;
            _desktop = new int[options.Width * options.Height];
            for (var y = 0; y < options.Height; y++)
                for (var x = 0; x < options.Width; x++)
                    _desktop[y * options.Width + x] = (x * 255 / options.Width) << 16 | (y * 255 / options.Height) << 8 | ((x / 32 + y / 32) % 2 == 0 ? 0x40 : 0xC0);
        }

        public void Run()
        {
            Handshake();
            if (_options.CutText != null)
            {
                var text = Encoding.GetEncoding("ISO-8859-1").GetBytes(_options.CutText);
                _wire.U8(3).Put(0, 0, 0).U32((uint)text.Length).Put(text).Flush();
            }
            if (_options.Bell)
                _wire.U8(2).Flush();
            while (true)
                HandleMessage(_wire.U8());
        }

        private void Handshake()
        {
            if (_options.DispatcherId != null)
            {
                _wire.Put(Encoding.ASCII.GetBytes("RFB 000.000\n")).Flush();
                var answer = Encoding.ASCII.GetString(_wire.Read(250)).TrimEnd('\0');
                Program.Print("Dispatcher " + answer);
                if (answer != "ID:" + _options.DispatcherId)
                    throw new IOException("Unknown host id");
            }
            _wire.Put(Encoding.ASCII.GetBytes($"RFB 003.00{_options.Minor}\n")).Flush();
            var version = Encoding.ASCII.GetString(_wire.Read(12));
            Program.Print("ProtocolVersion " + version.TrimEnd('\n'));
            var minor = int.Parse(version.Substring(8, 3));
            var type = _options.Password != null ? 2 : 1;
            if (minor == 3)
            {
                _wire.U32((uint)type).Flush();
            }
            else
            {
                _wire.U8(2).U8(16).U8(type).Flush();
                type = _wire.U8();
                Program.Print("SecurityType " + type);
            }
            if (type == 16)
                type = NegotiateTight();
            var ok = type == 1 || (type == 2 ? VncAuthenticate() : SrpAuthenticate());
            if (type != 1 || minor >= 8)
            {
                _wire.U32(ok ? 0u : 1u);
                if (!ok && minor >= 8)
                    _wire.Str("Authentication failed");
                _wire.Flush();
            }
            if (!ok)
                throw new IOException("Authentication failed");
            // The shared flag is only printed: each connection gets its own Session and its own
            // desktop, whereas in RFC 6143 a zero flag asks for exclusive access.
            Program.Print("ClientInit shared=" + _wire.U8());
            _wire.U16(_options.Width).U16(_options.Height).Put(_format.ToBytes()).Str(_options.Name);
            if (_tight)
            {
                var replies = _options.Files != null ? FileServer.Replies : new uint[0];
                var requests = _options.Files != null ? FileServer.Requests : new uint[0];
                _wire.U16(replies.Length).U16(requests.Length).U16(0).U16(0);
                foreach (var code in replies.Concat(requests))
                    Capability(0xFC000000 | code, "TGHT", $"FT{code:X3}{(replies.Contains(code) ? "RP_" : "RQ_")}");
                if (_options.Files != null)
                    _files = new FileServer(_wire, _options.Files);
            }
            _wire.Flush();
        }

        /// <summary>
        /// Tight security: one tunnel (none), then the auth capabilities this server has; returns
        /// the auth the client chose.
        /// </summary>
        private int NegotiateTight()
        {
            _tight = true;
            _wire.U32(1);
            Capability(0, "TGHT", "NOTUNNEL").Flush();
            Program.Print("Tunnel " + _wire.U32());
            var auths = new List<int>();
            if (_options.Password != null)
                auths.Add(2);
            if (_options.Srp)
                auths.Add(132);
            _wire.U32((uint)auths.Count);
            foreach (var auth in auths)
                Capability((uint)auth, auth == 2 ? "STDV" : "TGHT", auth == 2 ? "VNCAUTH_" : "SRPAUTC_");
            _wire.Flush();
            if (auths.Count == 0)
                return 1;
            var choice = (int)_wire.U32();
            Program.Print("TightAuth " + choice);
            if (!auths.Contains(choice))
                throw new IOException("Unknown auth capability");
            return choice;
        }

        private Wire Capability(uint code, string vendor, string name) =>
            _wire.U32(code).Put(Encoding.ASCII.GetBytes(vendor)).Put(Encoding.ASCII.GetBytes(name));

        /// <summary>
        /// SRP-6a with an empty user name and this server's password.
        /// </summary>
        private bool SrpAuthenticate()
        {
            var srp = new SrpClient();
            var saltBytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(saltBytes);
            var salt = string.Concat(saltBytes.Select(b => b.ToString("x2")));
            var privateKey = srp.DerivePrivateKey(salt, "", _options.Password ?? "");
            var ephemeral = srp.GenerateServerEphemeral(privateKey);
            _wire.Str(salt).Str(ephemeral.Public).Flush();
            var clientPublic = _wire.Str();
            var clientProof = _wire.Str();
            var session = srp.DeriveServerSession(ephemeral, clientPublic, salt, "", privateKey, clientProof);
            Program.Print("SrpAuth " + (session != null ? "ok" : "failed"));
            _wire.Str(session != null ? srp.ServerProof(clientPublic, session) : "").Flush();
            return session != null;
        }

        private bool VncAuthenticate()
        {
            var challenge = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(challenge);
            _wire.Put(challenge).Flush();
            var response = _wire.Read(16);
            var key = new byte[8];
            var password = Encoding.GetEncoding("ISO-8859-1").GetBytes(_options.Password);
            for (var i = 0; i < 8 && i < password.Length; i++)
                for (var bit = 0; bit < 8; bit++)
                    if ((password[i] & 1 << bit) != 0)
                        key[i] |= (byte)(0x80 >> bit);
            using (var des = DES.Create())
            {
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                var expected = des.CreateEncryptor(key, new byte[8]).TransformFinalBlock(challenge, 0, 16);
                var ok = expected.SequenceEqual(response);
                Program.Print("VncAuth " + (ok ? "ok" : "failed"));
                return ok;
            }
        }

        private void HandleMessage(byte type)
        {
            switch (type)
            {
                case 0:
                    _wire.Read(3);
                    _format = PixelFormat.Read(_wire.Read(16));
                    Program.Print("SetPixelFormat " + _format);
                    break;
                case 2:
                    _wire.Read(1);
                    var count = _wire.U16();
                    var encodings = Enumerable.Range(0, count).Select(_ => ((int)_wire.U32()).ToString()).ToList();
                    Program.Print("SetEncodings " + string.Join(",", encodings));
                    _sendCursor = encodings.Contains("-239");
                    _sendScreens = _options.Screens > 0 && encodings.Contains("-222");
                    break;
                case 3:
                    var incremental = _wire.U8() != 0;
                    var area = new Rectangle(_wire.U16(), _wire.U16(), _wire.U16(), _wire.U16());
                    if (!incremental)
                        MarkDirty(area);
                    _updateWanted = true;
                    break;
                case 4:
                    var down = _wire.U8();
                    _wire.Read(2);
                    // Key events are only printed, not applied to the desktop as a VNC server
                    // would.
                    Program.Print($"KeyEvent down={down} key=0x{_wire.U32():X4}");
                    break;
                case 5:
                    var mask = _wire.U8();
                    int x = _wire.U16(), y = _wire.U16();
                    Program.Print($"PointerEvent mask={mask} x={x} y={y}");
                    // Pointer events draw on this session's desktop instead of moving a pointer:
                    // white while any button is held, red otherwise.
                    Draw(x, y, mask != 0 ? 0xFFFFFF : 0xFF0000);
                    break;
                case 0xFC when _files != null:
                    var code = 0xFC000000u | (uint)_wire.U8() << 16 | _wire.U16();
                    _files.Handle(code);
                    break;
                case 6:
                    _wire.Read(3);
                    var text = Encoding.GetEncoding("ISO-8859-1").GetString(_wire.Read((int)_wire.U32()));
                    Program.Print($"ClientCutText '{text}'");
                    break;
                default:
                    throw new InvalidDataException("Unknown client message " + type);
            }
            SendUpdateIfDue();
        }

        /// <summary>
        /// Paints a small square where the pointer is.
        /// </summary>
        private void Draw(int x, int y, int rgb)
        {
            var square = new Rectangle(x - 2, y - 2, 5, 5).Intersect(_options.Width, _options.Height);
            for (var row = square.Y; row < square.Y + square.Height; row++)
                for (var col = square.X; col < square.X + square.Width; col++)
                    _desktop[row * _options.Width + col] = rgb;
            MarkDirty(square);
        }

        private void MarkDirty(Rectangle area)
        {
            area = area.Intersect(_options.Width, _options.Height);
            if (area.Width > 0 && area.Height > 0)
                _dirty = _dirty?.Union(area) ?? area;
        }

        /// <summary>
        /// Answers the awaited update request once something has changed, with one Raw rectangle.
        /// </summary>
        private void SendUpdateIfDue()
        {
            if (!_updateWanted || _dirty == null || _options.Silent)
                return;
            var r = _dirty.Value;
            _dirty = null;
            _updateWanted = false;
            var bytes = _format.Bpp / 8;
            var data = new byte[r.Width * r.Height * bytes];
            for (var row = 0; row < r.Height; row++)
                for (var col = 0; col < r.Width; col++)
                    _format.Encode(_desktop[(r.Y + row) * _options.Width + r.X + col], data, (row * r.Width + col) * bytes);
            _wire.U8(0).U8(0).U16(1 + (_sendCursor ? 1 : 0) + (_sendScreens ? 1 : 0));
            if (_sendScreens)
                SendScreens();
            if (_sendCursor)
                SendCursor(bytes);
            _sendCursor = _sendScreens = false;
            // Pixels always go out in Raw encoding (0), whatever the client listed in
            // SetEncodings, where a full server may use any of the client's encodings.
            _wire.U16(r.X).U16(r.Y).U16(r.Width).U16(r.Height).U32(0).Put(data).Flush();
        }

        /// <summary>
        /// DesktopConfiguration: the desktop split into N screens side by side.
        /// </summary>
        private void SendScreens()
        {
            _wire.U16(0).U16(0).U16(_options.Width).U16(_options.Height).U32(0xFFFFFF22).U8(_options.Screens).Put(0, 0, 0);
            var width = _options.Width / _options.Screens;
            for (var i = 0; i < _options.Screens; i++)
                _wire.U32((uint)i + 1).U16(i * width).U16(0).U16(width).U16(_options.Height).U32(0);
            Program.Print($"Sent DesktopConfiguration of {_options.Screens} screens");
        }

        /// <summary>
        /// A rich cursor: an 8x8 black arrow with a white edge, hot spot at its tip.
        /// </summary>
        private void SendCursor(int bytes)
        {
            var pixels = new byte[64 * bytes];
            var mask = new byte[8];
            for (var y = 0; y < 8; y++)
            {
                for (var x = 0; x <= y && x < 8 - y / 2; x++)
                {
                    mask[y] |= (byte)(0x80 >> x);
                    _format.Encode(x == 0 || x == y ? 0xFFFFFF : 0x000000, pixels, (y * 8 + x) * bytes);
                }
            }
            _wire.U16(0).U16(0).U16(8).U16(8).U32(0xFFFFFF11).Put(pixels).Put(mask);
        }
    }

    internal struct Rectangle
    {
        public int X, Y, Width, Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public Rectangle Intersect(int width, int height)
        {
            int left = Math.Max(0, X), top = Math.Max(0, Y);
            int right = Math.Min(width, X + Width), bottom = Math.Min(height, Y + Height);
            return new Rectangle(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        public Rectangle Union(Rectangle o)
        {
            int left = Math.Min(X, o.X), top = Math.Min(Y, o.Y);
            return new Rectangle(left, top, Math.Max(X + Width, o.X + o.Width) - left, Math.Max(Y + Height, o.Y + o.Height) - top);
        }
    }
}
