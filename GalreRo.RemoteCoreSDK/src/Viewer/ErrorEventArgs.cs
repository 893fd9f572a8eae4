/*
 * Holds one message string set once by the constructor; there is no null check, so Message may be
 * null.
 */
namespace GalreRo.RemoteCoreSDK.Viewer
{
    public class ErrorEventArgs : System.EventArgs
    {
        public ErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
