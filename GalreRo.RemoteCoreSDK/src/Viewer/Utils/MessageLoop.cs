/*
 * Loops awaiting one server message after another until cancellation is requested. An exception
 * while not cancelled stops the core, with a ViewerCoreException's own message as the reason or
 * Messages.ConnectionClosed for any other exception; an exception after cancellation escapes
 * DoWork.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Exceptions;
using GalreRo.RemoteCoreSDK.Viewer.RFB.Protocol;

namespace GalreRo.RemoteCoreSDK.Viewer.Utils
{
    /// <summary>
    /// Reads server messages until the session ends; a failure stops the core with its reason.
    /// </summary>
    internal class MessageLoop : WorkItemBase
    {
        private readonly RfbProtocol _protocol;

        public MessageLoop(ViewerCore core, RfbProtocol protocol) : base(core)
        {
            _protocol = protocol;
        }

        public override async Task DoWork(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The token is not passed to the read, so cancellation is noticed only once
                    // the current message has been handled.
                    await _protocol.ReadServerMessage().ConfigureAwait(false);
                }
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                StopCore(e is ViewerCoreException ? e.Message : Messages.ConnectionClosed);
            }
        }
    }
}
