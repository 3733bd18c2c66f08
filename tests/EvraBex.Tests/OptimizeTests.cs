/*
 * Drives MainForm's optimisation features through its clickable zones: home tiles, a section's
 * apply-all, restore-all, the crash banner, and the restore that follows the game's exit. It also
 * checks Journal on its own under a game switch and under concurrent reads. Zones are read by
 * rendering into a scratch bitmap and listing lastHits; clicks go through the FormTests helpers by
 * zone id. Each test first calls Journal.RestoreAll, so entries left by other runs don't change
 * the counts, and waits with Until on the busy flags before reading the toast.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static EvraBex.Tests.FormTests;

namespace EvraBex.Tests
{
    /// <summary>Home page, apply / restore all, the banner and the restore after the game, through the window.</summary>
    public class OptimizeTests
    {
        /// <summary>
        /// Polls for up to 600 × 50 ms = 30 s while pumping messages, then asserts once more, with
        /// what as the message.
        /// </summary>
        static void Until(Func<bool> ok, string what) { for (int i = 0; i < 600 && !ok(); i++) Pump(50); Assert.True(ok(), what); }

        static string[] Zones(MainForm f)
        {
            // Rendering the current page refills lastHits, whose Id values are the zone names that
            // Click accepts.
            using (var b = new Bitmap(8, 8)) using (var g = Graphics.FromImage(b)) f.Render(g);
            return ((IList)Get(f, "lastHits")).Cast<object>().Select(h => (string)Get(h, "Id")).ToArray();
        }
        static MainForm Open(GameDef game)
        {
            // Each window gets a fresh EVRABEX_STUB_STATE directory, and the power-plan cache is
            // reset so no value cached by an earlier window carries over.
            Environment.SetEnvironmentVariable("EVRABEX_STUB_STATE", Env.TempDir("stub"));
            PowerPlanTweak.ResetCache();
            var f = new MainForm { licensed = true };
            f.Show();
            f.SelectGame(game);
            // Opening waits until the initial tweak read is finished, so later busy checks start
            // from idle.
            Until(() => !(bool)Get(f, "tweaksBusy"), "tweaks read");
            return f;
        }
        static string Toast(MainForm f) { return (string)Get(f, "toastText"); }
        static int Rec(MainForm f, string sec) { return ((IList)Call(f, "Recommended", sec)).Count; }
        static bool Idle(MainForm f) { return !(bool)Get(f, "applyBusy") && !(bool)Get(f, "restoreBusy") && !(bool)Get(f, "tweaksBusy"); }

        // a custom game: a copy of sleep under its own name, so no other run's process counts as it
        static GameDef Game() { var p = Path.Combine(Env.TempDir("game"), "evrabexgame"); File.Copy("/bin/sleep", p); return GameDef.FromExe(p); }

        [Fact]
        public void HomeTilesSectionApplyAllAndRestoreAll()
        {
            Journal.RestoreAll();
            var f = Open(Game());
            try
            {
                f.Go("home");
                Assert.All(new[] { "home:c1", "home:c3", "home:all", "home:rp", "gamebtn" }, z => Assert.Contains(z, Zones(f)));
                Assert.DoesNotContain("home:c2", Zones(f));
                Assert.DoesNotContain("home:back", Zones(f));           // nothing to give back yet
                Click(f, "home:c3"); Assert.Equal("fps", f.page);
                f.Go("home"); Click(f, "home:c1"); Assert.Equal("booster", f.page);
                f.Go("home");
                Click(f, "home:rp");
                // The restore-point action is finished once actionBusy returns to null.
                Until(() => Get(f, "actionBusy") == null, "restore point");
                Assert.Equal("Точка восстановления создана", Toast(f));

                // the section button applies the section's recommended set; home gives everything back
                f.Go("input");
                // n is the size of the recommended set before applying. Apply-all must journal
                // exactly n entries, restore-all must empty the journal, and the recommended count
                // must be n again afterwards.
                int n = Rec(f, "input");
                Assert.True(n >= 3, "offered: " + n);
                Click(f, "cat:all");
                Until(() => Idle(f) && Toast(f).StartsWith("Применено"), "apply all");
                Assert.Equal("Применено: " + n, Toast(f));
                Assert.Equal(n, Journal.Load().Count);
                f.Go("home");
                Click(f, "home:back");
                Until(() => Idle(f) && Toast(f).StartsWith("Восстановлено"), "restore all");
                Assert.Equal("Восстановлено: " + n, Toast(f));
                Assert.Empty(Journal.Load());
                Assert.Equal(n, Rec(f, "input"));
            }
            finally { Quit(f); }
        }

        class Busy : Tweak   // its value can't be read while Fail is set
        {
            public bool Fail; string v = "a";
            /// <summary>
            /// The IOException message is the text that shows up in the failure toasts below.
            /// </summary>
            public override string Read() { if (Fail) throw new IOException("занято"); return v; }
            public override string Target => "b";
            public override void Write(string value) { v = value; }
        }

        [Fact]
        public void BannerAndRestoreAfterTheGameCloses()
        {
            Journal.RestoreAll();
            // Apply returns null on success, so this leaves one journal entry for the banner
            // restore to count as 1.
            Assert.Null(Journal.Apply(new TestTweak()));
            var game = Game();
            var f = Open(game);
            try
            {
                // "later" dismisses the banner; the flag is then set again directly so the restore
                // button can be tested.
                Click(f, "banner:later");
                Assert.False((bool)Get(f, "crashBanner"));
                Set(f, "crashBanner", true);
                Click(f, "banner:restore");
                Until(() => Idle(f) && Journal.Load().Count == 0, "banner restore");
                Assert.False((bool)Get(f, "crashBanner"));
                Assert.Equal("Восстановлено: 1", Toast(f));

                Assert.Null(Journal.Apply(new TestTweak()));
                var p = Process.Start(game.Path, "30");
                // Polls until the window reports this process as the game. Killing it lets the
                // next polls notice the exit and restore the journal.
                try { Until(() => { f.PollGameNow(); return (int)Get(f, "gamePid") == p.Id; }, "game seen"); }
                finally { p.Kill(); p.WaitForExit(); }
                Until(() => { f.PollGameNow(); return (Toast(f) ?? "").StartsWith("Игра закрыта"); }, "restore after the game");
                Assert.Equal("Игра закрыта — восстановлено: 1", Toast(f));
                Assert.Empty(Journal.Load());
                Assert.NotEqual("1", new TestTweak().Read());

                // a restore that throws is told as a failure, and the banner stays
                var busy = new Busy { Id = "test.busy", Title = "Занятое" };
                // Extra is a shared static list, so any earlier entry with this id is removed
                // before adding, to avoid duplicates.
                Journal.Extra.RemoveAll(x => x.Id == busy.Id); Journal.Extra.Add(busy);
                Assert.Null(Journal.Apply(busy));
                // Fail is set after applying, so only the restore's Read throws.
                busy.Fail = true;
                Set(f, "crashBanner", true);
                Click(f, "banner:restore");
                Until(() => Idle(f) && Toast(f).StartsWith("Не удалось"), "banner restore that throws");
                Assert.Equal("Не удалось вернуть изменения: занято", Toast(f));
                Assert.True((bool)Get(f, "crashBanner"));
                p = Process.Start(game.Path, "30");
                try { Until(() => { f.PollGameNow(); return (int)Get(f, "gamePid") == p.Id; }, "game seen again"); }
                finally { p.Kill(); p.WaitForExit(); }
                Until(() => { f.PollGameNow(); return Toast(f).StartsWith("Игра закрыта"); }, "restore after the game that throws");
                Assert.Equal("Игра закрыта — не удалось вернуть изменения: занято", Toast(f));
                // toastGood false marks the toast as a failure.
                Assert.False((bool)Get(f, "toastGood"));
                busy.Fail = false;
                // Clears Fail and restores the entry, so the journal is left empty for other
                // tests.
                Assert.True(Journal.Restore(busy.Id).Restored);
            }
            finally { Quit(f); }
        }

        [Fact]
        public void GameBoundRollbackAfterAGameSwitchAndJournalUnderReads()
        {
            Journal.RestoreAll();
            // GameBind.Game supplies the current game; the cpu.ifeo tweak is applied while it
            // returns a.exe.
            GameBind.Game = () => new GameDef { Id = "a", Exe = "a.exe" };
            try
            {
                var ifeo = Journal.Find("cpu.ifeo");
                Assert.Null(Journal.Apply(ifeo));
                GameBind.Game = () => new GameDef { Id = "b", Exe = "b.exe" };
                // The restore must succeed even though the bound game is now b.
                var r = Journal.Restore("cpu.ifeo");
                Assert.True(r.Restored, r.Outcome);
                Assert.Equal("b.exe:∅", ifeo.Read());      // free again: follows the chosen game
            }
            finally { GameBind.Game = () => null; }

            // a reader between a save's version bump and its write must not bring back restored entries
            const string key = @"Software\EvraBexTest\Optimize";
            // Thirty registry tweaks under a test key in HKCU, each registered in Extra and
            // applied, give RestoreAll many saves to go through.
            for (int i = 0; i < 30; i++)
            {
                string id = "test.many" + i;
                Journal.Extra.RemoveAll(x => x.Id == id);
                var t = new RegTweak(id, "system", "Т" + i, "").Add(Registry.CurrentUser, key, "V" + i, "1", RegistryValueKind.DWord);
                Journal.Extra.Add(t);
                Assert.Null(Journal.Apply(t));
            }
            bool stop = false;
            // The reader calls Load in a loop until stop is set; Volatile makes the writer's flag
            // change visible to it.
            var reader = new Thread(() => { while (!Volatile.Read(ref stop)) Journal.Load(); });
            reader.Start();
            // Every entry must report Restored while the reader runs, and the empty journal
            // afterwards shows no entry came back.
            try { Assert.All(Journal.RestoreAll(), x => Assert.True(x.Restored, x.Id + ": " + x.Outcome)); }
            finally { Volatile.Write(ref stop, true); reader.Join(); }
            Assert.Empty(Journal.Load());
        }
    }
}
