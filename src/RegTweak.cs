/*
 * Each tweak reports its current state as a string from Read, compares it with Target, restores or
 * applies a state string through Write, and turns states into Russian text through Describe.
 * RegTweak joins one registry value per entry with "|" and uses "∅" for an absent value. Target is
 * built the same way, so a plain string comparison shows whether the tweak is applied.
 * PowerSettingTweak goes through powercfg by way of PowerPlanTweak.Run. TcpAutoTuningTweak reads
 * with PowerShell and writes with netsh. GamePriorityTweak changes the priority of whatever
 * process the GamePid hook returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Diagnostics;

namespace EvraBex {
    class RegTweak : Tweak {
        /// <summary>
        /// The order of the entries fixes their position in the joined string, and Write maps split
        /// part i back to entry i.
        /// </summary>
        public List<RegEntry> Entries = new List<RegEntry>();
        /// <summary>
        /// The keys are whole joined strings, such as "0|1", not single values.
        /// </summary>
        public Dictionary<string, string> Names = new Dictionary<string, string>();   // значение → русское описание
        public Action<string> Live;	// что дёрнуть после записи, чтобы применилось без ребута (WM_SETTINGCHANGE, обновление групповой политики и т. д.)
        public Func<string> Gate;     // Если не null — либо null, либо строка-причина, по которой Read/Write не работают
        public Func<string, bool> Done; // Если не null — так проверяется готово ли значение, иначе сравнение строк
        /// <summary>
        /// A null reading means Read failed, so it never counts as done.
        /// </summary>
        public override bool AlreadyDone(string cur) => cur != null && (Done != null ? Done(cur) : cur == Target);

        public RegTweak(string id, string section, string title, string desc) {
            Id = id; Section = section; Title = title; Desc = desc;
        }
        /// <summary>
        /// Returns this so calls can be chained, and any LocalMachine entry marks the whole tweak
        /// as needing admin.
        /// </summary>
        public RegTweak Add(RegistryKey hive, string key, string name, string value,
                            RegistryValueKind kind) {
            Entries.Add(new RegEntry { Hive = hive, Key = key, Name = name, Value = value, Kind = kind });
            if (hive == Registry.LocalMachine) NeedsAdmin = true;
            return this;
        }

        /// <summary>
        /// A missing key and a missing value both give "∅", the same marker that Write treats as
        /// "delete".
        /// </summary>
        static string ReadOne(RegEntry e) {
            using (var k = e.Hive.OpenSubKey(e.Key)) {
                if (k == null) return "∅";
                object v = k.GetValue(e.Name);
                if (v == null) return "∅";
                // DWORD values come back as int, so they are shown as unsigned: -1 reads as
                // "4294967295", which Write's uint.Parse accepts back.
                return v is int i ? ((uint)i).ToString() : Convert.ToString(v);
            }
        }
        public override string Read() {
            // An exception from any one entry turns the whole reading into null.
            try { return string.Join("|", Entries.Select(ReadOne).ToArray()); }
            catch { return null; }
        }
        // Строки read() сравниваются с таргетом как есть
        public override string Target => string.Join("|", Entries.Select(e => e.Value).ToArray());
        /// <summary>
        /// Restores a string in the Read format, part by part.
        /// </summary>
        public override void Write(string value) {
            var parts = value.Split('|');
            for (int i = 0; i < Entries.Count; i++) {
                var e = Entries[i];
                // Parts missing after the split count as absent: "1" written to two entries sets
                // the first and deletes the second.
                string v = i < parts.Length ? parts[i] : "∅";
                if (v == "∅") {
                    // With DeleteKeyWhenAbsent set, the whole subtree is removed instead of one
                    // value, and false suppresses the error when it does not exist.
                    if (e.DeleteKeyWhenAbsent != null) e.Hive.DeleteSubKeyTree(e.DeleteKeyWhenAbsent, false);
                    else using (var k = e.Hive.OpenSubKey(e.Key, true)) k?.DeleteValue(e.Name, false);
                } else {
                    // CreateSubKey opens the key for writing, or creates it if it is missing.
                    using (var k = e.Hive.CreateSubKey(e.Key)) {
                        // A DWORD is parsed as uint and then cast, so "4294967295" is stored as
                        // int -1, which is 0xFFFFFFFF on disk.
                        if (e.Kind == RegistryValueKind.DWord)
                            k.SetValue(e.Name, (int)uint.Parse(v), RegistryValueKind.DWord);
                        else k.SetValue(e.Name, v, e.Kind);
                    }
                }
            }
            // Значения уже записаны; ошибка применения «на лету» твик не роняет.
            if (Live != null) try { Live(value); } catch { }
        }
        /// <summary>
        /// Names comes first. "∅|∅" has nothing left after the markers are stripped, so it means
        /// Windows defaults. "1|∅" becomes "1, нет".
        /// </summary>
        public override string Describe(string value) {
            if (value == null) return "неизвестно";
            if (Names.TryGetValue(value, out var d)) return d;
            return value.Replace("|", "").Replace("∅", "") == ""
                ? "по умолчанию Windows"
                : value.Replace("∅", "нет").Replace("|", ", ");
        }
        /// <summary>
        /// Gate runs again on each access, so the reason can change while the program is running.
        /// </summary>
        public override string Unavailable => Gate == null ? null : Gate();
        /// <summary>
        /// Counts how many entries match their target. For targets "1|0|1" and current "1|1|1", 2
        /// of 3 match, so the tweak is partial. A single entry can never be partial, because it
        /// needs 2 or more entries.
        /// </summary>
        public override bool Partial(string cur) => cur != null && Entries.Count >= 2
            && cur.Split('|').Take(Entries.Count).Zip(Entries, (c, e) => c == e.Value).Count(x => x) is int n && n > 0 && n < Entries.Count;
    }

    // Один параметр активной схемы питания при питании от сети
    class PowerSettingTweak : Tweak {
        /// <summary>
        /// Each access runs powercfg through Read.
        /// </summary>
        public override string Unavailable => Read() == null ? "Параметр скрыт в этой схеме питания или не поддерживается" : null;
        /// <summary>
        /// Captures the 8 hex digits after each "0x" in the powercfg output.
        /// </summary>
        static readonly Regex Hex = new Regex("0x([0-9a-fA-F]{8})");
        readonly string sub, setting, target;
        public Func<string, string> Text;
        public PowerSettingTweak(string id, string section, string title, string desc,
                                 string sub, string setting, int target, Func<string, string> text) {
            Id = id; Section = section; Title = title; Desc = desc;
            // The target is stored as a decimal string so it compares directly with Read's output.
            this.sub = sub; this.setting = setting; this.target = target.ToString(); Text = text;
            Detail = "powercfg /setacvalueindex SCHEME_CURRENT " + sub + " " + setting + " "
                + target + " — в активной схеме, при питании от сети. Исходное значение сохраняется в журнале.";
        }
        public override string Read() {
            // powercfg /qh выдаёт последними два индекса: от сети и от батареи; берём предпоследний — от сети.
            try {
                // With the last two matches "0x00000001" (AC) and "0x00000000" (DC), the result is
                // "1". Fewer than two matches gives null.
                var m = Hex.Matches(PowerPlanTweak.Run("/qh SCHEME_CURRENT " + sub + " " + setting));
                if (m.Count < 2) return null;
                return Convert.ToUInt32(m[m.Count - 2].Groups[1].Value, 16).ToString();
            } catch { return null; }
        }
        public override string Target => target;
        public override void Write(string value) {
            // A non-empty value must parse as an unsigned integer before it is placed on the
            // powercfg command line.
            if (!string.IsNullOrEmpty(value) && !uint.TryParse(value, out _))
                throw new ArgumentException("Недопустимое значение: " + value);
            PowerPlanTweak.Run("/setacvalueindex SCHEME_CURRENT " + sub + " " + setting + " " + value);
            // The current scheme is activated again so that the changed index takes effect.
            PowerPlanTweak.Run("/setactive SCHEME_CURRENT");
        }
        public override string Describe(string value) {
            if (value == null) return "неизвестно";
            return Text == null ? value : Text(value);
        }
    }

    class TcpAutoTuningTweak : Tweak {
        public TcpAutoTuningTweak() {
            Id = "net.autotune"; Section = "ping"; NeedsAdmin = true;
            Title = "Автонастройка окна TCP";
            Desc = "Рекомендуемое значение Windows — Normal. Отключение часто ухудшает скорость.";
            Detail = "netsh int tcp set global autotuninglevel=normal — только если сейчас стоит другое значение; исходное вернётся при откате.";
        }
        public override string Read() {
            try {
                // Asks PowerShell for the local auto-tuning level of the Internet TCP setting.
                // Empty output becomes null.
                var si = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -Command \"(Get-NetTCPSetting -SettingName Internet).AutoTuningLevelLocal\"") {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var p = Process.Start(si)) {
                    // The output is read to its end before the wait, which has an 8-second limit.
                    string s = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(8000);
                    return s.Length == 0 ? null : s;
                }
            } catch { return null; }
        }
        public override string Target => "Normal";
        public override void Write(string value) {
            // Only letters are allowed, so the value cannot add arguments to netsh. It is
            // lowercased, as in the Detail text.
            if (value.Any(ch => !char.IsLetter(ch)))
                throw new ArgumentException("Недопустимое значение: " + value);
            var si = new ProcessStartInfo("netsh.exe", "int tcp set global autotuninglevel=" + value.ToLowerInvariant()) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (var p = Process.Start(si)) {
                p.StandardOutput.ReadToEnd(); p.WaitForExit(8000);
                // A nonzero exit code from netsh is turned into an exception.
                if (p.ExitCode != 0) throw new Exception("netsh: код " + p.ExitCode);
            }
        }
        public override string Describe(string value) { return value ?? "неизвестно"; }
    }

    class GamePriorityTweak : Tweak {
        /// <summary>
        /// An assignable hook that returns the game's process id. The default always reports that
        /// no game is running.
        /// </summary>
        public static Func<int> GamePid = () => 0;   // 0 — игра не запущена
        public GamePriorityTweak() {
            Id = "cpu.gameprio"; Section = "cpu";
            Title = "Приоритет процесса игры";
            Desc = "Высокий приоритет для запущенной игры — действует, пока игра открыта.";
            Detail = "SetPriorityClass(игра, HIGH_PRIORITY_CLASS). После выхода из игры приоритет исчезает вместе с процессом. Античит может запретить изменение — тогда EvraBex покажет ошибку и ничего не тронет.";
        }
        /// <summary>
        /// The effect ends with the process.
        /// </summary>
        public override bool Transient => true;
        public override string Read() {
            int pid = GamePid(); if (pid == 0) return null;
            // PriorityClass gives enum names such as "High". An exited process or denied access
            // makes the reading null.
            try { using (var p = Process.GetProcessById(pid)) return p.PriorityClass.ToString(); }
            catch { return null; }
        }
        public override string Target => "High";
        /// <summary>
        /// The value is parsed as a ProcessPriorityClass name, so the "High" target and names read
        /// earlier, such as "Normal", round-trip.
        /// </summary>
        public override void Write(string value) {
            using (Process p = Process.GetProcessById(GamePid()))
                p.PriorityClass = (ProcessPriorityClass)Enum.Parse(typeof(ProcessPriorityClass), value);
        }
        public override string Describe(string value) {
            // Unrecognised names are shown unchanged, and null means no game is running.
            switch (value) { case "Normal": return "обычный"; case "High": return "высокий";
                             case "AboveNormal": return "выше среднего"; case "Idle": return "низкий"; default: return value ?? "игра не запущена"; }
        }
        public override string Unavailable => GamePid() == 0 ? "Игра не запущена — приоритет задаётся запущенному процессу" : null;
    }
}
