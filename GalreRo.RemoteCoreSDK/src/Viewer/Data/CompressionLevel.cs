/*
 * Levels 0 to 9 whose enum values equal the level number, unlike the 0xFFFFFF00-based
 * CompressionCode.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.Data
{
    public enum CompressionLevel
    {
        CompressionLevel0,
        CompressionLevel1,
        CompressionLevel2,
        CompressionLevel3,
        CompressionLevel4,
        CompressionLevel5,
        CompressionLevel6,
        CompressionLevel7,
        CompressionLevel8,
        CompressionLevel9
    }
}
