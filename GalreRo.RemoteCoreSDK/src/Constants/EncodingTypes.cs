/*
 * Lists framebuffer encodings by their unsigned numeric codes, which are not contiguous. Each
 * member carries a Description with display text.
 */
using System.ComponentModel;

namespace GalreRo.RemoteCoreSDK.Constants
{
    public enum EncodingTypes : uint
    {
        [Description("Raw")]
        Raw = 0,

        [Description("Copy rectangle")]
        CopyRect = 1,

        [Description("RRE")]
        RRE = 2,

        [Description("Hextile")]
        Hextile = 5,

        [Description("Zlib")]
        Zlib = 6,
        
        [Description("Tight")]
        Tight = 7,

        [Description("ZRLE")]
        ZRLE = 16,
    }
}
