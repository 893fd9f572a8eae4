using System;

namespace GalreRo.RemoteCoreSDK.Viewer.Logging
{
    /// <summary>
    /// Named logger handed out by a logger factory; every call carries the logger's name.
    /// </summary>
    public interface ISdkLogger
    {
        void Trace(string message);
        void Trace(string message, Exception ex);
        void Debug(string message);
        void Debug(string message, Exception ex);
        void Info(string message);
        void Info(string message, Exception ex);
        void Warn(string message);
        void Warn(string message, Exception ex);
        void Error(string message);
        void Error(string message, Exception ex);
        void Fatal(string message);
        void Fatal(string message, Exception ex);
        bool IsLevelAcceptable(LogLevel level);
    }
}
