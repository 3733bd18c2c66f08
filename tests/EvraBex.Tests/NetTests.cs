/*
 * Tests network probing end to end: Probe figures from reply lists, NetProbe.Interpret findings,
 * comparison of runs kept by History, SysProbe process rows, custom games made from an executable,
 * MainForm's live monitor driven through reflection, and a real run inside Linux network
 * namespaces. Reply lists use -1 for a lost reply. History, Config and the custom-game list
 * persist on disk, so the tests that touch them reset them when they finish. The namespace test
 * starts the Mono C# shell inside the namespace to call Child, and treats a last output line of
 * "child ok" as success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EvraBex.Tests
{
    public class NetTests
    {
        static Probe P(string role, string addr, params int[] rtt) { return new Probe { Role = role, Address = addr, Rtt = rtt.ToList() }; }
        static NetRun Run(Probe gw, Probe ex, double mbps = double.NaN)
        {
            // Null probes are dropped, so Run(null, ex) gives a run holding only the external
            // probe. Throughput defaults to NaN, and a fresh Guid keeps the Ids of stored runs
            // distinct.
            return new NetRun { Id = Guid.NewGuid().ToString("N"), Time = DateTime.Now, ThroughputMbps = mbps, Probes = new[] { gw, ex }.Where(p => p != null).ToList() };
        }
        static int[] Flat(int v, int n) { return Enumerable.Repeat(v, n).ToArray(); }
        /// <summary>
        /// Findings are flattened to "level:title" so a whole set of findings can be compared as
        /// one ordered list.
        /// </summary>
        static List<string> Titles(NetRun r) { return NetProbe.Interpret(r).Select(f => f.Level + ":" + f.Title).ToList(); }

        [Fact]
        public void ProbeFiguresWithLostReplies()
        {
            // Six sent and two lost give 2/6, about 33.3 % loss. The answered values sorted are
            // 10, 12, 20, 30, so the median is (12+20)/2 = 16 and P95 is 30. Jitter averages the
            // gaps between consecutive answered replies: |20-10| + |30-20| + |12-30| = 38, divided
            // by 3.
            var p = P("external", "x", 10, -1, 20, 30, -1, 12);
            Assert.Equal(6, p.Sent); Assert.Equal(2, p.Lost);
            Assert.Equal(100.0 / 3, p.LossPct, 6);
            Assert.Equal(new[] { 10, 20, 30, 12 }, p.Answered);
            Assert.Equal(16, p.Median); Assert.Equal(30, p.P95);
            Assert.Equal(38.0 / 3, p.Jitter, 6);
            // With every reply lost, the median, P95 and jitter are NaN rather than zero, and loss
            // is 100.
            var none = P("external", "x", -1, -1);
            Assert.True(double.IsNaN(none.Median) && double.IsNaN(none.P95) && double.IsNaN(none.Jitter));
            Assert.Equal(100, none.LossPct);
            Assert.Equal(NetProbe.ProbeType, none.Type);
        }

        [Fact]
        public void VerdictAndFindingsFromProbes()
        {
            // A 1 ms gateway and a steady 20 ms external target produce only the single good
            // finding.
            var gwOk = P("gateway", "10.0.0.1", Flat(1, 20));
            Assert.Equal(new[] { "good:Соединение стабильно по этому тесту" }, Titles(Run(gwOk, P("external", "h", Flat(20, 20)))));
            // all replies lost beyond a working gateway
            Assert.Equal(new[] { "bad:Внешняя цель не ответила ни на один запрос" }, Titles(Run(gwOk, P("external", "h", Flat(-1, 10)))));
            // spread: p95 - median >= 20 beyond a stable gateway
            var spread = P("external", "h", Flat(20, 18).Concat(new[] { 60, 60 }).ToArray());
            Assert.Contains("warn:Скачки за пределами локального участка", Titles(Run(gwOk, spread)));
            // jitter and loss up to the router
            var jumpyGw = P("gateway", "10.0.0.1", 1, 12, 1, 12, 1, 12, -1, 1, 12, 1);
            // With throughput given as 12 Mbps, the findings are exactly these two warnings, in
            // this order.
            var t = Titles(Run(jumpyGw, P("external", "h", Flat(20, 10)), 12));
            Assert.Equal(new[] { "warn:Нестабильно уже до роутера", "warn:Соединение загружено" }, t);
            // The external probe has no replies at all and there is no gateway; the Offline flag
            // alone produces the single bad finding.
            var off = Run(null, P("external", "h")); off.Offline = true;
            Assert.Equal(new[] { "bad:Нет подключения к сети" }, Titles(off));
            // Only the first finding is checked: a cancelled run leads with the info title.
            var cancelled = Run(gwOk, P("external", "h", 20, 21)); cancelled.Cancelled = true;
            Assert.Equal("info:Тест остановлен", Titles(cancelled)[0]);
        }

        [Fact]
        public void CompareTwoStoredRuns()
        {
            // History is stored on disk and shared, so it is cleared before and after this test.
            History.Clear();
            var a = Run(null, P("external", "1.1.1.1", Flat(40, 40)));
            // b also sends 40: 30 replies alternating 40 and 42, 2 lost, then 8 of 70. Its 38
            // answered values have 42 as both middle values, so the median moves from 40 to 42,
            // which is judged "same", while the other three figures are judged worse.
            var b = Run(null, P("external", "1.1.1.1", Enumerable.Range(0, 30).Select(i => 40 + i % 2 * 2).Concat(Flat(-1, 2)).Concat(Flat(70, 8)).ToArray()));
            History.Append(a); History.Append(b);
            var h = History.Load();
            Assert.Equal(new[] { a.Id, b.Id }, h.Select(r => r.Id));
            // A NaN throughput comes back as NaN after the save and load.
            Assert.True(double.IsNaN(h[0].ThroughputMbps));
            Assert.Null(NetProbe.CanCompare(h[0], h[1]));
            var d = NetProbe.Compare(h[0], h[1]);
            Assert.Equal(new[] { "same", "worse", "worse", "worse" }, d.Select(x => x.Verdict));
            Assert.Equal("Стало хуже", NetProbe.Summary(d));

            Assert.StartsWith("Разные цели", NetProbe.CanCompare(a, Run(null, P("external", "8.8.8.8", Flat(40, 40)))));
            // A run with 51 sends is refused and one with 50 is accepted, so the allowed
            // difference from a's 40 lies between these two cases.
            Assert.StartsWith("Длительность", NetProbe.CanCompare(a, Run(null, P("external", "1.1.1.1", Flat(40, 51)))));
            Assert.Null(NetProbe.CanCompare(a, Run(null, P("external", "1.1.1.1", Flat(40, 50)))));
            // Same target and same count, but a different IntervalMs on the external probe, is
            // refused as a different kind of run.
            var other = Run(null, P("external", "1.1.1.1", Flat(40, 40))); other.External.IntervalMs = 500;
            Assert.StartsWith("Разный тип", NetProbe.CanCompare(a, other));
            Assert.Contains("меньше 5", NetProbe.CanCompare(Run(null, P("external", "1.1.1.1", 1, 2, 3, 4)), a));
            // one stray loss is not a change; two lost replies and a point of loss are
            Assert.Equal("same", NetProbe.Compare(a, Run(null, P("external", "1.1.1.1", Flat(40, 39).Concat(new[] { -1 }).ToArray())))[3].Verdict);
            History.Clear();
            Assert.Empty(History.Load());
        }

        static Process Start(string dir, string name)
        {
            // A copy of /bin/sleep under the given name makes the process appear under that name.
            // The file is copied only once, so several processes can run from it, and each exits
            // by itself after 30 s.
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, name);
            if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
            return Process.Start(new ProcessStartInfo(exe, "30") { UseShellExecute = false });
        }

        [Fact]
        public void SysProbeGroupsAndKeeps()
        {
            string d = Env.TempDir("procs");
            // Two processes named steam must come back as a single row with Count 2.
            var ps = new[] { Start(d, "steam"), Start(d, "steam"), Start(d, "svchost"), Start(d, "heavyapp") };
            try
            {
                var cs2 = GameDef.BuiltIn.Single(g => g.Id == "cs2");
                var rows = SysProbe.Sample(cs2, 200);
                var steam = rows.Single(r => r.Name == "steam");
                Assert.Equal(2, steam.Count); Assert.Equal("Нужен для игры", steam.Keep);
                Assert.Equal("Системный", rows.Single(r => r.Name == "svchost").Keep);
                Assert.Null(rows.Single(r => r.Name == "heavyapp").Keep);
                // One row carries the app's own Keep label.
                Assert.Contains(rows, r => r.Keep == "EvraBex");
                Assert.False(double.IsNaN(steam.Cpu));
                // Noticeable accepts 500 MB of RAM or 3 of GPU on their own, and rejects 1.9 CPU
                // with 10 MB.
                Assert.True(SysProbe.Noticeable(new ProcInfo { RamMb = 500 }));
                Assert.True(SysProbe.Noticeable(new ProcInfo { Gpu = 3 }));
                Assert.False(SysProbe.Noticeable(new ProcInfo { Cpu = 1.9, RamMb = 10 }));
            }
            finally { foreach (var p in ps) try { p.Kill(); } catch { } }
        }

        [Fact]
        public void CustomGameFromExeSavedLoadedAndWatched()
        {
            string d = Env.TempDir("game");
            var mine = Start(d, "MyGame.exe");
            // A second process with the same file name in another directory; GamePid must return
            // the one started from g's own path.
            var other = Start(Path.Combine(d, "other"), "MyGame.exe");
            try
            {
                var g = GameDef.FromExe(Path.Combine(d, "MyGame.exe"));
                GameDef.SaveCustom(new List<GameDef> { g });
                var back = GameDef.LoadCustom().Single();
                // The Id is "exe:" plus the lower-cased file name without its extension. Name and
                // ProcessName keep the original case, and Custom is set.
                Assert.Equal(new object[] { "exe:mygame", "MyGame", "MyGame", Path.Combine(d, "MyGame.exe"), true },
                    new object[] { back.Id, back.Name, back.ProcessName, back.Path, back.Custom });
                Assert.False(GamePing.Supported(back));
                Assert.Equal(mine.Id, SysProbe.GamePid(back));
                back.Path = Path.Combine(d, "gone", "MyGame.exe");
                // Once Path points at a file that no running process was started from, no process
                // matches and GamePid gives 0.
                Assert.Equal(0, SysProbe.GamePid(back));
            }
            finally { mine.Kill(); other.Kill(); GameDef.SaveCustom(new List<GameDef>()); }
        }

        /// <summary>The live monitor's samples: one history point in five past the 120-sample buffer; 5 s of silence switches to another region, found by Id in a rescanned list.</summary>
        const System.Reflection.BindingFlags BF = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
        [Fact]
        public void MonitorHistoryAndFailover()
        {
            // The form is never shown. Private fields are set and OnSample is invoked through
            // reflection with the BF flags.
            var f = new MainForm();
            Action<string, object> set = (n, v) => typeof(MainForm).GetField(n, BF).SetValue(f, v);
            Action<double> sample = v => typeof(MainForm).GetMethod("OnSample", BF).Invoke(f, new object[] { v });
            try
            {
                set("game", GameDef.BuiltIn.Single(g => g.Id == "cs2"));
                set("monReg", new GameRegion { Id = "fra", Name = "Frankfurt (Germany)", Host = "127.0.0.3", Median = 20 });
                // 130 samples of 20 ms leave 26 history points, that is 130 / 5.
                for (int i = 0; i < 130; i++) sample(20);
                Assert.Equal(26, f.pingHist.Count);
                set("regions", new List<GameRegion> { new GameRegion { Id = "fra", Name = "Frankfurt (Germany)", Host = "127.0.0.3", Median = 5 },
                    new GameRegion { Id = "sto", Name = "Stockholm", Host = "127.0.0.4", Median = 30 } });
                set("regionsFor", "cs2"); set("monOn", true);
                // Five NaN samples in a row count as silence. The current region fra is looked up
                // by Id in the new list and passed over even though its median of 5 is the lowest,
                // so sto is chosen and saved under region.cs2.
                for (int i = 0; i < 5; i++) sample(double.NaN);
                Assert.Equal("sto", Config.Load().Get("region.cs2", ""));
                // The toast uses the regions' names cut before the parenthesis, so "Frankfurt
                // (Germany)" appears as Frankfurt.
                Assert.Equal("Frankfurt не отвечает — переключились на Stockholm", typeof(MainForm).GetField("toastText", BF).GetValue(f));
            }
            finally { f.StopMonitor(); f.Dispose(); ((IDisposable)typeof(MainForm).GetField("poll", BF).GetValue(f)).Dispose(); }
        }

        /// <summary>
        /// Each call loads, sets one key and saves, so the value is on disk before the next step
        /// reads it.
        /// </summary>
        static void SetCfg(string k, string v) { var c = Config.Load(); c.Set(k, v); c.Save(); }

        /// <summary>
        /// Makes two network namespaces joined by a veth pair: "app" (10.77.0.2, loopback up,
        /// default route to 10.77.0.1) and "gw" holding the peer 10.77.0.1 as the gateway; runs
        /// Child inside "app" through the Mono C# shell and checks its exit code.
        /// </summary>
        [Fact]
        public void NetworkTestAndRegionsInNamespace()
        {
            string d = Env.TempDir("sdr");
            // The region list holds four pops. ams's relay is in the namespace subnet, where
            // nothing answers; fra and sto use loopback addresses; x has no relays.
            File.WriteAllText(Path.Combine(d, "sdr_730.json"), "{\"revision\":1,\"pops\":{\"fra\":{\"desc\":\"Frankfurt (Germany)\",\"relays\":[{\"ipv4\":\"127.0.0.3\"}]},"
                + "\"ams\":{\"desc\":\"Amsterdam (Netherlands)\",\"relays\":[{\"ipv4\":\"10.77.0.9\"}]},\"sto\":{\"desc\":\"Stockholm\",\"relays\":[{\"ipv4\":\"127.0.0.4\"}]},\"x\":{\"desc\":\"none\"}}}");
            SetCfg("ping.sdr", "file://" + d + "/sdr_{0}.json");
            // The process id keeps namespace and interface names apart across parallel runs. The
            // "g" suffix names the gateway-side namespace.
            string ns = "evrabex" + Process.GetCurrentProcess().Id;
            // The command is wrapped in double quotes for sh -c, so it must not contain any
            // itself. The helper returns sh's exit code.
            Func<string, int> sh = c => { var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + c + "\"") { UseShellExecute = false }); p.WaitForExit(); return p.ExitCode; };
            try
            {
                // Every step is chained with &&, so an exit code of 0 means the whole topology was
                // built. Creating namespaces needs root privileges.
                Assert.Equal(0, sh(string.Format("ip netns add {0} && ip netns add {0}g && ip link add ev{1} netns {0} type veth peer name eg{1} netns {0}g"
                    + " && ip -n {0} addr add 10.77.0.2/24 dev ev{1} && ip -n {0} link set ev{1} up && ip -n {0} link set lo up && ip -n {0}g addr add 10.77.0.1/24 dev eg{1}"
                    + " && ip -n {0}g link set eg{1} up && ip -n {0} route add default via 10.77.0.1", ns, Process.GetCurrentProcess().Id % 100000)));
                string dir = Path.GetDirectoryName(typeof(NetTests).Assembly.Location);
                // The C# shell runs inside the app namespace, referencing the app assembly,
                // xunit.assert and this test assembly, and evaluates Child().
                var psi = new ProcessStartInfo("ip", "netns exec " + ns + " csharp -r:" + typeof(NetProbe).Assembly.Location + " -r:" + dir + "/xunit.assert.dll -r:" + typeof(NetTests).Assembly.Location
                    + " -e \"EvraBex.Tests.NetTests.Child();\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // MONO_PATH lets the child resolve the remaining dependencies from the test output
                // directory.
                psi.EnvironmentVariables["MONO_PATH"] = dir;
                var child = Process.Start(psi);
                string output = child.StandardOutput.ReadToEnd(), errors = child.StandardError.ReadToEnd();
                child.WaitForExit();
                // A failed assertion in Child throws before the final print, so a missing "child
                // ok" marks failure. Output and errors become the assertion message.
                Assert.True(output.Trim().EndsWith("child ok"), output + errors);
            }
            finally { sh("ip netns del " + ns + "; ip netns del " + ns + "g"); }
            // a list that can't be had comes back empty
            SetCfg("ping.sdr", "file://" + d + "/missing_{0}.json");
            // After the namespaces are deleted, a list file that doesn't exist must give an empty
            // region list rather than throw.
            Assert.Empty(GamePing.Regions(GameDef.BuiltIn.Single(g => g.Id == "dota2")));
        }

        /// <summary>Runs inside the test's namespace (see above); prints "child ok" when every check passed.</summary>
        public static void Child()
        {
            // The target is a loopback address, which answers inside the namespace because lo is
            // up. The gateway found must be the veth peer from the default route, and the callback
            // never cancels.
            var run = NetProbe.Run(new TargetDef("127.0.0.2", "loopback"), 5, true, () => false, null);
            Assert.Equal("10.77.0.1", run.Gateway.Address);
            // The gateway probe sends at least 12 and loses none.
            Assert.Equal(new[] { true, true }, new[] { run.Gateway.Sent >= 12, run.Gateway.Answered.Count == run.Gateway.Sent });
            Assert.Equal(new[] { 5, 0 }, new[] { run.External.Sent, run.External.Lost });
            Assert.False(run.Offline || double.IsNaN(run.ThroughputMbps));
            Assert.Equal("good", NetProbe.Interpret(run)[0].Level);

            var cs2 = GameDef.BuiltIn.Single(g => g.Id == "cs2");
            var regions = GamePing.Regions(cs2);
            // Regions come back ordered by Id, and x, which has no relays, is left out.
            Assert.Equal(new[] { "ams", "fra", "sto" }, regions.Select(r => r.Id));
            Assert.Equal("Frankfurt", GamePing.ShortName(cs2, regions[1]));
            // Reading the list leaves a copy in Store under the same file name.
            Assert.True(File.Exists(Store.P("sdr_730.json")));
            // Two pings per region: ams gets no reply and is marked not Ok with the no-answer
            // error, while the loopback relays of fra and sto answer.
            GamePing.Measure(regions, 2, () => false);
            Assert.Equal(new[] { false, true, true }, regions.Select(r => r.Ok));
            Assert.Equal("нет ответа", regions[0].Error);
            Assert.Contains(GamePing.Best(regions).Id, new[] { "fra", "sto" });
            // Best takes the lowest median among Ok regions, so lowering sto's median below fra's
            // makes it the winner. ams is never chosen.
            regions[1].Median = 0.5; regions[2].Median = 0.2;
            Assert.Equal("sto", GamePing.Best(regions).Id);

            // the network test through the window keeps the game it started with
            SetCfg("net.count", "5");
            var f = new MainForm { licensed = true };
            try
            {
                f.Show();
                f.SelectGame(cs2);
                // The test starts for cs2, and the game is switched to dota2 after 500 ms while
                // the test is still running.
                f.StartNet("net");
                FormTests.Pump(500);
                f.SelectGame(GameDef.BuiltIn.Single(g => g.Id == "dota2"));
                // Waits up to 200 × 50 ms = 10 s for netBusy to clear.
                for (int i = 0; i < 200 && (bool)FormTests.Get(f, "netBusy"); i++) FormTests.Pump(50);
                var shown = (NetRun)FormTests.Get(f, "lastRun");
                // The finished run is still tagged cs2 and used the net.count of 5 set above.
                Assert.Equal(new[] { "cs2", "5" }, new[] { shown.GameId, shown.External.Sent.ToString() });
            }
            finally { FormTests.Quit(f); SetCfg("net.count", "40"); }
            Console.WriteLine("child ok");
        }
    }
}
