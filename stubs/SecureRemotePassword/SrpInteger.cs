// Stand-in for the SrpInteger of the srp NuGet package, which no registry here serves: a
// non-negative big integer written as a hex string of a fixed length.
using System;
using System.Globalization;
using System.Numerics;

namespace SecureRemotePassword
{
    public class SrpInteger
    {
        public SrpInteger(string hex, int? hexLength = null)
        {
            if (string.IsNullOrEmpty(hex))
                throw new ArgumentException("Not a hex number", nameof(hex));
            Value = BigInteger.Parse("0" + hex, NumberStyles.AllowHexSpecifier);
            HexLength = hexLength ?? hex.Length;
        }

        internal SrpInteger(BigInteger value, int? hexLength = null)
        {
            Value = value;
            HexLength = hexLength;
        }

        internal BigInteger Value { get; }

        internal int? HexLength { get; }

        public string ToHex()
        {
            var hex = Value.ToString("x").TrimStart('0');
            if (hex.Length == 0)
                hex = "0";
            return HexLength.HasValue ? hex.PadLeft(HexLength.Value, '0') : hex;
        }

        public override string ToString() => ToHex();
    }
}
