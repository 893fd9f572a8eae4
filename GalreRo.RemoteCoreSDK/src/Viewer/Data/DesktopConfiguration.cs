/*
 * Immutable snapshot of the remote frame buffer size and its screen layout, compared by value.
 * ViewerCore builds one from each received DesktopConfigurationData and raises a change event only
 * when the new one differs from the last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GalreRo.RemoteCoreSDK.Viewer.RFB;

namespace GalreRo.RemoteCoreSDK.Viewer.Data;

public class DesktopConfiguration(Size frameBufferSize, List<RemoteScreen> screens)
{
    /// <summary>
    /// Screens are numbered from 1 in list order, so the first screen data gets Id 1 and the third
    /// gets Id 3. Id 0 is left for whole-buffer screens.
    /// </summary>
    internal DesktopConfiguration(DesktopConfigurationData desktopConfigurationData) : 
        this(
            desktopConfigurationData.FrameBufferSize, 
            [..desktopConfigurationData.ScreenDataList.Select((data,i) => new RemoteScreen(data.Rectangle, i + 1))]
        )
    {
    }

    /// <summary>
    /// A frame buffer size with no screen layout.
    /// </summary>
    public DesktopConfiguration(Size frameBufferSize) : this(frameBufferSize, null)
    {
    }

    public Size FrameBufferSize { get; } = frameBufferSize;
    public List<RemoteScreen> Screens { get; } = screens;

    /// <summary>
    /// Two configurations are equal when they have the same size and their screen lists match
    /// element by element in order.
    /// </summary>
    bool Equals(DesktopConfiguration other) {
        return FrameBufferSize.Equals(other.FrameBufferSize) && 
               RemoteScreen.ScreenListEquals(Screens, other.Screens);
    }

    public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The runtime types must match exactly, so an instance of a derived type never equals a
        // base instance.
        if (obj.GetType() != GetType()) return false;
        return Equals((DesktopConfiguration) obj);
    }

    /// <summary>
    /// The size is hashed first, then each screen in list order. A null list adds nothing, so it
    /// hashes like the size alone.
    /// </summary>
    public override int GetHashCode() {
        var hash = new HashCode();
        hash.Add(FrameBufferSize);
        if (Screens != null)
            foreach (var screen in Screens)
                hash.Add(screen);
        return hash.ToHashCode();
    }

    /// <summary>
    /// The screen part is left out when no layout is present.
    /// </summary>
    public override string ToString() {
        return 
            Screens == null 
                ? $"{nameof(FrameBufferSize)}: {FrameBufferSize}" 
                : $"{nameof(FrameBufferSize)}: {FrameBufferSize}, {nameof(Screens)}: {string.Join("; ", Screens)}";
    }
}
