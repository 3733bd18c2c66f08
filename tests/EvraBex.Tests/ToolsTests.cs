/*
 * Exercises the RAM cleaner, DNS measuring and switching, and frame-time capture through MainForm
 * and their static helpers, using scripts and executables under stubs/. WithGame runs a uniquely
 * named copy of sleep as the cs2 game and waits until the window sees its pid. WithDns starts the
 * DNS script on a random 127.0.N block and sets EVRABEX_DNS to that block, restoring the old value
 * afterwards. Frame analysis gets CSV text built by Csv; captures run the executable set in
 * fps.presentmon, with frame times taken from the PRESENTMON_FRAMES file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static EvraBex.Tests.FormTests;

namespace EvraBex.Tests
{
    /// <summary>RAM cleaner, DNS optimiser and frame measurement, with the stand-ins in stubs/.</summary>
    public class ToolsTests
    {
        static void Until(Func<bool> done, int ms = 15000)
        {
            // Pumps messages every 5 ms until done() holds or ms (15 s by default) has passed,
            // then asserts done() once more.
            for (var t = DateTime.Now; !done() && (DateTime.Now - t).TotalMilliseconds < ms; Thread.Sleep(5)) Application.DoEvents();
            Assert.True(done());
        }

        /// <summary>The window, licensed, with cs2 chosen and its process running under a name of this run's own
        /// (a parallel run's game is not taken for it).</summary>
        static void WithGame(Action<MainForm, Process> body)
        {
            string name = "cs2" + Guid.NewGuid().ToString("N").Substring(0, 8), exe = Path.Combine(Env.TempDir("game"), name);
            File.Copy("/bin/sleep", exe);
            using (var game = Start(exe, "60"))
            {
                var f = Open();
                // The definition keeps the cs2 Id but uses the unique process name, so only this
                // run's process counts as the game.
                f.game = new GameDef { Id = "cs2", Name = "Counter-Strike 2", ProcessName = name, Logo = "logo_cs2.png" };
                Until(() => { f.PollGameNow(); return (int)Get(f, "gamePid") == game.Id; });
                try { body(f, game); }
                finally
                {
                    Quit(f);
                    // The body may already have killed the game, so Kill is called only while it
                    // is still running.
                    if (!game.HasExited) game.Kill();
                    game.WaitForExit();
                }
            }
        }

        static string Stub(string rel)
        {
            // Walks up from the base directory to the first one holding stubs/rel, and throws
            // FileNotFoundException if none does.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", rel))) return Path.Combine(d.FullName, "stubs", rel);
            throw new FileNotFoundException(rel);
        }

        static Process Start(string exe, string args, bool stdout = false)
        {
            return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = stdout });
        }

        /// <summary>The resolver stand-in on 127.0.N.x:53, N random, another N where a parallel run holds it; EVRABEX_DNS points there.</summary>
        static void WithDns(string listen, Action<string> body)
        {
            string hosts = Path.Combine(Env.TempDir("dns"), "hosts"), was = Environment.GetEnvironmentVariable("EVRABEX_DNS");
            var rnd = new Random();
            for (int i = 0; ; i++)
            {
                // N is drawn from 2 to 249.
                string lo = "127.0." + rnd.Next(2, 250) + ".";
                // Each "@" becomes the chosen prefix, so "@1" is host 1 of the block. The number
                // after each address is the reply delay in ms, as the ranking test shows with 150.
                // The last line maps the listed names to one address.
                File.WriteAllText(hosts, listen.Replace("@", lo) + "203.0.113.1 epicgames.com steampowered.com google.com discord.com\n");
                using (var dns = Start(Stub("dns/dns.py"), hosts, true))
                {
                    // Any first line other than "ready" means the block is taken, and another N is
                    // tried. The sixth failure, at i = 5, fails the test.
                    if (dns.StandardOutput.ReadLine() != "ready") { Assert.True(i < 5, "no free 127.0.N for the DNS stand-in"); continue; }
                    // The variable gets the prefix without its trailing dot, for example
                    // "127.0.N".
                    Environment.SetEnvironmentVariable("EVRABEX_DNS", lo.TrimEnd('.'));
                    try { body(lo); return; }
                    finally { dns.Kill(); Environment.SetEnvironmentVariable("EVRABEX_DNS", was); }
                }
            }
        }

        static string Csv(IEnumerable<double> frames, string col = "FrameTime")
        {
            // Store.Inv formats the values with a dot decimal separator. Every row names the same
            // application and pid.
            return "Application,ProcessID," + col + "\n" + string.Join("\n", frames.Select(f => "game.exe,42," + f.ToString(Store.Inv)));
        }

        [Fact]
        public void RamPageCleansAutoCleansAndKeepsExclusions()
        {
            WithGame((f, game) =>
            {
                f.Go("ram");
                Click(f, "ram:clean");
                Until(() => !(bool)Get(f, "ramBusy"));
                var last = (Ram.Result)Get(f, "ramLast");
                Assert.True(last.Trimmed > 0);
                Assert.StartsWith("Очистка ОЗУ: ", (string)Get(f, "toastText"));

                Click(f, "ram:auto");                    // on, when the game starts
                Assert.True(Config.Load().GetBool("ram.auto"));
                // A previous pid of 0 makes RamTick treat the running game as newly started, which
                // triggers the automatic clean.
                Set(f, "ramPrevPid", 0);
                Call(f, "RamTick");
                Until(() => !(bool)Get(f, "ramBusy"));
                Assert.StartsWith("Автоочистка ОЗУ: ", (string)Get(f, "toastText"));
                Click(f, "ram:w2");
                Assert.Equal("low", Config.Load().Get("ram.when", ""));

                // The list is trimmed, lower-cased and de-duplicated: "Discord", " obs64 ",
                // "Discord" become discord and obs64, and RamKeep adds the game's process name at
                // the end.
                Call(f, "RamWhiteSet", new List<string> { "Discord", " obs64 ", "Discord" });
                Assert.Equal(new[] { "discord", "obs64", f.game.ProcessName }, ((HashSet<string>)Call(f, "RamKeep")).ToArray());
                // Removing Discord through its zone leaves only obs64 in ram.white.
                Click(f, "ramx:Discord");
                Assert.Equal("obs64", Config.Load().Get("ram.white", ""));
            });
        }

        [Fact]
        public void RamCleanSkipsProtectedAndKeptProcesses()
        {
            ulong total, avail; uint load;
            Assert.True(Ram.Status(out total, out avail, out load));
            Assert.True(total > 0 && avail <= total && load <= 100);
            // Every other name is on the keep list, so processes that come and go meanwhile don't count.
            string dir = Env.TempDir("ram");
            // One name unique to this run and one named csrss. Only one process is expected to be
            // trimmed, so the csrss copy must be skipped.
            var names = new[] { "trim" + Guid.NewGuid().ToString("N").Substring(0, 8), "csrss" };
            var procs = names.Select(n =>
            {
                File.Copy("/bin/sleep", Path.Combine(dir, n));
                return Start(Path.Combine(dir, n), "30");
            }).ToList();
            // Waits until both processes report the names they were copied under.
            Until(() => procs.Select(p => Process.GetProcessById(p.Id).ProcessName).SequenceEqual(names));   // started under their names
            // AllBut re-implements ICollection<string>, so Contains calls made through that
            // interface reach its inverted Contains, and every name except these two counts as
            // kept.
            try { Assert.Equal(1, Ram.Clean(new AllBut(names)).Trimmed); }
            finally { foreach (var p in procs) p.Kill(); }
        }

        /// <summary>A keep list that holds every name but its own items.</summary>
        class AllBut : List<string>, ICollection<string> { public AllBut(string[] n) : base(n) { } public new bool Contains(string n) { return !base.Contains(n); } }

        [Fact]
        public void DnsPageMeasuresSwitchesThroughTheJournalAndUndoes()
        {
            // Seven listeners: host 1 answers in 2 ms, host 3 in 20 ms, the rest in 30 ms.
            WithDns("listen @1 2\nlisten @3 20\nlisten @5 30\nlisten @7 30\nlisten @9 30\nlisten @11 30\nlisten @13 30\n", lo => WithGame((f, game) =>
            {
                var t = DnsTweak.Instance;
                string before = t.Read();
                f.Go("dns");
                Click(f, "dns:test");
                Until(() => !(bool)Get(f, "dnsBusy"));
                Assert.All((List<DnsServer>)Get(f, "dnsList"), s => Assert.True(s.Ok));
                Click(f, "dns:use:Cloudflare");
                Until(() => !f.tweakBusy.Contains(t.Id));
                Assert.Equal("DNS: теперь Cloudflare (" + lo + "1). Прежние серверы сохранены в журнале", (string)Get(f, "toastText"));
                // The journal's Original holds the servers in place before the switch, which is
                // what the undo restores.
                Assert.Equal(before, Journal.Load().Single(e => e.Id == t.Id).Original);
                Click(f, "dns:test");                       // drawn again: the current servers are read anew
                // The current servers are read on the click itself, before the measurement
                // finishes: hosts 1 and 2 of the block.
                Assert.Equal(lo + "1, " + lo + "2", (string)Get(f, "dnsCurText"));
                Until(() => !(bool)Get(f, "dnsBusy"));
                Assert.Equal("Cloudflare · " + lo + "1, " + lo + "2", t.Describe(t.Read()));

                Click(f, "dns:back");
                Until(() => !f.tweakBusy.Contains(t.Id));
                Assert.False(Journal.IsApplied(t.Id));
                Assert.Equal(before, t.Read());
            }));
        }

        [Fact]
        public void DnsMeasureRanksAnsweredSlowAndSilentResolvers()
        {
            // Cloudflare .1 fast, Google .3 slow, Quad9 .5 silent, the rest .7–.13 in between
            WithDns("listen @1 2\nlisten @3 150\nlisten @7 40\nlisten @9 40\nlisten @11 40\nlisten @13 40\n", lo =>
            {
                // Providers take their addresses from EVRABEX_DNS. The provider whose primary is
                // host 5 has no listener here.
                var list = DnsProbe.Providers();
                Assert.Equal(lo + "5", list.Single(s => s.Name == "Quad9").Primary);
                DnsProbe.Measure(list);
                var rank = list.OrderBy(s => s.Ok ? s.Ms : 99999).ToList();
                Assert.Equal("Cloudflare", rank[0].Name);
                Assert.Equal("Google", rank[5].Name);
                Assert.True(rank[5].Ms >= 150 && rank[5].Fails == 0);
                Assert.Equal("Quad9", rank[6].Name);
                Assert.False(rank[6].Ok);
                // The silent resolver is not Ok and has Fails equal to 10.
                Assert.Equal(10, rank[6].Fails);
            });
        }

        [Fact]
        public void FrameCardRunsAAndBThroughPresentMonAndKeepsThem()
        {
            string frames = Path.Combine(Env.TempDir("pm"), "frames.txt");
            // 60 frames of 10 ms and 10 of 25 ms.
            File.WriteAllText(frames, string.Join("\n", Enumerable.Repeat("10", 60).Concat(Enumerable.Repeat("25", 10))));
            Environment.SetEnvironmentVariable("PRESENTMON_FRAMES", frames);
            var c = Config.Load(); c.Set("fps.presentmon", Stub("presentmon/PresentMon.exe")); c.Save();
            // fps.tsv is deleted so LoadAll sees only the A and B runs of this test.
            File.Delete(Store.P("fps.tsv"));
            WithGame((f, game) =>
            {
                f.Go("fps");
                // Capture length in seconds, shortened to 1.
                f.fpsSeconds = 1;
                Click(f, "fps:a");
                Until(() => !(bool)Get(f, "fpsBusy"));
                Click(f, "fps:b");
                Until(() => !(bool)Get(f, "fpsBusy"));
                var a = (FpsRun)Get(f, "fpsA");
                // 600 + 250 = 850 ms over 70 frames is about 12.14 ms per frame, about 82.4 fps.
                // The worst 5 % are all 25 ms, so P95 is 25, and the 1 % low is 1000 / 25 = 40.
                Assert.Equal(70, a.Frames);
                Assert.Equal(1000 / (850 / 70.0), a.AvgFps, 6);
                Assert.Equal(25, a.P95Ms);
                Assert.Equal(40, a.Low1Fps, 6);
                Assert.Equal("PresentMon ?.x · pid " + game.Id, a.Source);
                Assert.Equal(new[] { "cs2 A", "cs2 B" }, FpsRun.LoadAll().Select(r => r.GameId + " " + r.Label));
                Assert.Null(FrameCapture.CanCompare(a, (FpsRun)Get(f, "fpsB")));
                Click(f, "fps:more");
                Assert.Equal("Замер кадров", ((MainForm.Dialog)Get(f, "dlg")).Title);

                // The game is killed so the capture fails on a missing pid. The tool's own error
                // text is passed through in err, and the capture's temp files must be gone.
                game.Kill(); game.WaitForExit();
                string err;
                Assert.Null(FrameCapture.Capture(FrameCapture.Locate(), game.Id, 1, () => false, out err));
                Assert.Equal("PresentMon не записал данные: error: process " + game.Id + " not found", err);
                Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "evrabex_pm_" + game.Id + "_*"));
            });
        }

        [Fact]
        public void FrameFiguresAndVerdicts()
        {
            // 180 × 10 ms, 16 × 20 ms, 4 × 50 ms and four rows that must be dropped
            var frames = Enumerable.Repeat(10.0, 180).Concat(Enumerable.Repeat(20.0, 16)).Concat(Enumerable.Repeat(50.0, 4));
            string err;
            // The rows with 0, 5000, "abc" and the truncated row are dropped, leaving 200 frames.
            // (1800 + 320 + 200) / 200 = 11.6 ms gives about 86.2 fps. The worst 5 %, 10 frames,
            // reach down into the 20 ms ones, giving P95 20. The worst 1 %, 2 frames of 50 ms,
            // gives 1000 / 50 = 20.
            var r = FrameCapture.Analyze((Csv(frames) + "\ngame.exe,42,0\ngame.exe,42,5000\ngame.exe,42,abc\ngame.exe").Split('\n'), out err);
            Assert.Null(err);
            Assert.Equal(200, r.Frames);
            Assert.Equal(1000 / 11.6, r.AvgFps, 6);
            Assert.Equal(20, r.P95Ms);
            Assert.Equal(20, r.Low1Fps, 6);
            // The second column name is accepted, and the one used is reported in Column.
            Assert.Equal("MsBetweenPresents", FrameCapture.Analyze(Csv(frames, "MsBetweenPresents").Split('\n'), out err).Column);
            Assert.Null(FrameCapture.Analyze(Csv(frames, "Frame").Split('\n'), out err));
            Assert.Equal("В CSV нет столбца FrameTime/MsBetweenPresents", err);
            // 29 frames are too few and give null with a message.
            Assert.Null(FrameCapture.Analyze(Csv(Enumerable.Repeat(10.0, 29)).Split('\n'), out err));
            Assert.Equal("Слишком мало кадров (29) для расчёта", err);

            Func<double, double, int, string, FpsRun> run = (fps, p95, s, game) => new FpsRun { AvgFps = fps, P95Ms = p95, Seconds = s, GameId = game };
            var a = run(100, 10, 30, "cs2");
            // Against 100 fps and 10 ms: +4 % fps counts as better, but −1.5 % as same; P95 up 4 %
            // counts as same, but up 6 % as worse.
            Assert.Equal(new[] { "better", "same" }, FrameCapture.Compare(a, run(104, 10.4, 30, "cs2")).Select(d => d.Verdict));
            Assert.Equal(new[] { "same", "worse" }, FrameCapture.Compare(a, run(98.5, 10.6, 30, "cs2")).Select(d => d.Verdict));
            Assert.Equal(new[] { "worse", "better" }, FrameCapture.Compare(a, run(90, 9, 30, "cs2")).Select(d => d.Verdict));
            // A large change alone doesn't block comparison; a different game or a different
            // number of seconds does.
            Assert.Null(FrameCapture.CanCompare(a, run(90, 9, 30, "cs2")));
            Assert.Equal("Прогоны сделаны в разных играх.", FrameCapture.CanCompare(a, run(90, 9, 30, "dota2")));
            Assert.Equal("Разная длительность прогонов (30 и 20 с).", FrameCapture.CanCompare(a, run(90, 9, 20, "cs2")));
        }
    }
}
