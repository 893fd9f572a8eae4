/*
 * Read-only pairing of a source name with an exception, both fixed by the constructor and exposed
 * through getter-only properties.
 */
using System;

namespace GalreRo.RemoteCoreSDK
{
    public class LogMetaInformation
    {
        public LogMetaInformation(string srcName, Exception exception)
        {
            SrcName = srcName;
            Exception = exception;
        }

        public string SrcName { get; }
        public Exception Exception { get; }
    }
}
