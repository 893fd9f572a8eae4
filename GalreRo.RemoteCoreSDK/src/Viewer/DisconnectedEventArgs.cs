/*
 * Event data carrying a single message string, which only the constructor assigns because the
 * setter is private.
 */
namespace GalreRo.RemoteCoreSDK.Viewer
{
    public class DisconnectedEventArgs : System.EventArgs
    {
        public DisconnectedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
