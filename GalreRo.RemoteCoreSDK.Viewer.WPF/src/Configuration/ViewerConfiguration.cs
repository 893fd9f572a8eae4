/*
 * Plain settings classes grouped by ViewerConfiguration into connection, encoding, session, cursor
 * and file-transfer sections, which ConfigurationExtensions copies to and from the control. The
 * property initializers hold the defaults used whenever a section is created without explicit
 * values.
 */
using GalreRo.RemoteCoreSDK.Viewer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Configuration
{
    /// <summary>
    /// Every section starts as a new instance, which the nested object initializers in
    /// GetConfiguration rely on; assigning null to a section makes ApplyConfiguration skip it.
    /// </summary>
    public class ViewerConfiguration
    {
        public ConnectionConfiguration ConnectionConfiguration { get; set; } = new();
        public EncodingsConfiguration EncodingsConfiguration { get; set; } = new();
        public SessionConfiguration SessionConfiguration { get; set; } = new();
        public CursorSettings CursorSettings { get; set; } = new();
        public FileTransferConfiguration FileTransferConfiguration { get; set; } = new();
    }

    public class FileTransferConfiguration
    {
        /// <summary>
        /// Null by default; ApplyConfiguration ignores null or blank paths, so these only take
        /// effect once set to real text.
        /// </summary>
        public string StartupLocalPath { get; set; }
        public string StartupRemotePath { get; set; }
    }

    public class ConnectionConfiguration
    {
        public ConnectionMode ConnectionMode { get; set; }
        public string HostAddress { get; set; } = string.Empty;
        public ushort HostPort { get; set; } = 5900;
    }

    public class EncodingsConfiguration
    {
        public bool AllowCopyRect { get; set; } = true;
        public BppType BppType { get; set; }
        public bool AllowJpeg { get; set; } = false;
        public JpegQualityLevel JpegQualityLevel { get; set; } = JpegQualityLevel.JpegLevel6;
        public bool AllowCompression { get; set; } = false;
        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.CompressionLevel6;
        public ViewerEncodings Encoding { get; set; } = ViewerEncodings.Tight;
    }

    public class SessionConfiguration
    {
        public bool TightExtensionsEnabled { get; set; } = true;
        public bool ForceFullUpdate { get; set; } = false;
        public bool IsSessionShared { get; set; } = true;
        public int UpdateDelay { get; set; }
        public bool IsAutoScaled { get; set; }
        /// <summary>
        /// A percentage: the control divides its Scale by 100, so 100 keeps the remote screen at
        /// its own size and 150 turns a 1920-pixel width into 2880.
        /// </summary>
        public int Scale { get; set; } = 100;
        public bool UseUpdatesCollecting { get; set; } = true;
        public int UpdatesFlushingTimeout { get; set; } = 100;
        public bool IgnoreInput { get; set; }
        public bool DesktopConfigurationEnabled { get; set; } = true;
    }

    public class CursorSettings
    {
        public CursorTrackingMode CursorTrackingMode { get; set; }
    }
}
