using System.Threading;
using System.Threading.Tasks;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils
{
    /// <summary>
    /// A piece of a session's work that runs until it ends or the token is cancelled.
    /// </summary>
    internal interface IWorkItem
    {
        Task DoWork(CancellationToken ct);
    }
}
