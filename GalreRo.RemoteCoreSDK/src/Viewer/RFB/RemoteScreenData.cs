/*
 * An immutable record of one screen's id, rectangle and flags, set once in the constructor.
 * ToString prints all three.
 */
using System.Drawing;

namespace GalreRo.RemoteCoreSDK.Viewer.RFB
{
    /// <summary>
    /// One screen of a DesktopConfiguration message.
    /// </summary>
    internal class RemoteScreenData
    {
        /// <summary>
        /// There are no checks: any id, rectangle or flags value is stored as given.
        /// </summary>
        public RemoteScreenData(uint id, Rectangle rectangle, uint flags)
        {
            Id = id;
            Rectangle = rectangle;
            Flags = flags;
        }

        public uint Id { get; }
        public Rectangle Rectangle { get; }
        public uint Flags { get; }

        public override string ToString() => $"{nameof(Id)}: {Id}, {nameof(Rectangle)}: {Rectangle}, {nameof(Flags)}: {Flags}";
    }
}
