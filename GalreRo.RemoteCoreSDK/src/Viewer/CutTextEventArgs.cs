/*
 * Carries a single text value, set once by the constructor and read-only afterwards.
 */
using System;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    public class CutTextEventArgs : EventArgs
    {
        public CutTextEventArgs(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
