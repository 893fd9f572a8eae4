/*
 * Maps each compression choice to an unsigned 32-bit code whose low byte carries the level on a
 * fixed 0xFFFFFF00 base, so CompressionLevel3 is 0xFFFFFF03 and the levels run from 0xFFFFFF00 to
 * 0xFFFFFF09. Auto takes the all-ones value 0xFFFFFFFF, outside that range. Each member carries a
 * Description attribute with display text.
 */
using System.ComponentModel;

namespace GalreRo.RemoteCoreSDK
{
    /// <summary>
    /// ZRLE compression codes
    /// </summary>
    public enum CompressionCode : uint
    {
        [Description("Auto")]
        Auto = 0xFFFFFFFF,

        [Description("Compression level 0")]
        CompressionLevel0 = 0xFFFFFF00 + 0,

        [Description("Compression level 1")]
        CompressionLevel1 = 0xFFFFFF00 + 1,

        [Description("Compression level 2")]
        CompressionLevel2 = 0xFFFFFF00 + 2,

        [Description("Compression level 3")]
        CompressionLevel3 = 0xFFFFFF00 + 3,

        [Description("Compression level 4")]
        CompressionLevel4 = 0xFFFFFF00 + 4,

        [Description("Compression level 5")]
        CompressionLevel5 = 0xFFFFFF00 + 5,

        [Description("Compression level 6")]
        CompressionLevel6 = 0xFFFFFF00 + 6,

        [Description("Compression level 7")]
        CompressionLevel7 = 0xFFFFFF00 + 7,

        [Description("Compression level 8")]
        CompressionLevel8 = 0xFFFFFF00 + 8,

        [Description("Compression level 9")]
        CompressionLevel9 = 0xFFFFFF00 + 9
    }
}
