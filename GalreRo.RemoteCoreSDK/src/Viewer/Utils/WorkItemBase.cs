/*
 * Base for work items tied to a ViewerCore. Subclasses implement DoWork and get helpers that run
 * an action, or a stop of the core, on the thread pool. Any exception the action throws is
 * swallowed, so it never reaches the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils
{
    internal abstract class WorkItemBase : IWorkItem
    {
        protected readonly ViewerCore Core;
        public abstract Task DoWork(CancellationToken ct);

        protected WorkItemBase(ViewerCore core)
        {
            Core = core;
        }

        /// <summary>
        /// Returns without waiting; the stop runs later on the thread pool, and its exceptions are
        /// discarded.
        /// </summary>
        protected void StopCore(string message, StopReason reason = StopReason.Error)
        {
            Task.Run(() => StopCoreSafe(message, reason));
        }

        protected Task RunSafely(System.Action action) => Task.Run(() => RunInSafeContext(action));

        private void RunInSafeContext(System.Action action)
        {
            try
            {
                action.Invoke();
            }
            catch
            {
                // ignored
            }
        }

        private void StopCoreSafe(string message, StopReason reason = StopReason.Error)
        {
            RunInSafeContext(() => Core.Stop(message, reason));
        }
    }
}
