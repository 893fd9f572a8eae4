using System;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.RFB.Protocol;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils
{
    /// <summary>
    /// Every ConnectionCheckInterval ms asks the server for one pixel; when nothing arrives within
    /// AllowedPingTimeout ms, observers get OnPingTimeoutExpired, once until data comes again or
    /// the checker is reset.
    /// </summary>
    internal class ConnectionChecker : WorkItemBase
    {
        private readonly RfbProtocol _protocol;
        private bool _expired;

        public ConnectionChecker(ViewerCore core, RfbProtocol protocol) : base(core)
        {
            _protocol = protocol;
        }

        public void Reset()
        {
            _expired = false;
            _protocol.LastReceived = DateTime.UtcNow;
        }

        public override async Task DoWork(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var interval = Core.ConnectionCheckInterval;
                    await Task.Delay(interval > 0 ? interval : 1000, ct).ConfigureAwait(false);
                    if (interval <= 0)
                        continue;
                    var sent = DateTime.UtcNow;
                    await _protocol.SendPing().ConfigureAwait(false);
                    await Task.Delay(Math.Max(0, Core.AllowedPingTimeout), ct).ConfigureAwait(false);
                    if (_protocol.LastReceived >= sent)
                    {
                        _expired = false;
                    }
                    else if (!_expired)
                    {
                        _expired = true;
                        await RunSafely(() => Core.EventsProvider.OnPingTimeoutExpired(Core, EventArgs.Empty)).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // A ping that cannot be sent ends with the session, which reports it.
            }
        }
    }
}
