using System.Collections.Generic;
using System.Linq;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    /// <summary>
    /// Mutable connection settings for one viewer session; the Set* helpers let callers react only
    /// when a value really changes.
    /// </summary>
    public class CoreSettings
    {
        /// <summary>
        /// Returns a new instance on every read, so changing the result never alters later
        /// defaults.
        /// </summary>
        public static CoreSettings Default => new CoreSettings();

        public bool IsShared { get; set; } = true;
        public bool IsTightEnabled { get; set; } = true;
        public string PredefinedPassword { get; set; }
        public uint? PredefinedDispatcherId { get; set; }
        public System.Text.Encoding ClipboardEncoding { get; set; } = System.Text.Encoding.Default;
        public bool ForceFullUpdate { get; set; }

#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread
        public int DeferUpdateRequest { get; set; }

        /// <summary>
        /// Sets the flag and return whether it actually changed
        /// </summary>
        public bool SetCollectUpdates(in bool useCollecting) => CollectUpdates != (CollectUpdates = useCollecting);

        public bool CollectUpdates { get; set; } = true;

        public int UpdatesFlushingTimeout { get; set; } = 100;

        /// <summary>
        /// Set <see cref="UpdatesFlushingTimeout"/> the value. Return whether it actually changed
        /// </summary>
        public bool SetUpdatesFlushingTimeout(in int ms) => UpdatesFlushingTimeout != (UpdatesFlushingTimeout = ms);

        public bool RequestUpdates { get; set; } = true;

        /// <summary>
        /// Sets the value and return whether it actually changed
        /// </summary>
        public bool SetRequestUpdates(in bool newValue) => RequestUpdates != (RequestUpdates = newValue);

        public int ConnectionCheckInterval { get; set; }

        /// <summary>
        /// Kept at 100 by default, the same as UpdatesFlushingTimeout.
        /// </summary>
        public int AllowedPingTimeout { get; set; } = 100;
#pragma warning restore VSTHRD010 // Invoke single-threaded types on Main thread

        internal bool ViewOnly { get; set; }

        public BppType PixelFormat { get; set; }

        /// <summary>
        /// Set the new pixel format. Return whether it actually changed
        /// </summary>
        public bool SetPixelFormat(in BppType newFormat) => PixelFormat != (PixelFormat = newFormat);

        public EncodingTypes PreferredEncoding { get; set; } = EncodingTypes.Tight;

        /// <summary>
        /// Set <see cref="PreferredEncoding"/> to the new value, then return whether it actually changed
        /// </summary>
        public bool SetPreferredEncoding(in EncodingTypes enc) => PreferredEncoding != (PreferredEncoding = enc);

        public bool IsCopyRectEnabled { get; set; } = true;

        /// <summary>
        /// Set <see cref="IsCopyRectEnabled"/> to the new value, then return whether it actually changed
        /// </summary>
        public bool SetCopyRectEnabled(in bool enabled) => IsCopyRectEnabled != (IsCopyRectEnabled = enabled);

        public JpegQualityCode JpegQuality { get; set; } = JpegQualityCode.JpegLevel6;

        /// <summary>
        /// Set <see cref="JpegQuality"/> to the new value, then return whether it actually changed
        /// </summary>
        public bool SetJpegQuality(in JpegQualityCode code) => JpegQuality != (JpegQuality = code);

        public CompressionCode CustomCompression { get; set; } = CompressionCode.Auto;

        /// <summary>
        /// Set <see cref="CustomCompression"/> to the new value, then return whether it actually changed
        /// </summary>
        public bool SetCustomCompression(in CompressionCode code) => CustomCompression != (CustomCompression = code);

        public CursorTrackingMode CursorMode { get; set; }

        /// <summary>
        /// Set the new cursor mode, determining the need of re-sending encodings and requesting full update
        /// </summary>
        /// <returns>
        /// A tuple of 2 items:
        /// <list type="number">
        /// <item><c>bool</c> - whether the encoding list should be updated and sent to the server</item>
        /// <item><c>bool?</c> - whether the full update should be requested or not. <c>null</c> if not needed</item>
        /// </list>
        /// </returns>
        public (bool updateEncodings, bool? requestFullUpdate) SetCursorMode(in CursorTrackingMode mode)
        {
            var oldMode = CursorMode;
            CursorMode = mode;
            var updateEncodings = false;
            bool? requestFullUpdate = null;

            switch (mode)
            {
                // Moving between DontShow and TrackRemote adds or drops the cursor
                // pseudo-encodings, so the list must be resent, but no full update is needed.
                case CursorTrackingMode.DontShow when oldMode == CursorTrackingMode.TrackRemote:
                case CursorTrackingMode.TrackRemote when oldMode == CursorTrackingMode.DontShow:
                    updateEncodings = true;
                    break;

                // The list is unchanged, since both modes keep the cursor pseudo-encodings, but a
                // full update is requested.
                case CursorTrackingMode.DontShow when oldMode == CursorTrackingMode.TrackLocally:
                    requestFullUpdate = true;
                    break;

                // Leaving local tracking drops the cursor pseudo-encodings, so both a resend and a
                // full update are flagged.
                case CursorTrackingMode.TrackRemote when oldMode == CursorTrackingMode.TrackLocally:
                    updateEncodings = true;
                    requestFullUpdate = true;
                    break;

                // Here false means a full update was considered and explicitly declined, which
                // differs from null.
                case CursorTrackingMode.TrackLocally when oldMode == CursorTrackingMode.DontShow:
                    requestFullUpdate = false;
                    break;

                case CursorTrackingMode.TrackLocally when oldMode == CursorTrackingMode.TrackRemote:
                    updateEncodings = true;
                    requestFullUpdate = false;
                    break;
            }

            return (updateEncodings, requestFullUpdate);
        }

        public bool DesktopConfigurationEnabled { get; set; } = true;

        /// <summary>
        /// Built anew on every read from the current settings, so the array reflects later changes
        /// only when read again.
        /// </summary>
        public uint[] Encodings
        {
            get
            {
                return GetEncodingsImpl().ToArray();
            }
        }

        /// <summary>
        /// Fallback order for the real encodings sent after the preferred one.
        /// </summary>
        private static readonly EncodingTypes[] SupportedEncodings =
        {
            EncodingTypes.Tight,
            EncodingTypes.ZRLE,
            EncodingTypes.Hextile,
            EncodingTypes.Raw
        };

        private IEnumerable<uint> GetEncodingsImpl()
        {
            // The preferred encoding goes first so the server sees it at the top of the list; a
            // capacity of 10 covers every entry that can be added.
            var result = new List<uint>(10) { (uint)PreferredEncoding };

            // Skipping the preferred entry keeps it from appearing twice. A preferred value
            // outside this list still goes first, followed by all four.
            foreach (var e in SupportedEncodings
                .Where(e => e != PreferredEncoding))
            {
                result.Add((uint)e);
            }

            result.Add((uint)PseudoEncodingTypes.DesktopSize);
            if (IsCopyRectEnabled)
            {
                result.Add((uint)EncodingTypes.CopyRect);
            }

            // Cursor shape and position pseudo-encodings are offered for DontShow and
            // TrackLocally, and left out only for TrackRemote.
            if (CursorMode != CursorTrackingMode.TrackRemote)
            {
                result.Add((uint)PseudoEncodingTypes.Cursor);
                result.Add((uint)PseudoEncodingTypes.CursorPos);
            }

            // The quality code is cast and sent directly as a pseudo-encoding value, so it is
            // omitted only when JPEG is disabled.
            if (JpegQuality != JpegQualityCode.DisableJpeg)
            {
                result.Add((uint)JpegQuality);
            }

            if (DesktopConfigurationEnabled)
            {
                result.Add((uint)PseudoEncodingTypes.DesktopConfiguration);
            }

            // Auto sends no compression pseudo-encoding and leaves the choice to the server.
            if (CustomCompression != CompressionCode.Auto)
            {
                result.Add((uint)CustomCompression);
            }

            return result;
        }

        /// <summary>
        /// The order gives the client's preference, with Tight security first and None last.
        /// </summary>
        public static uint[] GetDefaultAuthTypes()
        {
            return new uint[] { SecurityTypes.Tight, SecurityTypes.VNCAuthentication, SecurityTypes.None };
        }

        /// <summary>
        /// The output includes PredefinedPassword as plain text. Encodings shows only the array
        /// type name, not its contents.
        /// </summary>
        public override string ToString() => $@"{nameof(IsShared)}: {IsShared}, {nameof(IsTightEnabled)}: {IsTightEnabled}, {nameof(PredefinedPassword)}: {PredefinedPassword}, {nameof(PredefinedDispatcherId)}: {PredefinedDispatcherId}, {nameof(ClipboardEncoding)}: {ClipboardEncoding}, {nameof(ForceFullUpdate)}: {ForceFullUpdate}, {nameof(DeferUpdateRequest)}: {DeferUpdateRequest}, {nameof(CollectUpdates)}: {CollectUpdates}, {nameof(UpdatesFlushingTimeout)}: {UpdatesFlushingTimeout}, {nameof(RequestUpdates)}: {RequestUpdates}, {nameof(ConnectionCheckInterval)}: {ConnectionCheckInterval}, {nameof(AllowedPingTimeout)}: {AllowedPingTimeout}, {nameof(ViewOnly)}: {ViewOnly}, {nameof(PixelFormat)}: {PixelFormat}, {nameof(PreferredEncoding)}: {PreferredEncoding}, {nameof(IsCopyRectEnabled)}: {IsCopyRectEnabled}, {nameof(JpegQuality)}: {JpegQuality}, {nameof(CustomCompression)}: {CustomCompression}, {nameof(CursorMode)}: {CursorMode}, {nameof(Encodings)}: {Encodings}, {nameof(DesktopConfigurationEnabled)}: {DesktopConfigurationEnabled}";
    }
}
