/*
 * Converts the level enums callers choose into the code enums that the core's SetJpegQuality and
 * SetCompression take. Each member maps to the member of the same name, with no arithmetic. A
 * level added to one enum without a matching case here makes that value throw.
 */
using System;
using GalreRo.RemoteCoreSDK.Constants;
namespace GalreRo.RemoteCoreSDK.Viewer.Data {
  /// <summary>
  /// Extensions for all enums of used data structure 
  /// </summary>
  public static class DataExtensions {
    /// <summary>
    /// Each of the ten levels maps one to one. Any other value, such as (JpegQualityLevel)42 made
    /// by a cast, falls to default and throws ArgumentException.
    /// </summary>
    public static JpegQualityCode GetCode(this JpegQualityLevel level) {
      switch (level) {
        case JpegQualityLevel.JpegLevel0:
          return JpegQualityCode.JpegLevel0;
        case JpegQualityLevel.JpegLevel1:
          return JpegQualityCode.JpegLevel1;
        case JpegQualityLevel.JpegLevel2:
          return JpegQualityCode.JpegLevel2;
        case JpegQualityLevel.JpegLevel3:
          return JpegQualityCode.JpegLevel3;
        case JpegQualityLevel.JpegLevel4:
          return JpegQualityCode.JpegLevel4;
        case JpegQualityLevel.JpegLevel5:
          return JpegQualityCode.JpegLevel5;
        case JpegQualityLevel.JpegLevel6:
          return JpegQualityCode.JpegLevel6;
        case JpegQualityLevel.JpegLevel7:
          return JpegQualityCode.JpegLevel7;
        case JpegQualityLevel.JpegLevel8:
          return JpegQualityCode.JpegLevel8;
        case JpegQualityLevel.JpegLevel9:
          return JpegQualityCode.JpegLevel9;
        // This case is reached only by values outside the ten named levels.
        default:
          throw new ArgumentException(nameof(level));
      }
    }

    /// <summary>
    /// This is the same one-to-one mapping for compression. A value that is not one of the ten
    /// named levels throws ArgumentException.
    /// </summary>
    public static CompressionCode GetCode(this CompressionLevel level) {
      switch (level) {
        case CompressionLevel.CompressionLevel0:
          return CompressionCode.CompressionLevel0;
        case CompressionLevel.CompressionLevel1:
          return CompressionCode.CompressionLevel1;
        case CompressionLevel.CompressionLevel2:
          return CompressionCode.CompressionLevel2;
        case CompressionLevel.CompressionLevel3:
          return CompressionCode.CompressionLevel3;
        case CompressionLevel.CompressionLevel4:
          return CompressionCode.CompressionLevel4;
        case CompressionLevel.CompressionLevel5:
          return CompressionCode.CompressionLevel5;
        case CompressionLevel.CompressionLevel6:
          return CompressionCode.CompressionLevel6;
        case CompressionLevel.CompressionLevel7:
          return CompressionCode.CompressionLevel7;
        case CompressionLevel.CompressionLevel8:
          return CompressionCode.CompressionLevel8;
        case CompressionLevel.CompressionLevel9:
          return CompressionCode.CompressionLevel9;
        default:
          throw new ArgumentException(nameof(level));
      }
    }
  }
}
