/*
 * Checks LicenseClient against the Python licence server under stubs/licence and against no server
 * at all. A refused key gives null, the server's reason and the offline flag cleared; an
 * unreachable server gives null, LicenseClient.Offline and the flag set. ServerUrl is static, so
 * each test sets it before its calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EvraBex.Tests
{
    public class LicenseTests
    {
        // The licence-server stand-in (stubs/licence/server.py) on a free loopback port.
        static Process StartStandIn(out string url)
        {
            // The script gets 0 as its port argument and reports the port it bound on its first
            // stdout line. The path is quoted so a root containing spaces still parses as one
            // argument.
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Env.Root(), "stubs", "licence", "server.py") + "\" 0")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Stderr is drained into an empty handler so a full error pipe can't stall the script.
            p.ErrorDataReceived += delegate { };
            p.BeginErrorReadLine();
            url = "http://127.0.0.1:" + p.StandardOutput.ReadLine().Trim();
            return p;
        }

        [Fact]
        public void StandInRefusesActivationAndCheckWithItsReason()
        {
            string url, err; bool off;
            var p = StartStandIn(out url);
            try
            {
                LicenseClient.ServerUrl = url;
                Assert.Null(LicenseClient.Activate("ABCD-1234", out err, out off));
                Assert.False(off);
                Assert.Equal("Ключ ABCD-1234 не найден на сервере активации.", err);
                Assert.Null(LicenseClient.Check("ABCD-1234", out err, out off));
                Assert.False(off);
                Assert.Contains("не найден", err);
                // an empty key is refused before any request: the stand-in's reason would be «Ключ не указан.»
                Assert.Null(LicenseClient.Activate(" ", out err, out off));
                Assert.Equal("Введите ключ активации.", err);
            }
            finally { p.Kill(); p.WaitForExit(); }
        }

        [Fact]
        public void NoServerGivesOfflineMessageWithoutSession()
        {
            string err; bool off;
            // An empty URL and a loopback port taken from Env.FreePort must both count as offline.
            foreach (var url in new[] { "", "http://127.0.0.1:" + Env.FreePort() })
            {
                LicenseClient.ServerUrl = url;
                Assert.Null(LicenseClient.Activate("ABCD-1234", out err, out off));
                Assert.True(off);
                Assert.Equal(LicenseClient.Offline, err);
            }
        }
    }
}
