// Stand-in for the SrpParameters of the srp NuGet package, which no registry here serves: the
// SRP-6a group (RFC 5054, 2048 bits) with SHA-256.
using System.Numerics;

namespace SecureRemotePassword
{
    public class SrpParameters
    {
        private const string Group2048 =
            "AC6BDB41324A9A9BF166DE5E1389582FAF72B6651987EE07FC3192943DB56050A37329CBB4A099ED8193E0757767A13DD52312AB4B03310D" +
            "CD7F48A9DA04FD50E8083969EDB767B0CF6095179A163AB3661A05FBD5FAAAE82918A9962F0B93B855F97993EC975EEAA80D740ADBF4FF74" +
            "7359D041D5C33EA71D281E446B14773BCA97B43A23FB801676BD207A436C6481F1D2B9078717461A5B9D32E688F87748544523B524B0D57D" +
            "5EA77A2775D2ECFA032CFBDBF52FB3786160279004E57AE6AF874E7303CE53299CCC041C7BC308D82A5698F3A8D0C38271AE35F8E9DBFBB6" +
            "94B5C803D89F7AE435DE236D525F54759B65E372FCD68EF20FA7111F9E4AFF73";

        public SrpParameters()
        {
            Prime = new SrpInteger(Group2048);
            Generator = new SrpInteger(new BigInteger(2));
        }

        public SrpInteger Prime { get; }

        public SrpInteger Generator { get; }

        public int HashSizeBytes => 32;

        /// <summary>
        /// Hex digits of a number padded to the prime's length.
        /// </summary>
        public int PaddedLength => Group2048.Length;
    }
}
