/*
 * Copies viewer settings between a RemoteDesktopControl and a ViewerConfiguration in both
 * directions. ApplyConfiguration pushes a stored configuration onto the control section by
 * section. GetConfiguration reads the control back into a new configuration, so the pair works as
 * a save-and-restore round trip.
 */
using GalreRo.RemoteCoreSDK.Viewer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Configuration
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Each null-conditional chain yields a nullable value, so a null configuration or a null
        /// section leaves the matching control properties unchanged. When a section is present,
        /// every one of its values is applied, including defaults such as HostPort 5900.
        /// </summary>
        public static void ApplyConfiguration(this RemoteDesktopControl ctrl, ViewerConfiguration conf)
        {
            // Example: if conf.ConnectionConfiguration is null, the chain gives null and ?? keeps
            // ctrl.RemoteHostAddress; if the section exists with an empty HostAddress, the empty
            // string is applied.
            ctrl.RemoteHostAddress = conf?.ConnectionConfiguration?.HostAddress ?? ctrl.RemoteHostAddress;
            ctrl.Port = conf?.ConnectionConfiguration?.HostPort ?? ctrl.Port;
            ctrl.ConnectionMode = conf?.ConnectionConfiguration?.ConnectionMode ?? ctrl.ConnectionMode;

            ctrl.AllowCopyRect = conf?.EncodingsConfiguration?.AllowCopyRect ?? ctrl.AllowCopyRect;
            ctrl.AllowJPEG = conf?.EncodingsConfiguration?.AllowJpeg ?? ctrl.AllowJPEG;
            ctrl.JpegQualityLevel = conf?.EncodingsConfiguration?.JpegQualityLevel ?? ctrl.JpegQualityLevel;
            ctrl.CustomCompressionLevelEnabled = conf?.EncodingsConfiguration?.AllowCompression ?? ctrl.CustomCompressionLevelEnabled;
            ctrl.CustomCompressionLevel = conf?.EncodingsConfiguration?.CompressionLevel ?? ctrl.CustomCompressionLevel;
            ctrl.PixelFormat = conf?.EncodingsConfiguration?.BppType ?? ctrl.PixelFormat;
            ctrl.PreferredEncoding = conf?.EncodingsConfiguration?.Encoding ?? ctrl.PreferredEncoding;

            var sessionConf = conf?.SessionConfiguration;
            ctrl.ForceFullUpdateRequests = sessionConf?.ForceFullUpdate ?? ctrl.ForceFullUpdateRequests;
            ctrl.UpdateRequestsDelay = sessionConf?.UpdateDelay ?? ctrl.UpdateRequestsDelay;
            ctrl.TightSecurityEnabled = sessionConf?.TightExtensionsEnabled ?? ctrl.TightSecurityEnabled;
            ctrl.IsSessionShared = sessionConf?.IsSessionShared ?? ctrl.IsSessionShared;
            ctrl.IsAutoScale = sessionConf?.IsAutoScaled ?? ctrl.IsAutoScale;
            ctrl.Scale = sessionConf?.Scale ?? ctrl.Scale;
            ctrl.IgnoreInput = sessionConf?.IgnoreInput ?? ctrl.IgnoreInput;
            ctrl.UseUpdatesCollecting = sessionConf?.UseUpdatesCollecting ?? ctrl.UseUpdatesCollecting;
            ctrl.UpdatesFlushingTimeout = sessionConf?.UpdatesFlushingTimeout ?? ctrl.UpdatesFlushingTimeout;
            ctrl.DesktopConfigurationEnabled = sessionConf?.DesktopConfigurationEnabled ?? ctrl.DesktopConfigurationEnabled;

            ctrl.CursorTrackingMode = conf?.CursorSettings?.CursorTrackingMode ?? ctrl.CursorTrackingMode;

            // File-transfer paths are applied only when non-blank, unlike the settings above. A
            // null, empty or whitespace path keeps the control's current folder instead of
            // clearing it.
            string startupLocalPath = conf?.FileTransferConfiguration?.StartupLocalPath;
            if (!string.IsNullOrWhiteSpace(startupLocalPath))
            {
                ctrl.FileTransferLocalPath = startupLocalPath;
            }

            string startupRemotePath = conf?.FileTransferConfiguration?.StartupRemotePath;
            if (!string.IsNullOrWhiteSpace(startupRemotePath))
            {
                ctrl.FileTransferRemotePath = startupRemotePath;
            }
        }

        /// <summary>
        /// Every field of the new configuration is written from the control, so passing the result
        /// to ApplyConfiguration restores the same settings. The one exception is blank
        /// file-transfer paths, which ApplyConfiguration does not copy back.
        /// </summary>
        public static ViewerConfiguration GetConfiguration(this RemoteDesktopControl ctrl)
        {
            // The nested initializers fill the section objects created by ViewerConfiguration's
            // defaults rather than new ones.
            return new ViewerConfiguration
            {
                ConnectionConfiguration =
                {
                    HostAddress = ctrl.RemoteHostAddress,
                    HostPort = ctrl.Port,
                    ConnectionMode = ctrl.ConnectionMode,
                },
                EncodingsConfiguration =
                {
                    AllowCopyRect = ctrl.AllowCopyRect,
                    AllowJpeg = ctrl.AllowJPEG,
                    JpegQualityLevel = ctrl.JpegQualityLevel,
                    AllowCompression = ctrl.CustomCompressionLevelEnabled,
                    CompressionLevel = ctrl.CustomCompressionLevel,
                    BppType = ctrl.PixelFormat,
                    Encoding = ctrl.PreferredEncoding,
                },
                SessionConfiguration =
                {
                    ForceFullUpdate = ctrl.ForceFullUpdateRequests,
                    IgnoreInput = ctrl.IgnoreInput,
                    IsAutoScaled = ctrl.IsAutoScale,
                    IsSessionShared = ctrl.IsSessionShared,
                    Scale = ctrl.Scale,
                    TightExtensionsEnabled = ctrl.TightSecurityEnabled,
                    UpdateDelay = ctrl.UpdateRequestsDelay,
                    UpdatesFlushingTimeout = ctrl.UpdatesFlushingTimeout,
                    UseUpdatesCollecting = ctrl.UseUpdatesCollecting,
                    DesktopConfigurationEnabled = ctrl.DesktopConfigurationEnabled,
                },
                CursorSettings =
                {
                    CursorTrackingMode = ctrl.CursorTrackingMode
                },
                FileTransferConfiguration =
                {
                    StartupLocalPath = ctrl.FileTransferLocalPath,
                    StartupRemotePath = ctrl.FileTransferRemotePath
                }
            };
        }
    }
}
