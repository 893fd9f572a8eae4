/*
 * Holds one settable string, Name, with no behaviour.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Models
{
    public class InfoRequestResult
    {
        public string Name { get; set; }
    }
}
