/*
 * Numeric identifiers for the cursor, cursor-position, desktop-size and desktop-configuration
 * pseudo-encodings.
 */
namespace GalreRo.RemoteCoreSDK.Constants {
    public enum PseudoEncodingTypes : uint {
        Cursor = 0xffffff11,
        DesktopSize = 0xffffff21,
        CursorPos = 0xffffff18,
        DesktopConfiguration = 0xffffff22
    }
}
