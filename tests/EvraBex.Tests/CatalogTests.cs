/*
 * These tests apply Catalog and Journal tweaks against the real registry and against the external
 * programs the tweaks start, which keep their state in a temp folder named by EVRABEX_STUB_STATE.
 * Each test applies a tweak through Journal, checks what the tweak reads back, then restores it
 * and checks that the original returns. Journal's stored entries and Journal.Extra are shared by
 * every test, so a test ends by restoring what it applied. Private static fields are set by
 * reflection to force the elevation and build checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace EvraBex.Tests
{
    /// <summary>The journal's rules and the catalog's tweaks through the stand-ins in stubs/bin (on PATH in tests/run).</summary>
    public class CatalogTests
    {
        /// <summary>
        /// Gives each test a fresh state folder, so files such as services.json left by an earlier
        /// test are not seen. The power plan cache is reset so nothing read against the previous
        /// folder carries over.
        /// </summary>
        static string Stubs()
        {
            var d = Env.TempDir("stub");
            Environment.SetEnvironmentVariable("EVRABEX_STUB_STATE", d);   // the stand-ins started from here inherit it
            PowerPlanTweak.ResetCache();
            return d;
        }
        /// <summary>
        /// Any earlier tweak with the same id is removed first, so a rerun leaves exactly one entry
        /// and Journal resolves the id to this instance.
        /// </summary>
        static T Add<T>(T t) where T : Tweak { Journal.Extra.RemoveAll(x => x.Id == t.Id); Journal.Extra.Add(t); return t; }
        /// <summary>
        /// Writes a private static int by reflection. After a change the tests write -1, and the
        /// value is then taken afresh, as the two build-number steps below show.
        /// </summary>
        static void Field(Type t, string name, int v) { t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v); }
        /// <summary>
        /// The restore's Outcome text becomes the assertion message, so a failed restore says why.
        /// </summary>
        static void Restored(string id) { var r = Journal.Restore(id); Assert.True(r.Restored, r.Outcome); }
        /// <summary>
        /// Single throws when the id is missing or occurs twice, so a renamed catalog entry fails
        /// here.
        /// </summary>
        static Tweak Cat(string id) { return Catalog.All.Single(t => t.Id == id); }

        /// <summary>
        /// Write ignores the Target value, so an apply never reads back "b". With Locked set,
        /// writing the old value back throws.
        /// </summary>
        class Stuck : Tweak   // Windows accepts the write but the value stays
        {
            public string V = "a"; public bool Locked;
            public override string Read() => V;
            public override string Target => "b";
            public override void Write(string value) { if (value == Target) return; if (Locked) throw new IOException("занято"); V = value; }
        }

        [Fact]
        public void JournalRefusesRollsBackAndSkipsUserChange()
        {
            const string key = @"Software\EvraBexTest\Catalog";
            // The value starts at 5, which the journal must record as the original.
            using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("V", 5, RegistryValueKind.DWord);
            var t = Add(new RegTweak("test.gate", "system", "Т", "").Add(Registry.CurrentUser, key, "V", "1", RegistryValueKind.DWord));
            // A Gate that returns text blocks the apply, and Apply returns that text unchanged.
            t.Gate = () => "нет на этом ПК";
            Assert.Equal("нет на этом ПК", Journal.Apply(t));
            t.Gate = null;
            t.NeedsAdmin = true;
            // Setting elevated to 0 makes the admin check fail. The finally block puts back -1 so
            // later tests check again.
            Field(typeof(FrameCapture), "elevated", 0);
            try { Assert.Equal("нужны права администратора", Journal.Apply(t)); }
            finally { Field(typeof(FrameCapture), "elevated", -1); }
            // Neither refusal leaves an entry in the journal.
            Assert.False(Journal.IsApplied("test.gate"));

            var s = Add(new Stuck { Id = "test.stuck" });
            // Apply writes "b", reads back "a", writes the original back and reports the failure.
            Assert.Equal("значение не применилось", Journal.Apply(s));
            Assert.Equal("a", s.V);
            Assert.False(Journal.IsApplied("test.stuck"));
            // the old value can't be put back either: its entry stays for a later restore
            s.Locked = true;
            Assert.Equal("значение не применилось", Journal.Apply(s));
            Assert.Equal("a", Journal.Load().Single(e => e.Id == "test.stuck").Original);
            // Unlocked again so this restore can write "a" and drop the entry.
            s.Locked = false; Journal.Restore("test.stuck");

            t.NeedsAdmin = false;
            Assert.Null(Journal.Apply(t));
            // The DWORD 5 is recorded as its text "5".
            Assert.Equal("5", Journal.Load().Single(e => e.Id == "test.gate").Original);
            // The value is changed after the apply. The current 7 no longer equals the target 1,
            // so the restore leaves it alone, reports SkippedUserChange and still drops the entry.
            using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("V", 7, RegistryValueKind.DWord);
            var r = Journal.Restore("test.gate");
            Assert.True(r.SkippedUserChange);
            Assert.Equal("7", t.Read());
            Assert.False(Journal.IsApplied("test.gate"));
        }

        [Fact]
        public void PowerSettingsAndSchemesThroughPowercfg()
        {
            // The setting values used here come from the powercfg program's state in the new
            // folder: parking starts at 10.
            Stubs();
            var park = Cat("cpu.parking");
            Assert.Equal("10", park.Read());
            Assert.Null(Journal.Apply(park));
            Assert.Equal("100", park.Read());
            Assert.Equal("100 % ядер активны", park.Describe(park.Read()));
            // A setting name the powercfg program doesn't know makes the tweak unavailable.
            Assert.NotNull(new PowerSettingTweak("test.hidden", "power", "Т", "", "SUB_PROCESSOR", "NOSUCH", 1, null).Unavailable);

            Tweak high = Cat("power.high"), ult = Cat("power.ultimate");
            // Both scheme tweaks read the active scheme, so either one's Describe names it.
            Assert.Equal("Balanced", high.Describe(high.Read()));
            Assert.Null(Journal.Apply(high));
            Assert.Null(Journal.Apply(ult));
            Assert.Equal("Ultimate Performance", high.Describe(high.Read()));
            // RestoreAll returns results for every entry, so only this test's ids are checked.
            Assert.All(Journal.RestoreAll().Where(r => r.Id.StartsWith("power.") || r.Id == "cpu.parking"), r => Assert.True(r.Restored, r.Outcome));
            // After both scheme restores, Balanced, which was active before either apply, is
            // active again.
            Assert.Equal("Balanced", high.Describe(high.Read()));
            Assert.Equal("10", park.Read());
        }

        [Fact]
        public void ServiceBcdAndTcpThroughTheirPrograms()
        {
            string st = Stubs();
            var none = new ServiceTweak("test.nosvc", "system", "EvraBexNoSuchSvc", "Т", "");
            // A service with no registry entry makes the tweak unavailable with this text.
            Assert.Equal("Службы нет на этом ПК", none.Unavailable);
            // SysMain's Start is set to 2 under HKLM, and the tweak records that as its original.
            using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\SysMain")) k.SetValue("Start", 2, RegistryValueKind.DWord);
            var svc = Cat("sys.sysmain");
            Assert.Null(Journal.Apply(svc));
            // The stop goes through the service program, which records service states in
            // services.json in the state folder.
            Assert.Contains("\"sysmain\": \"STOPPED\"", File.ReadAllText(Path.Combine(st, "services.json")));
            Restored("sys.sysmain");
            // Read returns the Start value, so the restore put back 2 and started the service
            // again.
            Assert.Equal("2", svc.Read());
            Assert.Contains("\"sysmain\": \"RUNNING\"", File.ReadAllText(Path.Combine(st, "services.json")));

            // The bcdedit call only runs elevated, and the process must run as root to count as
            // elevated.
            Assert.True(FrameCapture.Elevated(), "bcdedit needs root");
            var bcd = Cat("cpu.bcd");
            // Both boot settings start absent, shown as ∅.
            Assert.Equal("∅|∅", bcd.Read());
            Assert.Null(Journal.Apply(bcd));
            Assert.Equal("Yes|Enhanced", bcd.Read());
            Restored("cpu.bcd");
            Assert.Equal("∅|∅", bcd.Read());

            var tcp = Cat("net.autotune");
            // Autotuning is set to Disabled first, so the original differs from the target Normal
            // and the restore has something to put back.
            tcp.Write("Disabled");
            Assert.Null(Journal.Apply(tcp));
            Assert.Equal("Normal", tcp.Read());
            Restored("net.autotune");
            Assert.Equal("Disabled", tcp.Read());
        }

        [Fact]
        public void GameBoundTweaksKeepTheirTarget()
        {
            // A real file is needed because the tweaks are bound to the selected game's exe path.
            var exe = Path.Combine(Env.TempDir("game"), "game.exe");
            File.WriteAllText(exe, "");
            try
            {
                var ifeo = Cat("cpu.ifeo");
                var gpu = Cat("fps.gpupref");
                // With no game selected, both game-bound tweaks are unavailable.
                GameBind.Game = () => null;
                Assert.Equal("Сначала выберите игру", ifeo.Unavailable);
                Assert.Equal("Сначала выберите игру", gpu.Unavailable);
                GameBind.Game = () => new GameDef { Id = "test", Exe = "game.exe", Path = exe };
                Assert.Null(Journal.Apply(ifeo));
                Assert.Null(Journal.Apply(gpu));
                // The read joins the exe path written to and the DirectX preference string.
                Assert.Equal(exe + "|GpuPreference=2;", gpu.Read());
                // another game picked: the tweaks still read the exe that was written
                GameBind.Game = () => new GameDef { Id = "other", Exe = "other.exe", Path = "" };
                Assert.Equal("game.exe:3", ifeo.Read());
                Assert.Equal(exe + "|GpuPreference=2;", gpu.Read());
                GameBind.Game = () => new GameDef { Id = "test", Exe = "game.exe", Path = exe };
                Restored("cpu.ifeo");
                Restored("fps.gpupref");
                // The restore deletes the IFEO subkey for game.exe instead of leaving it empty.
                Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\game.exe"));
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences")) Assert.Null(k.GetValue(exe));
            }
            finally { GameBind.Game = () => null; }
        }

        [Fact]
        public void DxFlagAddedBesideOtherFlagsOnWindows11Only()
        {
            var dx = Cat("fps.dxflip");
            // Build 19045 is below Windows 11. Writing -1 to build makes Catalog read the number
            // again.
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) k.SetValue("CurrentBuildNumber", "19045");
            Field(typeof(Catalog), "build", -1);
            Assert.Equal("Только для Windows 11", dx.Unavailable);
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) k.SetValue("CurrentBuildNumber", "22631");
            Field(typeof(Catalog), "build", -1);
            // Other flags already exist in the value, and the apply must keep them.
            dx.Write("VRROptimizeEnable=1;SwapEffectUpgradeEnable=0;");
            Assert.Null(Journal.Apply(dx));
            // Only SwapEffectUpgradeEnable changes from 0 to 1, and VRROptimizeEnable=1 stays in
            // place.
            Assert.Equal("VRROptimizeEnable=1;SwapEffectUpgradeEnable=1;", dx.Read());
            Restored("fps.dxflip");
            // The restore brings back the whole earlier string, not just one flag.
            Assert.Equal("VRROptimizeEnable=1;SwapEffectUpgradeEnable=0;", dx.Read());
        }

        [Fact]
        public void CrashedSessionFoundByItsLock()
        {
            // Ends any session left open by earlier tests, so the first BeginSession sees no lock.
            Journal.EndSession();
            Journal.BeginSession();
            Assert.False(Journal.PreviousSessionCrashed);
            Journal.BeginSession();   // the last run never reached EndSession
            Assert.True(Journal.PreviousSessionCrashed);
            Journal.EndSession();
            Journal.BeginSession();
            Assert.False(Journal.PreviousSessionCrashed);
            Journal.EndSession();
        }

        [Fact]
        public void CatalogIdsAndQuickActions()
        {
            string st = Stubs();
            // Ids must be unique, because Journal finds tweaks by id.
            Assert.Equal(Catalog.All.Count, Catalog.All.Select(t => t.Id).Distinct().Count());
            Assert.All(Catalog.All, t => Assert.Contains(t.Section, Catalog.Sections));
            // The distinct sections of the quick actions, sorted, must be exactly these three.
            Assert.Equal(new[] { "home", "ping", "system" }, Catalog.Actions.Select(a => a.Section).Distinct().OrderBy(x => x));
            string Act(string id) { return Catalog.Actions.Single(a => a.Id == id).Run(); }
            Assert.Equal("Кэш DNS очищен", Act("net.dns"));
            Assert.Equal("Сеть сброшена — перезагрузите ПК", Act("net.reset"));
            // The netsh program writes one line per call, and the two network actions must leave
            // exactly two lines.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(st, "netsh.log")).Length);
            Assert.Equal("Точка восстановления создана", Act("home.restorepoint"));
            // The last restore point line ends with a tab and the name EvraBex.
            Assert.EndsWith("\tEvraBex", File.ReadAllText(Path.Combine(st, "restorepoints.txt")).TrimEnd());
            Act("home.rstrui");
            // The restore UI is started without waiting for it, so its log is polled for up to 50
            // × 100 ms = 5 s.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(st, "rstrui.log")); i++) System.Threading.Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(st, "rstrui.log")));
        }
    }
}
