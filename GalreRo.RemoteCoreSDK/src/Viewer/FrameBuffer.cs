namespace GalreRo.RemoteCoreSDK.Viewer
{
    /// <summary>
    /// A 32-bit image in managed memory: each pixel is four bytes B, G, R, X, rows follow each
    /// other with no gap.
    /// </summary>
    public class FrameBuffer
    {
        public FrameBuffer() : this(new byte[0], 0, 0)
        {
        }

        public FrameBuffer(byte[] buffer, int width, int height)
        {
            Buffer = buffer;
            Width = width;
            Height = height;
        }

        public byte[] Buffer { get; protected set; }
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public int Stride => Width * 4;
        public int Lenght => Stride * Height;

        /// <summary>
        /// Gives the buffer a new size; the old pixels are dropped.
        /// </summary>
        internal void Resize(int width, int height)
        {
            Width = width;
            Height = height;
            Buffer = new byte[Lenght];
        }
    }
}
