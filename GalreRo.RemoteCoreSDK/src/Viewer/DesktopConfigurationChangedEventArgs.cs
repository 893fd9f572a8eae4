/*
 * Wraps one DesktopConfiguration for an event; only code in the same assembly can create it, and
 * the value cannot be replaced afterwards.
 */
using System;
using GalreRo.RemoteCoreSDK.Viewer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer
{
    public class DesktopConfigurationChangedEventArgs : EventArgs
    {
        internal DesktopConfigurationChangedEventArgs(DesktopConfiguration desktopConfiguration)
        {
            DesktopConfiguration = desktopConfiguration;
        }

        public DesktopConfiguration DesktopConfiguration { get; }
    }
}
