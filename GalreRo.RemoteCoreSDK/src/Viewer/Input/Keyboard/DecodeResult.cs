/*
 * Carries one decoded keyboard event as an immutable value: the collection of symbols to send,
 * whether they are Unicode, and whether the key went down or up.
 */
using System;
using System.Collections.Generic;

namespace GalreRo.RemoteCoreSDK.Viewer.Input.Keyboard
{
    internal class DecodeResult
    {
        #region Properties
        public ICollection<UInt32> RfbSymbols { get; }

        public bool IsUnicode { get; }

        public bool IsKeyDown { get; }
        #endregion



        #region Constructors
        public DecodeResult(ICollection<UInt32> rfbSymbols, bool isUnicode, bool down)
        {
            RfbSymbols = rfbSymbols;
            IsUnicode = isUnicode;
            IsKeyDown = down;
        }
        #endregion
    }
}
