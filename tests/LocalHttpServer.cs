using System;
using System.Diagnostics;

namespace Tests
{
    /// <summary>A local HTTP server (Python's) over a folder, on a free loopback port.</summary>
    sealed class LocalHttpServer : IDisposable
    {
        readonly Process server;

        public readonly string Url;

        public LocalHttpServer(string folder)
        {
            server = Process.Start(new ProcessStartInfo("python3", "-u -m http.server 0 --bind 127.0.0.1 --directory \"" + folder + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
            });
            Url = "http://127.0.0.1:" + server.StandardOutput.ReadLine().Split(' ')[5] + "/";
        }

        public void Dispose() => server.Kill();
    }
}
