namespace GalreRo.RemoteCoreSDK
{
    /// <summary>
    /// Short description of JPEG quality codes.
    /// </summary>
    public enum JpegQualityCode : uint
    {
        /// <summary>
        /// Disable JPEG.
        /// </summary>
        DisableJpeg = 0xFFFFFFFF,

        /// <summary>
        /// Poor quality.
        /// </summary>
        JpegLevel0 = 0xFFFFFFE0 + 0,

        /// <summary>
        /// Bad quality.
        /// </summary>
        JpegLevel1 = 0xFFFFFFE0 + 1,

        /// <summary>
        /// Middle quality/
        /// </summary>
        JpegLevel2 = 0xFFFFFFE0 + 2,
        /// <summary>
        /// Level n is 0xFFFFFFE0 + n, for example level 3 = 0xFFFFFFE3. Levels 3 to 8 fall between
        /// middle and best quality.
        /// </summary>
        JpegLevel3 = 0xFFFFFFE0 + 3,
        JpegLevel4 = 0xFFFFFFE0 + 4,
        JpegLevel5 = 0xFFFFFFE0 + 5,
        JpegLevel6 = 0xFFFFFFE0 + 6,
        JpegLevel7 = 0xFFFFFFE0 + 7,
        JpegLevel8 = 0xFFFFFFE0 + 8,

        /// <summary>
        /// Best quality.
        /// </summary>
        JpegLevel9 = 0xFFFFFFE0 + 9
    }
}
