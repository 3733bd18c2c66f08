using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace EvraBex.Tests
{
    public class BoosterTests
    {
        static uint Ip(string s) { var b = IPAddress.Parse(s).GetAddressBytes(); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }

        /// <summary>The relay stand-in on loopback; relay.server points at it.</summary>
        static Process StartRelay(params string[] nodes)
        {
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Env.Root(), "stubs/relay/relay.py") + "\" " + string.Join(" ", nodes))
                { UseShellExecute = false, RedirectStandardOutput = true });
            var c = Config.Load();
            c.Set("relay.server", "http://127.0.0.1:" + p.StandardOutput.ReadLine());
            c.Save();
            return p;
        }

        [Fact]
        public void IsPublicAndMedian()
        {
            foreach (var a in new[] { "10.1.2.3", "172.16.0.1", "172.31.255.1", "192.168.1.1", "127.0.0.3", "169.254.1.1", "100.64.0.1", "224.0.0.251", "239.1.1.1", "255.255.255.255", "0.0.0.0" })
                Assert.False(Relay.IsPublic(IPAddress.Parse(a)), a);
            foreach (var a in new[] { "8.8.8.8", "172.15.0.1", "172.32.0.1", "100.128.0.1", "203.0.113.7", "223.255.255.1" })
                Assert.True(Relay.IsPublic(IPAddress.Parse(a)), a);
            Assert.False(Relay.IsPublic(IPAddress.IPv6Loopback));
            Assert.True(double.IsNaN(Relay.Median(new List<double>())));
            Assert.Equal(3, Relay.Median(new List<double> { 9, 1, 3 }));
            Assert.Equal(2.5, Relay.Median(new List<double> { 4, 1, 2, 3 }));
        }

        [Fact]
        public void LearnRanksPrunesAndLibraryRoundTrips()
        {
            var a = new BoostApp { Id = "a1", Name = "Игра", Exe = @"C:\g\game.exe", Kind = "game", GameId = "cs2", Procs = { "game" } };
            var seen = new List<NetWatch.Dest> {
                new NetWatch.Dest { Ip = Ip("203.0.113.5"), Bytes = 100, Packets = 1 },
                new NetWatch.Dest { Ip = Ip("203.0.113.9"), Bytes = 5000, Packets = 2 },
                new NetWatch.Dest { Ip = Ip("10.0.0.7"), Bytes = 1 << 20, Packets = 900 },
                new NetWatch.Dest { Ip = Ip("198.51.100.1"), Bytes = 0, Packets = 50 } };
            Assert.True(BoostLib.Learn(a, seen));
            Assert.False(BoostLib.Learn(a, seen));     // known subnets only: nothing new, totals not added up
            Assert.Equal(new[] { "198.51.100.0/24", "203.0.113.0/24" }, a.TopNets(5).ToArray());
            Assert.Equal(5000, a.Nets["203.0.113.0/24"].Bytes);
            Assert.Equal("203.0.113.5", a.Nets["203.0.113.0/24"].Sample);

            for (int i = 0; i < 450; i++) a.Nets["5." + i / 256 + "." + i % 256 + ".0/24"] = new BoostApp.Learned { Bytes = i, Sample = "s" + i, Last = DateTime.Now };
            BoostLib.Save(new List<BoostApp> { a });
            var b = BoostLib.Load().Single();
            Assert.Equal(new object[] { "a1", "Игра", @"C:\g\game.exe", "game", "cs2", "game" }, new object[] { b.Id, b.Name, b.Exe, b.Kind, b.GameId, b.Procs.Single() });
            Assert.Equal(400, b.Nets.Count);                         // only the top 400 are kept
            Assert.Equal(a.TopNets(400), b.TopNets(400));
            Assert.False(b.Nets.ContainsKey("5.0.51.0/24"));        // score 51, below the cut
            Assert.Equal(50, b.Nets["198.51.100.0/24"].Hits);
        }

        [Fact]
        public void NetWatchTurnsEventsIntoDestinationsAndLearnAllLearnsThem()
        {
            var me = Process.GetCurrentProcess();
            string file = Path.Combine(Env.TempDir("etw"), "conn.txt");
            File.WriteAllText(file, me.Id + " 203.0.113.20 443 udp\n" + me.Id + " 10.0.0.1 80 tcp\n" + me.Id + " 203.0.113.20 443 udp\n1 198.51.100.3 53 udp\n");
            Environment.SetEnvironmentVariable("EVRABEX_ETW_CONNECTIONS", file);
            var fresh = new List<uint>();
            NetWatch.OnNew = (pid, ip) => { lock (fresh) fresh.Add(ip); };
            NetWatch.Watch(new[] { me.Id });
            try
            {
                Assert.True(NetWatch.Start(), NetWatch.Error);
                for (int i = 0; i < 50 && NetWatch.Destinations(new[] { 1 }).Count == 0; i++) Thread.Sleep(100);
                var d = NetWatch.Destinations(new[] { me.Id }).OrderBy(x => x.Ip).ToList();
                Assert.Equal(new[] { Ip("10.0.0.1"), Ip("203.0.113.20") }, d.Select(x => x.Ip));
                Assert.Equal(new[] { false, true }, d.Select(x => x.Udp));
                Assert.Equal(2, d[1].Packets);
                Assert.Equal(443, d[1].Port);
                lock (fresh) Assert.Equal(new[] { Ip("203.0.113.20") }, fresh);   // public, watched pid only

                var app = new BoostApp { Id = "me", Exe = "none.exe", Procs = { me.ProcessName } };
                var apps = new List<BoostApp> { app };
                Assert.Same(apps, BoostLib.LearnAll(apps));
                Assert.Equal(new[] { "203.0.113.0/24" }, app.Nets.Keys);
                Assert.Empty(BoostLib.LearnAll(apps));
            }
            finally { NetWatch.Stop(); Environment.SetEnvironmentVariable("EVRABEX_ETW_CONNECTIONS", null); }
        }

        [Fact]
        public void TicketEchoAndProbeThroughRelayStandIn()
        {
            int port = Env.FreePort("127.0.0.3"), api = Env.FreePort("127.0.0.3");
            var relay = StartRelay("t1,Тест,DE,127.0.0.3," + port + "," + api);
            try
            {
                var tk = Relay.GetTicket(true);
                Assert.Null(tk.Error);
                Assert.Same(tk, Relay.LastTicket);
                Assert.Same(tk, Relay.GetTicket(false));
                var n = tk.Nodes.Single();
                Assert.Equal(new object[] { "t1", "Тест · DE", "127.0.0.3", port, api }, new object[] { n.Id, n.Title, n.Host, n.Port, n.Api });
                int lost;
                Assert.False(double.IsNaN(Relay.Echo(n, 3, out lost)));
                Assert.Equal(0, lost);
                string err;
                var ms = Relay.Probe(n, tk, new List<Relay.ProbeTarget> { new Relay.ProbeTarget { Ip = "127.0.0.1" }, new Relay.ProbeTarget { Ip = "192.0.2.1" } }, 2, out err);
                Assert.Null(err);
                Assert.False(double.IsNaN(ms[0]));
                Assert.True(double.IsNaN(ms[1]));                 // not on this machine: no reply
                Assert.Null(Relay.Probe(n, new Relay.Ticket { Token = "x" }, new List<Relay.ProbeTarget>(), 1, out err));
                Assert.Equal("пропуск не принят", err);
                Assert.True(double.IsNaN(Relay.Echo(new RelayNode { Host = "127.0.0.3", Api = Env.FreePort("127.0.0.3") }, 2, out lost)));
                Assert.Equal(2, lost);
            }
            finally { relay.Kill(); }
            relay = StartRelay();
            try
            {
                Assert.Equal("no_nodes", Relay.GetTicket(true).Code);
                Assert.Empty(Relay.LastTicket.Nodes);
            }
            finally { relay.Kill(); }
            var c = Config.Load(); c.Set("relay.server", ""); c.Save();
            Assert.StartsWith("Сервис узлов недоступен", Relay.GetTicket(false).Error);   // an error ticket is not reused
        }

        [Fact]
        public void TunnelUpRoutesAndDownThroughStandIns()
        {
            int port = Env.FreePort("127.0.0.4"), api = Env.FreePort("127.0.0.4");
            var relay = StartRelay("t2,Узел,NL,127.0.0.4," + port + "," + api);
            try
            {
                var tk = Relay.GetTicket(true);
                string err;
                Assert.True(Relay.Up(tk.Nodes[0], tk, new List<string> { "203.0.113.0/24", "203.0.113.0/24", "198.51.100.7/32" }, out err), err);
                Assert.Same(tk.Nodes[0], Relay.UpNode);
                Assert.StartsWith("10.77.0.", Relay.UpAddress);
                Assert.True(Relay.IsRunning());
                var s = Relay.GetStats();
                Assert.True(s.Ok);
                Assert.True(s.Tx > 0 && s.Rx > 0);
                Assert.Equal(2, Relay.RoutedCount);
                Relay.AddPrefixes(new List<string> { "192.0.2.0/24", "203.0.113.0/24" });
                Assert.True(Relay.GetStats().Tx > s.Tx);
                Assert.Equal(3, Relay.RoutedCount);
                Relay.Down();
                Assert.False(Relay.IsInstalled());
                Assert.Null(Relay.UpNode);
                Assert.Equal(0, Relay.GetStats().Rx);
            }
            finally { relay.Kill(); if (Relay.IsInstalled()) Relay.Down(); }
        }

        [Fact]
        public void StartDuringRouteCheckConnectsAndStopTakesTunnelDown()
        {
            int port = Env.FreePort("127.0.0.6"), api = Env.FreePort("127.0.0.6");
            var relay = StartRelay("t3,Узел,FI,127.0.0.6," + port + "," + api);
            Relay.GetTicket(true);                                 // not an earlier test's ticket
            var c = Config.Load();
            foreach (var kv in new[] { "relay.slots=w1||", "relay.slotson=1|0|0", "relay.mode=manual", "relay.node=t3" }) c.Set(kv.Split('=')[0], kv.Split('=')[1]);
            c.Save();
            var a = new BoostApp { Id = "w1", Name = "Игра", Exe = "/usr/bin/sleep", Kind = "game", Procs = { "sleep" } };
            a.Nets["127.0.0.0/24"] = new BoostApp.Learned { Hits = 1, Sample = "127.0.0.1", Last = DateTime.Now };   // the route check's target
            BoostLib.Save(new List<BoostApp> { a });
            var game = Process.Start("sleep", "60");
            var f = FormTests.Open();
            Func<string, string> until = s => { for (int i = 0; i < 300 && (string)FormTests.Get(f, "bState") != s; i++) FormTests.Pump(100); return (string)FormTests.Get(f, "bState"); };
            try
            {
                f.Go("booster");
                FormTests.Pump(300);
                FormTests.Call(f, "StartRouteCheck", new object[] { null });   // «Проверить»…
                FormTests.Click(f, "rl:go");                                    // …and Start while it runs
                Assert.Equal("on", until("on"));
                Assert.Equal("t3", Relay.UpNode.Id);
                Assert.Contains("127.0.0.1/32", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".evrabex-tunnel", "evrabex.json")));
                var run = (Dictionary<string, bool>)FormTests.Get(f, "bRunning");   // the learn round marks the running app
                for (int i = 0; i < 100 && !run.ContainsKey("w1"); i++) { FormTests.Pump(100); run = (Dictionary<string, bool>)FormTests.Get(f, "bRunning"); }
                Assert.True(run["w1"]);
                FormTests.Click(f, "rl:go");
                Assert.Equal("off", until("off"));
                Assert.False(Relay.IsInstalled());
            }
            finally { FormTests.Quit(f); relay.Kill(); game.Kill(); if (Relay.IsInstalled()) Relay.Down(); }
        }
    }
}
