/*
 * Holds one settable string, InitialName, with no behaviour.
 */
namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Models
{
    public class InfoRequestContext
    {
        public string InitialName { get; set; }
    }
}
