using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GalreRo.RemoteCoreSDK.Tests
{
    /// <summary>
    /// Runs stubs/RfbServer under mono on a free loopback port and keeps the lines it prints.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        /// <summary>
        /// On a free port, or on port to stand in for a server restarted there.
        /// </summary>
        public StandIn(string options = "", int? port = null)
        {
            Port = port ?? FreePort();
            // The path climbs from the test output folder to the server's build output.
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../../stubs/RfbServer/bin/Debug/net48/RfbServer.exe"));
            var mono = Environment.OSVersion.Platform == PlatformID.Unix;
            // On Unix, mono runs the exe given as its first argument; on either platform the port
            // comes first and the options follow.
            _process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + $"{Port} {options}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            var output = _process.StandardOutput;
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = output.ReadLine()) != null)
                        lock (_lines) { _lines.Add(line); Monitor.PulseAll(_lines); }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                // Waiting for Listening means the server has its port open before any test
                // connects; if the line never comes, the process is killed and the timeout
                // rethrown.
                WaitLine(l => l.StartsWith("Listening"));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public int Port { get; }

        public string WaitLine(Func<string, bool> match, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lines)
            {
                while (true)
                {
                    // The whole list is searched each time, so a line printed before the call also
                    // matches, and the first match is returned.
                    var line = _lines.FirstOrDefault(match);
                    if (line != null) return line;
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("The stand-in printed no such line; it printed:\n" + string.Join("\n", _lines));
                    // Wait releases the lock while it sleeps so the reader thread can add lines,
                    // and it wakes on a pulse or when the time left runs out.
                    Monitor.Wait(_lines, left);
                }
            }
        }

        public int Count(Func<string, bool> match)
        {
            lock (_lines) return _lines.Count(match);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored so Dispose can still release the process object.
            try { _process.Kill(); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
