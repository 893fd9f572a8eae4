/*
 * Plain holder for a framebuffer's pixel layout: bits per pixel, colour depth, and each colour
 * channel's maximum value and bit shift.
 */
using System;

namespace GalreRo.RemoteCoreSDK
{
    public class FrameBufferPixelFormat
    {
        public Int16 BitsPerPixel;
        public Int16 ColorDepth;
        public Int16 RedMax;
        public Int16 GreenMax;
        public Int16 BlueMax;
        public Int16 RedShift;
        public Int16 GreenShift;
        public Int16 BlueShift;
    }
}
