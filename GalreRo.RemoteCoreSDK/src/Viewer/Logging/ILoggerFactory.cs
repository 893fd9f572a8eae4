using System;

namespace GalreRo.RemoteCoreSDK.Viewer.Logging
{
    public interface ILoggerFactory
    {
        ISdkLogger CreateLocalLogger(string name);
        ISdkLogger CreateLocalLogger(Func<string> nameProvider);
    }
}
