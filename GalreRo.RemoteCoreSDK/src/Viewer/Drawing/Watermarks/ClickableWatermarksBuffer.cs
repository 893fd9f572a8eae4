/*
 * Watermark buffer that reports itself clickable. While IsActive is true it blends from a second
 * buffer holding the pointed image instead of its own. Only that buffer's bytes are read, through
 * WmBuffer, so its size stays zero.
 */
using GalreRo.RemoteCoreSDK.Viewer.Watermarsk;

namespace GalreRo.RemoteCoreSDK.Viewer.Drawing.Watermarks
{
    internal class ClickableWatermarksBuffer : WatermarksBuffer
    {
        private readonly WatermarksBuffer _pointed;
        
        public ClickableWatermarksBuffer()
        {
            _pointed = new WatermarksBuffer();
            _pointed.SetProperties(0, 0, WatermarksProvider.BufferClickablePointed);
        }

        public override bool IsClickable => true;

        protected override byte[] WmBuffer => IsActive ? _pointed.Buffer : Buffer;
    }
}
