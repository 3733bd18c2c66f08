/*
 * These tests read and write a two-value RegTweak through Journal, keep an unparsable line in the
 * changes file, undo a CompositeTweak after a failing part, and write and reload FpsRun rows. Each
 * test calls Make first, which resets the registry key so the tweak's reading always starts at
 * "0|∅". Journal's changes file and Journal.Extra are shared, so each applied tweak is restored.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace EvraBex.Tests
{
    public class CoreTests
    {
        const string Key = @"Software\EvraBexTest\Core";

        /// <summary>
        /// A is reset to 0 and B is deleted, so every caller starts from "0|∅". Only the first
        /// tweak made for an id is added to Journal.Extra.
        /// </summary>
        static RegTweak Make(string id)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Key)) { k.SetValue("A", 0, RegistryValueKind.DWord); k.DeleteValue("B", false); }
            var t = new RegTweak(id, "system", "Тест", "тест")
                .Add(Registry.CurrentUser, Key, "A", "1", RegistryValueKind.DWord)
                .Add(Registry.CurrentUser, Key, "B", "on", RegistryValueKind.String);
            if (!Journal.Extra.Any(x => x.Id == id)) Journal.Extra.Add(t);
            return t;
        }

        [Fact]
        public void RegTweakAppliedThroughJournalAndRestored()
        {
            var t = Make("test.reg");
            // Read joins the values with '|' in the order they were added, and an absent value
            // reads as ∅.
            Assert.Equal("0|∅", t.Read());
            Assert.Equal("0, нет", t.Describe(t.Read()));
            Assert.Null(Journal.Apply(t));
            Assert.Equal("1|on", t.Read());
            // AlreadyDone is true when the reading equals the target "1|on".
            Assert.True(t.AlreadyDone(t.Read()));
            var e = Journal.Load().Single(x => x.Id == "test.reg");
            Assert.Equal("0|∅", e.Original);
            // a line whose time can't be read stays through the next change's save
            string path = Store.P("changes.tsv");
            // The fourth tab-separated field of the test.reg line, its time, is replaced with text
            // that can't be parsed as a time.
            File.WriteAllLines(path, File.ReadAllLines(path).Select(l => l.StartsWith("test.reg\t") ? string.Join("\t", l.Split('\t').Select((c, i) => i == 3 ? "вчера" : c)) : l));
            Journal.Version++;
            // An unrelated apply and restore save the file twice. The test.reg line must survive
            // both saves.
            Assert.Null(Journal.Apply(new TestTweak()));
            Assert.True(Journal.Restore("selftest").Restored);
            // The entry is still there, so a second apply is refused.
            Assert.Equal("уже применено EvraBex", Journal.Apply(t));

            var r = Journal.Restore("test.reg");
            Assert.True(r.Restored, r.Outcome);
            Assert.Equal("0|∅", t.Read());
            // The restore deletes B instead of writing an empty string.
            using (var k = Registry.CurrentUser.OpenSubKey(Key)) Assert.Null(k.GetValue("B"));
            Assert.False(Journal.IsApplied("test.reg"));
        }

        [Fact]
        public void RegTweakPartialAndDescribeNames()
        {
            var t = Make("test.partial");
            Assert.False(t.Partial("0|∅"));
            // Partial is true when some parts match the target and others don't: here A is 1 but B
            // is absent.
            Assert.True(t.Partial("1|∅"));
            Assert.False(t.Partial("1|on"));
            t.Names["1|on"] = "включено";
            Assert.Equal("включено", t.Describe("1|on"));
            // An all-absent reading describes as the Windows default.
            Assert.Equal("по умолчанию Windows", t.Describe("∅|∅"));
        }

        /// <summary>
        /// Reads "x" and has target "y", but Write always throws.
        /// </summary>
        class Failing : Tweak
        {
            public override string Read() => "x";
            public override string Target => "y";
            public override void Write(string value) { throw new InvalidOperationException("нельзя"); }
        }

        [Fact]
        public void CompositePutsBackWrittenPartsWhenALaterPartThrows()
        {
            var first = Make("test.part1");
            var c = new CompositeTweak("test.comp", "system", "Группа", "").With(first).With(new Failing());
            // The parts are written in With order. The first is written, the second throws, and
            // the exception reaches the caller.
            Assert.Throws<InvalidOperationException>(() => c.Write(c.Target));
            // Before rethrowing, the composite put the first part back to its reading from before
            // the write.
            Assert.Equal("0|∅", first.Read());
            Assert.False(c.AlreadyDone(c.Read()));
        }

        [Fact]
        public void FpsRunWrittenAndReadBackShortLineSkipped()
        {
            // The file is removed so that it holds only this run.
            File.Delete(Store.P("fps.tsv"));
            var run = new FpsRun { Id = "r1", Time = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), GameId = "cs2", GameName = "Counter\tStrike",
                Label = "A", Seconds = 30, Frames = 4000, AvgFps = 143.25, P95Ms = 8.125, Low1Fps = 90.5, Source = null, Column = "FrameTime" };
            FpsRun.Append(run);
            // A two-field line that must be skipped on load, not throw.
            File.AppendAllText(Store.P("fps.tsv"), "broken\tline\r\n");
            var all = FpsRun.LoadAll();
            var back = Assert.Single(all);
            // The tab in the name became a space on write, so the row keeps its column count.
            Assert.Equal("Counter Strike", back.GameName);
            Assert.Equal(143.25, back.AvgFps);
            Assert.Equal(8.125, back.P95Ms);
            // DateTime equality compares ticks only, so this checks that the instant comes back to
            // the second.
            Assert.Equal(run.Time, back.Time);
            // A null Source is read back as an empty string.
            Assert.Equal("", back.Source);
        }
    }
}
