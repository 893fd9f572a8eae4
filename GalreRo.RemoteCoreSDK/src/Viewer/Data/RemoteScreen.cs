/*
 * A screen rectangle with an Id, compared by value. DesktopConfiguration uses it to hash and
 * compare whole layouts. The parameterless form is an empty rectangle with Id 0.
 */
using System.Drawing;
using GalreRo.RemoteCoreSDK.Viewer.Utils;
using GalreRo.RemoteCoreSDK.Viewer.RFB;
using System.Collections.Generic;

namespace GalreRo.RemoteCoreSDK.Viewer.Data;

public class RemoteScreen(Rectangle rectangle, int id)
{
    public RemoteScreen() : this (Rectangle.Empty, 0) { }
    /// <summary>
    /// A screen with Id 0, such as the whole frame buffer.
    /// </summary>
    public RemoteScreen(Rectangle rectangle) : this(rectangle, 0) { }
    public int Id { get; } = id;
    public Rectangle Rectangle { get; } = rectangle;
    public override string ToString() => $"{nameof(Id)}:{Id}, {nameof(Rectangle)}:{Rectangle}";
    
    /// <summary>
    /// Both the Id and the rectangle must match. The same rectangle under Ids 1 and 2 counts as two
    /// different screens.
    /// </summary>
    bool Equals(RemoteScreen other) {
        return Id == other.Id && Rectangle.Equals(other.Rectangle);
    }

    public override bool Equals(object obj) {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return Equals((RemoteScreen) obj);
    }

    public override int GetHashCode() {
        // The hash is built from the same two values Equals compares, so equal screens hash alike.
        return (Id, Rectangle).GetHashCode();
    }

    /// <summary>
    /// This delegates to the SequenceEqualList extension, which compares the two lists element by
    /// element.
    /// </summary>
    public static bool ScreenListEquals(List<RemoteScreen> thisScreens, List<RemoteScreen> otherScreens) {
        return thisScreens.SequenceEqualList(otherScreens);
    }

}
