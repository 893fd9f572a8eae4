/*
 * Holds a 4-byte-per-pixel watermark image and its screen position, and alpha-blends it onto a
 * destination frame buffer. SetProperties installs the image and its size and allocates a scratch
 * buffer of the same size. SetPosition moves the image. Both refresh WmRectangle. ModifyPixels
 * blends the requested screen area into the scratch buffer and then copies that area to the
 * destination. One lock serializes all three, so a move or resize cannot interleave with a blend.
 */
using System;
using System.Drawing;

namespace GalreRo.RemoteCoreSDK.Viewer.Drawing.Watermarks
{
    internal class WatermarksBuffer : FrameBuffer
    {
        private readonly object _lock = new object();

        private int _x;
        private int _y;
        private FrameBuffer _drawingBuffer;
        /// <summary>
        /// Volatile because IsActive is read and written outside the lock.
        /// </summary>
        private volatile bool _isActive;

        public virtual bool IsClickable => false;

        public void SetProperties(int width, int height, byte[] buffer)
        {
            lock (_lock)
            {
                Width = width;
                Height = height;
                Buffer = buffer;
                UpdateRects();
                // The scratch buffer matches the image in size, so each blended byte lands at the
                // index it was read from. It is reallocated on every SetProperties.
                _drawingBuffer = new FrameBuffer(new byte[Lenght], Width, Height);
            }
        }

        private void UpdateRects()
        {
            WmRectangle = new Rectangle(_x, _y, Width, Height);
        }

        public void SetPosition(int x, int y)
        {
            lock (_lock)
            {
                _x = x;
                _y = y;
                UpdateRects();
            }
        }

        public Rectangle WmRectangle { get; private set; }

        /// <summary>
        /// Source of the watermark pixels for blending. A subclass can swap in another image while
        /// the position and scratch buffer stay the same.
        /// </summary>
        protected virtual byte[] WmBuffer => Buffer;

        public void ModifyPixels(FrameBuffer dst, Rectangle dstRect)
        {
            lock (_lock)
            {
                // dstRect must lie inside both the destination and WmRectangle, because indices
                // are not checked. thisStart maps the same screen point into the watermark: with
                // dstRect at (110, 50) and the mark at (100, 40), blending starts at watermark
                // pixel (10, 10), byte 40 + 10 * Stride.
                int dstStart = dstRect.X * 4 + dstRect.Y * dst.Stride;
                int thisStart = (dstRect.X - _x) * 4 + (dstRect.Y - _y) * Stride;

                int wight = dstRect.Width * 4;
                for (int row = 0; row < dstRect.Height; row++)
                {
                    for (int col = 0; col < wight; col += 4)
                    {
                        // Alpha index is thisIndex + 3
                        // and correlates to dst index + 3 as well!
                        int dstIndex = dstStart + row * dst.Stride + col;
                        int thisIndex = thisStart + row * Stride + col;
                        // Only the three colour bytes are blended, weighted by the watermark's
                        // alpha byte at offset 3. The scratch buffer's fourth byte is left as it
                        // was.
                        byte alphaVal = WmBuffer[thisIndex + 3];
                        _drawingBuffer.Buffer[thisIndex] = BlendByte(dst, dstIndex, thisIndex, alphaVal);
                        _drawingBuffer.Buffer[thisIndex + 1] = BlendByte(dst, dstIndex + 1, thisIndex + 1, alphaVal);
                        _drawingBuffer.Buffer[thisIndex + 2] = BlendByte(dst, dstIndex + 2, thisIndex + 2, alphaVal);
                    }
                }

                // Copies the blended area from the scratch buffer back into the destination at the
                // same screen position.
                CopyPixels(_drawingBuffer, dst, dstRect);
            }
        }

        protected void CopyPixels(FrameBuffer src, FrameBuffer dst, Rectangle dstRect)
        {
            // Translate dstRect to this own coordinate system
            Rectangle srcRect = new Rectangle(dstRect.X - _x, dstRect.Y - _y,
                dstRect.Width, dstRect.Height);
            // The source rectangle is dstRect shifted into watermark coordinates. The destination
            // point is dstRect's own corner.
            CopyPixels(src, srcRect, dst, dstRect.X, dstRect.Y);
        }

        /// <summary>
        /// Alpha 0 keeps the destination byte and alpha 255 takes the watermark byte. Otherwise
        /// integer division applies: bg 200, fg 100, alpha 128 gives 200 + (-12800 / 255), which is
        /// 200 - 50 = 150.
        /// </summary>
        private byte BlendByte(FrameBuffer dst, int dstIndex, int thisIndex, byte alpha)
        {
            // Formula for alpha mask blending
            // https://en.wikipedia.org/wiki/Alpha_compositing#Description
            if (alpha == 0)
            {
                return dst.Buffer[dstIndex];
            }
            
            if (alpha == 255)
            {
                return WmBuffer[thisIndex];
            }
            
            // out = (bg * (255 - alpha) + fg * alpha) / 255
            //     = bg + (fg - bg) * alpha / 255
            return (byte)(dst.Buffer[dstIndex] + (WmBuffer[thisIndex] - dst.Buffer[dstIndex]) * alpha / 255);
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }
    }
}
