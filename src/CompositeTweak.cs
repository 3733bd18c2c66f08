/*
 * Groups several tweaks so they read, write, judge and describe themselves as one item, and
 * changes boot-loader timer settings through bcdedit. CompositeTweak joins each part's value with
 * the separator in part order, and every method splits that string back by position, so segment i
 * always belongs to Parts[i]. BcdTweak uses the same idea with its own "|"-joined list of two boot
 * elements. It reads them by parsing bcdedit /enum output and writes them with /set or
 * /deletevalue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraBex
{
    /// <summary>Несколько параметров, объединённых в один пункт.
    /// Значения частей соединяются через «‖»; каждая часть пишется и откатывается
    /// по своему прежнему значению.</summary>
    internal class CompositeTweak : Tweak
    {
        /// <summary>
        /// No part's own value may contain this separator, or Split would shift later segments onto
        /// the wrong parts. BcdTweak's inner "|" lists nest inside it without clashing.
        /// </summary>
        const string Sep = "‖";
        /// <summary>
        /// Position in this list is the position of the part's value in every joined string.
        /// Reordering or adding parts after a value has been stored would pair stored segments with
        /// different parts.
        /// </summary>
        public readonly List<Tweak> Parts = new List<Tweak>();

        public CompositeTweak(string id, string section, string title, string desc)
        { Id = id; Section = section; Title = title; Desc = desc; }

        /// <summary>
        /// A null part is skipped. Any part that needs admin makes the whole item need admin. The
        /// item keeps the first non-null Note among its parts unless it already has one. Returns
        /// this so calls can be chained.
        /// </summary>
        public CompositeTweak With(Tweak t)
        {
            if (t == null) return this;
            Parts.Add(t);
            if (t.NeedsAdmin) NeedsAdmin = true;
            if (Note == null && t.Note != null) Note = t.Note;
            return this;
        }

        public override string Read()
        {
            // If any part cannot be read, the whole value is null (unknown) rather than a string
            // with a gap, because a gap would misalign every later segment.
            var vs = Parts.Select(p => p.Read()).ToArray();
            return vs.Any(x => x == null) ? null : string.Join(Sep, vs);
        }
        public override string Target
        {
            // Follows the same rule as Read: one unknown part target makes the combined target
            // null.
            get { var vs = Parts.Select(p => p.Target).ToArray(); return vs.Any(x => x == null) ? null : string.Join(Sep, vs); }
        }
        /// <summary>
        /// Null becomes a single empty segment. StringSplitOptions.None keeps empty segments so
        /// positions stay aligned; for example, "a‖‖c" gives [a, "", c].
        /// </summary>
        private string[] Split(string v) { return (v ?? "").Split(new[] { Sep }, StringSplitOptions.None); }

        /// <summary>Если одна из записей упала, оставшиеся вернуть назад — иначе пункт
        /// оказался бы наполовину включён, а его «исходное состояние» осталось бы прежним.</summary>
        public override void Write(string value)
        {
            // Segments are paired with parts by index. Segments beyond Parts.Count are ignored,
            // and parts with no segment are left untouched.
            var vs = Split(value);
            var done = new List<KeyValuePair<Tweak, string>>();
            try
            {
                for (int i = 0; i < Parts.Count && i < vs.Length; i++)
                {
                    // A part is written only if its current value differs. Its prior value is
                    // recorded so a failure can undo exactly the parts already changed in this
                    // call.
                    string before = Parts[i].Read();
                    if (before == vs[i]) continue;
                    Parts[i].Write(vs[i]);
                    done.Add(new KeyValuePair<Tweak, string>(Parts[i], before));
                }
            }
            catch
            {
                // Undoes in reverse order, restoring each changed part to its earlier value. A
                // part whose earlier value was unreadable (null) is left as it is. A failing
                // restore is swallowed so the remaining restores still run before the original
                // exception is rethrown.
                foreach (var d in ((IEnumerable<KeyValuePair<Tweak, string>>)done).Reverse())
                    try { if (d.Value != null) d.Key.Write(d.Value); } catch { }
                throw;
            }
        }

        public override bool AlreadyDone(string cur)
        {
            // Every part must be done. A value with fewer segments than parts counts as not done.
            if (cur == null) return false;
            var vs = Split(cur);
            for (int i = 0; i < Parts.Count; i++)
                if (i >= vs.Length || !Parts[i].AlreadyDone(vs[i])) return false;
            return true;
        }
        public override bool Partial(string cur)
        {
            if (cur == null) return false;
            // Counts parts that are done or partly done. The item is partial only when at least
            // one part counts and the whole item is not done. For example, with two parts where
            // one is done and one is default, on = 1 and AlreadyDone is false, so the result is
            // true.
            var vs = Split(cur); int on = 0;
            for (int i = 0; i < Parts.Count && i < vs.Length; i++)
                if (Parts[i].AlreadyDone(vs[i]) || Parts[i].Partial(vs[i])) on++;
            return on > 0 && !AlreadyDone(cur);
        }
        public override string Describe(string value)
        {
            if (value == null) return "неизвестно";
            var vs = Split(value); int on = 0;
            // With 3 parts of which 2 are done, the result is "включено 2 из 3". When on is 0 it
            // reports the Windows default.
            for (int i = 0; i < Parts.Count && i < vs.Length; i++) if (Parts[i].AlreadyDone(vs[i])) on++;
            if (on == Parts.Count) return "включено";
            return on == 0 ? "по умолчанию Windows" : "включено " + on + " из " + Parts.Count;
        }
        public override string Unavailable
        {
            // The first part that reports a reason wins, so the item is available only when every
            // part is available.
            get { foreach (var p in Parts) { var u = p.Unavailable; if (u != null) return u; } return null; }
        }
        /// <summary>
        /// Always false, whatever the parts report.
        /// </summary>
        public override bool Transient { get { return false; } }
    }

    /// <summary>Таймеры загрузчика Windows (BCD): динамический тик и синхронизация TSC.
    /// Запись штатная — bcdedit.</summary>
    internal class BcdTweak : Tweak
    {
        /// <summary>
        /// Each row is a bcdedit element name and the value the tweak sets. Row order fixes the
        /// order of the "|"-joined segments in Read, Target and Write.
        /// </summary>
        static readonly string[][] Items = new[] {
            new[] { "disabledynamictick", "Yes" },
            new[] { "tscsyncpolicy", "Enhanced" },
        };

        public BcdTweak()
        {
            Id = "cpu.bcd"; Section = "cpu"; NeedsAdmin = true; Experimental = true;
            Title = "Загрузчик: таймеры";
            Desc = "Без динамического тика, улучшенная синхронизация TSC — ровнее время кадра";
            Detail = "bcdedit /set {current} disabledynamictick yes и bcdedit /set {current} tscsyncpolicy enhanced. "
                   + "Исходные значения сохраняются в журнале; откат — bcdedit /set или /deletevalue. Действует после перезагрузки.";
            Warn = "Эксперимент: меняет загрузчик Windows";
            Note = "после перезагрузки";
        }

        /// <summary>
        /// Runs bcdedit hidden and returns its standard output and exit code. Output is read to the
        /// end before the wait, and the wait is capped at 10 seconds.
        /// </summary>
        private static string Bcd(string args, out int code)
        {
            var si = new System.Diagnostics.ProcessStartInfo("bcdedit.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (var p = System.Diagnostics.Process.Start(si))
            { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(10000); code = p.ExitCode; return o; }
        }

        public override string Read()
        {
            if (!FrameCapture.Elevated()) return null;   // чтение загрузчика без прав — нечего читать
            try
            {
                int code; string s = Bcd("/enum {current}", out code);
                if (code != 0) return null;
                var vs = new List<string>();
                foreach (var it in Items)
                {
                    // Multiline makes ^ match at each line start, so the element name is matched
                    // only at the start of a line, and the first non-space token after it becomes
                    // the value. An element missing from the output becomes "∅".
                    var m = System.Text.RegularExpressions.Regex.Match(s, @"^\s*" + it[0] + @"\s+(\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
                    string v = m.Success ? m.Groups[1].Value : "∅";
                    // Localized yes/no words are normalized so a value read on a Russian system
                    // compares equal to the English Target.
                    if (v.Equals("Да", StringComparison.OrdinalIgnoreCase)) v = "Yes"; if (v.Equals("Нет", StringComparison.OrdinalIgnoreCase)) v = "No"; // переводы
                    vs.Add(v);
                }
                // For example, "Yes|∅" when dynamic tick is disabled and no TSC sync policy is
                // set.
                return string.Join("|", vs.ToArray());
            }
            catch { return null; }
        }
        public override string Target { get { return string.Join("|", Items.Select(i => i[1]).ToArray()); } }
        /// <summary>
        /// Case-insensitive, so "yes|enhanced" also counts as done.
        /// </summary>
        public override bool AlreadyDone(string cur) { return cur != null && cur.Equals(Target, StringComparison.OrdinalIgnoreCase); }
        public override void Write(string value)
        {
            // Segments are matched to Items by position. "∅" deletes the element. Any other value
            // must be letters and digits only, and is lowercased and passed to /set. A nonzero
            // exit code stops the loop with an exception, and items already set earlier in the
            // loop stay set.
            var vs = value.Split('|');
            for (int i = 0; i < Items.Length && i < vs.Length; i++)
            {
                int code;
                if (vs[i] == "∅") Bcd("/deletevalue {current} " + Items[i][0], out code);
                else
                {
                    if (!System.Text.RegularExpressions.Regex.IsMatch(vs[i], "^[A-Za-z0-9]+$")) throw new Exception("bcdedit: недопустимое значение");
                    Bcd("/set {current} " + Items[i][0] + " " + vs[i].ToLowerInvariant(), out code); if (code != 0) throw new Exception("bcdedit: код " + code);
                }
            }
        }
        public override string Describe(string value)
        {
            if (value == null) return "неизвестно";
            // Only an exact match of both settings counts as enabled; anything else, including one
            // of the two, reads as the Windows default.
            return AlreadyDone(value) ? "включено" : "по умолчанию Windows";
        }
        /// <summary>
        /// Tied to elevation in the same way as Read, which returns null without it.
        /// </summary>
        public override string Unavailable { get { return FrameCapture.Elevated() ? null : "Нужен запуск от администратора, чтобы прочитать загрузчик"; } }
    }
}
