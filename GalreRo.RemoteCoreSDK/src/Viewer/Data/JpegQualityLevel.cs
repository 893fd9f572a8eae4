/*
 * JPEG quality levels 0 to 9, whose enum values equal the level number.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.Data
{
    public enum JpegQualityLevel
    {
        JpegLevel0,
        JpegLevel1,
        JpegLevel2,
        JpegLevel3,
        JpegLevel4,
        JpegLevel5,
        JpegLevel6,
        JpegLevel7,
        JpegLevel8,
        JpegLevel9,
    }
}
