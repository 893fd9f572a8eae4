using System.Collections.Generic;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF
{
    /// <summary>
    /// Process-wide settings of the WPF control, applied by the first control that is loaded.
    /// </summary>
    public static class GlobalControlSettings
    {
        public static ControlRenderMode ControlRenderMode { get; set; } = ControlRenderMode.Unchanged;

        /// <summary>
        /// CPUs that draw the control wrongly with hardware rendering; CpuSpecific renders in
        /// software on them.
        /// </summary>
        public static List<CpuId> TroubledCpus { get; } = new List<CpuId>();
    }
}
