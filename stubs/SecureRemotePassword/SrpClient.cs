// Stand-in for the client side of the srp NuGet package, which no registry here serves: SRP-6a
// (RFC 5054 group, SHA-256) as the core's SRP authentication calls it, and the server side the
// stand-in server calls. Numbers travel as hex strings.
using System;
using System.Linq;
using System.Numerics;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace SecureRemotePassword
{
    public class SrpEphemeral
    {
        public string Secret { get; set; }
        public string Public { get; set; }
    }

    public class SrpClient
    {
        private readonly SrpParameters _parameters;

        public SrpClient(SrpParameters parameters = null)
        {
            _parameters = parameters ?? new SrpParameters();
        }

        /// <summary>
        /// x = H(salt | H(userName ":" password)).
        /// </summary>
        public string DerivePrivateKey(string salt, string userName, string password)
        {
            var identity = Hash(Encoding.UTF8.GetBytes(userName + ":" + password));
            return ToHex(Hash(FromHex(salt), identity), _parameters.HashSizeBytes * 2);
        }

        /// <summary>
        /// a random, A = g^a mod N.
        /// </summary>
        public SrpEphemeral GenerateEphemeral()
        {
            var secret = RandomNumber();
            return new SrpEphemeral { Secret = ToHex(secret), Public = Padded(BigInteger.ModPow(G, secret, N)) };
        }

        /// <summary>
        /// S = (B - k g^x)^(a + u x), K = H(S), M1 = H(H(N) xor H(g) | H(I) | s | A | B | K).
        /// </summary>
        public SrpSession DeriveSession(string clientSecretEphemeral, string serverPublicEphemeral, string salt, string userName, string privateKey)
        {
            var a = Parse(clientSecretEphemeral);
            var b = Parse(serverPublicEphemeral);
            var x = Parse(privateKey);
            var publicA = Padded(BigInteger.ModPow(G, a, N));
            if (b % N == 0)
                throw new SecurityException("The server's public ephemeral is invalid");
            var u = Parse(ToHex(Hash(FromHex(publicA), FromHex(Padded(b)))));
            var s = BigInteger.ModPow(Mod(b - K * BigInteger.ModPow(G, x, N)), a + u * x, N);
            var key = Hash(FromHex(Padded(s)));
            return new SrpSession { Key = ToHex(key, 64), Proof = Proof(userName, salt, publicA, Padded(b), key) };
        }

        /// <summary>
        /// Throws SecurityException unless M2 = H(A | M1 | K).
        /// </summary>
        public void VerifySession(string clientPublicEphemeral, SrpSession session, string serverSessionProof)
        {
            if (ServerProof(clientPublicEphemeral, session) != serverSessionProof)
                throw new SecurityException("The server's session proof is wrong");
        }

        /// <summary>
        /// The server side, for a server that knows the password: B from the verifier, then the
        /// session of a client's A; returns null when the client's proof is wrong.
        /// </summary>
        public SrpEphemeral GenerateServerEphemeral(string privateKey)
        {
            var b = RandomNumber();
            var verifier = BigInteger.ModPow(G, Parse(privateKey), N);
            return new SrpEphemeral { Secret = ToHex(b), Public = Padded(Mod(K * verifier + BigInteger.ModPow(G, b, N))) };
        }

        /// <summary>
        /// Returns null for a wrong client proof or for A equal to zero mod N; the srp package's
        /// SrpServer.DeriveSession throws SecurityException in both cases, and the package keeps
        /// its server side on SrpServer, which takes a stored verifier rather than the private key.
        /// </summary>
        public SrpSession DeriveServerSession(SrpEphemeral server, string clientPublicEphemeral, string salt, string userName, string privateKey, string clientSessionProof)
        {
            var a = Parse(clientPublicEphemeral);
            if (a % N == 0)
                return null;
            var u = Parse(ToHex(Hash(FromHex(Padded(a)), FromHex(server.Public))));
            var verifier = BigInteger.ModPow(G, Parse(privateKey), N);
            var s = BigInteger.ModPow(a * BigInteger.ModPow(verifier, u, N) % N, Parse(server.Secret), N);
            var key = Hash(FromHex(Padded(s)));
            var session = new SrpSession { Key = ToHex(key, 64), Proof = Proof(userName, salt, Padded(a), server.Public, key) };
            return session.Proof == clientSessionProof ? session : null;
        }

        public string ServerProof(string clientPublicEphemeral, SrpSession session) =>
            ToHex(Hash(FromHex(Padded(Parse(clientPublicEphemeral))), FromHex(session.Proof), FromHex(session.Key)), 64);

        private string Proof(string userName, string salt, string publicA, string publicB, byte[] key)
        {
            var hashN = Hash(FromHex(_parameters.Prime.ToHex()));
            var hashG = Hash(FromHex(Padded(G)));
            var xor = hashN.Zip(hashG, (n, g) => (byte)(n ^ g)).ToArray();
            return ToHex(Hash(xor, Hash(Encoding.UTF8.GetBytes(userName)), FromHex(salt), FromHex(publicA), FromHex(publicB), key), 64);
        }

        private BigInteger N => _parameters.Prime.Value;
        private BigInteger G => _parameters.Generator.Value;
        private BigInteger K => Parse(ToHex(Hash(FromHex(_parameters.Prime.ToHex()), FromHex(Padded(G)))));

        private BigInteger Mod(BigInteger value) => (value % N + N) % N;

        private BigInteger RandomNumber()
        {
            var bytes = new byte[_parameters.HashSizeBytes];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return Parse(ToHex(bytes));
        }

        private string Padded(BigInteger value) => new SrpInteger(value, _parameters.PaddedLength).ToHex();

        private static BigInteger Parse(string hex) => new SrpInteger(hex).Value;

        private static string ToHex(BigInteger value) => new SrpInteger(value).ToHex();

        private static string ToHex(byte[] bytes, int? length = null)
        {
            var hex = string.Concat(bytes.Select(b => b.ToString("x2")));
            return length.HasValue ? hex.PadLeft(length.Value, '0') : hex;
        }

        private static byte[] FromHex(string hex)
        {
            if (hex.Length % 2 != 0)
                hex = "0" + hex;
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        private static byte[] Hash(params byte[][] parts)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(parts.SelectMany(p => p).ToArray());
        }
    }
}
