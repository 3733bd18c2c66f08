using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace EvraBex.Tests
{
    /// <summary>Shared test helpers. The run script gives the tests a private HOME and registry.</summary>
    static class Env
    {
        /// <summary>A fresh empty folder under the test run's temp folder.</summary>
        public static string TempDir(string name)
        {
            var d = Path.Combine(Path.GetTempPath(), "evrabex-test-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>The repository's root folder.</summary>
        public static string Root([CallerFilePath] string f = "") { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f), "..", "..")); }

        public static int FreePort(string host = "127.0.0.1")
        {
            var l = new TcpListener(IPAddress.Parse(host), 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }
    }
}
