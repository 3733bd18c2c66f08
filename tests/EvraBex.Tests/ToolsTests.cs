using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EvraBex.Tests
{
    /// <summary>RAM cleaner, DNS optimiser and frame measurement, with the stand-ins in stubs/.</summary>
    public class ToolsTests
    {
        static string Stub(string rel)
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", rel))) return Path.Combine(d.FullName, "stubs", rel);
            throw new FileNotFoundException(rel);
        }

        static Process Start(string exe, string args, bool stdout = false)
        {
            return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = stdout });
        }

        static string Csv(IEnumerable<double> frames, string col = "FrameTime")
        {
            return "Application,ProcessID," + col + "\n" + string.Join("\n", frames.Select(f => "game.exe,42," + f.ToString(Store.Inv)));
        }

        [Fact]
        public void FrameFiguresAndVerdicts()
        {
            // 180 × 10 ms, 16 × 20 ms, 4 × 50 ms and four rows that must be dropped
            var frames = Enumerable.Repeat(10.0, 180).Concat(Enumerable.Repeat(20.0, 16)).Concat(Enumerable.Repeat(50.0, 4));
            string err;
            var r = FrameCapture.Analyze((Csv(frames) + "\ngame.exe,42,0\ngame.exe,42,5000\ngame.exe,42,abc\ngame.exe").Split('\n'), out err);
            Assert.Null(err);
            Assert.Equal(200, r.Frames);
            Assert.Equal(1000 / 11.6, r.AvgFps, 6);
            Assert.Equal(20, r.P95Ms);
            Assert.Equal(20, r.Low1Fps, 6);
            Assert.Equal("MsBetweenPresents", FrameCapture.Analyze(Csv(frames, "MsBetweenPresents").Split('\n'), out err).Column);
            Assert.Null(FrameCapture.Analyze(Csv(frames, "Frame").Split('\n'), out err));
            Assert.Equal("В CSV нет столбца FrameTime/MsBetweenPresents", err);
            Assert.Null(FrameCapture.Analyze(Csv(Enumerable.Repeat(10.0, 29)).Split('\n'), out err));
            Assert.Equal("Слишком мало кадров (29) для расчёта", err);

            Func<double, double, int, string, FpsRun> run = (fps, p95, s, game) => new FpsRun { AvgFps = fps, P95Ms = p95, Seconds = s, GameId = game };
            var a = run(100, 10, 30, "cs2");
            Assert.Equal(new[] { "better", "same" }, FrameCapture.Compare(a, run(104, 10.4, 30, "cs2")).Select(d => d.Verdict));
            Assert.Equal(new[] { "same", "worse" }, FrameCapture.Compare(a, run(98.5, 10.6, 30, "cs2")).Select(d => d.Verdict));
            Assert.Equal(new[] { "worse", "better" }, FrameCapture.Compare(a, run(90, 9, 30, "cs2")).Select(d => d.Verdict));
            Assert.Null(FrameCapture.CanCompare(a, run(90, 9, 30, "cs2")));
            Assert.Equal("Прогоны сделаны в разных играх.", FrameCapture.CanCompare(a, run(90, 9, 30, "dota2")));
            Assert.Equal("Разная длительность прогонов (30 и 20 с).", FrameCapture.CanCompare(a, run(90, 9, 20, "cs2")));
        }

        [Fact]
        public void CaptureThroughPresentMonStandIn()
        {
            string dir = Env.TempDir("pm"), frames = Path.Combine(dir, "frames.txt");
            File.WriteAllText(frames, string.Join("\n", Enumerable.Repeat("10", 60).Concat(Enumerable.Repeat("25", 10))));
            Environment.SetEnvironmentVariable("PRESENTMON_FRAMES", frames);
            FrameCapture.ConfiguredPath = Stub("presentmon/PresentMon.exe");
            Assert.Equal(FrameCapture.ConfiguredPath, FrameCapture.Locate());
            using (var game = Start("sleep", "30"))
            {
                string err;
                var r = FrameCapture.Capture(FrameCapture.Locate(), game.Id, 1, () => false, out err);
                game.Kill();
                Assert.True(r != null, err);
                Assert.Equal(70, r.Frames);
                Assert.Equal(1000 / (850 / 70.0), r.AvgFps, 6);
                Assert.Equal(25, r.P95Ms);
                Assert.Equal(40, r.Low1Fps, 6);
                Assert.Equal(1, r.Seconds);
                Assert.Equal("PresentMon ?.x · pid " + game.Id, r.Source);
                game.WaitForExit();
                Assert.Null(FrameCapture.Capture(FrameCapture.Locate(), game.Id, 1, () => false, out err));
                Assert.Equal("PresentMon не записал данные: error: process " + game.Id + " not found", err);
                Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "evrabex_pm_" + game.Id + "_*"));
            }
        }

        [Fact]
        public void RamCleanSkipsProtectedAndKeptProcesses()
        {
            ulong total, avail; uint load;
            Assert.True(Ram.Status(out total, out avail, out load));
            Assert.True(total > 0 && avail <= total && load <= 100);
            string dir = Env.TempDir("ram");
            var procs = new[] { "trimme", "csrss", "keepme" }.Select(n =>
            {
                File.Copy("/bin/sleep", Path.Combine(dir, n));
                return Start(Path.Combine(dir, n), "30");
            }).ToList();
            try
            {
                // Only "trimme" may be trimmed; other processes that start meanwhile get another try.
                Ram.Result r = null;
                for (int i = 0; i < 3 && (r == null || r.Trimmed != 1); i++)
                {
                    var keep = new HashSet<string>(Process.GetProcesses().Select(p => { try { return p.ProcessName.ToLowerInvariant(); } catch { return ""; } }));
                    keep.ExceptWith(new[] { "trimme", "csrss" });
                    r = Ram.Clean(keep);
                }
                Assert.Equal(1, r.Trimmed);
            }
            finally { foreach (var p in procs) p.Kill(); }
        }

        [Fact]
        public void DnsMeasureRanksAnsweredSlowAndSilentResolvers()
        {
            string hosts = Path.Combine(Env.TempDir("dns"), "hosts"), lo = "127.0." + new Random().Next(2, 250) + ".";
            // Cloudflare .1 fast, Google .3 slow, Quad9 .5 silent, the rest .7–.13 in between
            File.WriteAllText(hosts, "listen " + lo + "1 2\nlisten " + lo + "3 150\n" +
                string.Join("", new[] { 7, 9, 11, 13 }.Select(i => "listen " + lo + i + " 40\n")) +
                "203.0.113.1 epicgames.com steampowered.com google.com discord.com\n");
            Environment.SetEnvironmentVariable("EVRABEX_DNS", lo.TrimEnd('.'));
            using (var dns = Start(Stub("dns/dns.py"), hosts, true))
                try
                {
                    Assert.Equal("ready", dns.StandardOutput.ReadLine());
                    var list = Dns2.Providers();
                    Assert.Equal(lo + "5", list.Single(s => s.Name == "Quad9").Primary);
                    Dns2.Measure(list);
                    var rank = list.OrderBy(s => s.Ok ? s.Ms : 99999).ToList();
                    Assert.Equal("Cloudflare", rank[0].Name);
                    Assert.Equal("Google", rank[5].Name);
                    Assert.True(rank[5].Ms >= 150 && rank[5].Fails == 0);
                    Assert.Equal("Quad9", rank[6].Name);
                    Assert.False(rank[6].Ok);
                    Assert.Equal(10, rank[6].Fails);
                }
                finally { dns.Kill(); Environment.SetEnvironmentVariable("EVRABEX_DNS", null); }
        }

        [Fact]
        public void DnsSwitchJournaledAndUndone()
        {
            Environment.SetEnvironmentVariable("EVRABEX_DNS", "127.0.2");
            try
            {
                var t = DnsTweak.Instance;
                if (!Journal.Extra.Contains(t)) Journal.Extra.Add(t);
                string before = t.Read();
                var cf = Dns2.Providers()[0];
                t.ChoicePrimary = cf.Primary; t.ChoiceSecondary = cf.Secondary;
                Assert.Null(Journal.Apply(t));
                Assert.Equal("127.0.2.1,127.0.2.2", t.Read().Split(';')[0]);
                bool dhcp;
                Assert.Equal("127.0.2.1, 127.0.2.2", Dns2.CurrentText(out dhcp));
                Assert.False(dhcp);
                Assert.Equal("Cloudflare · 127.0.2.1, 127.0.2.2", t.Describe(t.Read()));
                Assert.Equal(before, Journal.Load().Single(e => e.Id == "net.dnsserver").Original);

                var r = Journal.Restore("net.dnsserver");
                Assert.True(r.Restored, r.Outcome);
                Assert.Equal(before, t.Read());
                Assert.False(Journal.IsApplied("net.dnsserver"));
            }
            finally { Environment.SetEnvironmentVariable("EVRABEX_DNS", null); }
        }
    }
}
