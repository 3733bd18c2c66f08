/*
 * Implements tweaks that change Windows services, DirectX graphics preferences and per-game CPU
 * priority through the registry, plus helpers for the selected game and the installed display
 * adapters. Each tweak reads its current state as a string, offers a Target string, and writes
 * either the target or a previously read value, so the same Write serves both applying and
 * undoing. Game-specific tweaks pack values as "<exe>:<value>" or "<path>|<value>", which lets an
 * undo reach the same registry location even after the user picks another game. They learn the
 * game through GameBind's delegates, which return null and 0 until reassigned, and remember
 * written locations in bind_ files. Gpu caches its adapter scan after the first call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvraBex
{
    internal class ServiceTweak : Tweak
    {
        /// <summary>
        /// Service name, used both as the registry subkey under Services and as the argument to
        /// sc.exe.
        /// </summary>
        private readonly string svc;
        public ServiceTweak(string id, string section, string svc, string title, string desc)
        {
            Id = id; Section = section; this.svc = svc; Title = title; Desc = desc; NeedsAdmin = true;
            Detail = "HKLM\\SYSTEM\\CurrentControlSet\\Services\\" + svc + "\\Start = 4 (служба отключена) и остановка службы «" + svc + "». Исходный тип запуска сохраняется в журнале; при откате он возвращается, и служба запускается снова.";
        }
        private string Key { get { return "SYSTEM\\CurrentControlSet\\Services\\" + svc; } }
        public override string Read()
        {
            // Returns the Start value as text, for example "2". Returns null when the key or value
            // is missing or unreadable, which also makes Unavailable report the service as absent.
            try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Key)) { if (k == null) return null; var v = k.GetValue("Start"); return v == null ? null : Convert.ToString(v); } }
            catch { return null; }
        }
        public override string Target { get { return "4"; } }
        public override void Write(string value)
        {
            // Start is set as a DWORD first, then the service is stopped for "4" or started for
            // "2". Other values, such as "3", change only the start type. A missing service key
            // throws.
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Key, true))
            { if (k == null) throw new Exception("службы «" + svc + "» нет"); k.SetValue("Start", int.Parse(value), Microsoft.Win32.RegistryValueKind.DWord); }
            if (value == "4") Sc("stop"); else if (value == "2") Sc("start");
        }
        private void Sc(string verb)
        {
            // Output is drained, the wait is capped at 10 seconds, and every exception is
            // swallowed, so an sc.exe failure never fails Write.
            try { var si = new System.Diagnostics.ProcessStartInfo("sc.exe", verb + " " + svc) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (var p = System.Diagnostics.Process.Start(si)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(10000); } } catch { }
        }
        public override string Describe(string v)
        {
            switch (v) { case "4": return "отключена"; case "3": return "запуск вручную"; case "2": return "запускается автоматически"; case null: return "неизвестно"; default: return "системная (" + v + ")"; }
        }
        /// <summary>
        /// Queries the registry each time the property is read.
        /// </summary>
        public override string Unavailable { get { return Read() == null ? "Службы нет на этом ПК" : null; } }
    }

    /// <summary>"Оптимизация для игр в окне" — пересчитываем всю строку параметров,
    /// а не перетираем её целиком: в ней могут жить и другие флаги.</summary>
    internal class DxWindowedTweak : Tweak
    {
        /// <summary>
        /// The value under this HKCU key is a ";"-separated list of name=value flags shared with
        /// other settings.
        /// </summary>
        private const string K = @"Software\Microsoft\DirectX\UserGpuPreferences";
        private const string N = "DirectXUserGlobalSettings";
        public DxWindowedTweak()
        {
            Id = "fps.dxflip"; Section = "fps"; Title = "DirectX: оптимизация игр в окне";
            Desc = "Современный вывод кадров для игр в окне и «без рамки» — меньше задержка";
            Detail = "HKCU\\Software\\Microsoft\\DirectX\\UserGpuPreferences\\DirectXUserGlobalSettings: добавляется SwapEffectUpgradeEnable=1; — переключатель «Оптимизация для игр в оконном режиме» в настройках графики Windows 11. Остальные параметры строки не меняются.";
        }
        public override string Read()
        {
            // A missing key or value reads as "∅" rather than null, so the default state can be
            // restored by deleting the value. Null means the read itself failed.
            try { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(K)) { var v = key == null ? null : key.GetValue(N); return v == null ? "∅" : Convert.ToString(v); } }
            catch { return null; }
        }
        public override string Target
        {
            get
            {
                // Built from the live value: every existing flag except any
                // SwapEffectUpgradeEnable entry is kept in order, then the enabling flag is
                // appended with a trailing semicolon. For example,
                // "A=1;SwapEffectUpgradeEnable=0;" becomes "A=1;SwapEffectUpgradeEnable=1;".
                var cur = Read();
                var list = (cur == null || cur == "∅" ? "" : cur).Split(new[] { ';' })
                    .Where(s => s.Trim().Length > 0 && !s.Trim().StartsWith("SwapEffectUpgradeEnable=")).ToList();
                list.Add("SwapEffectUpgradeEnable=1");
                return string.Join(";", list.ToArray()) + ";";
            }
        }
        /// <summary>
        /// Substring test, so the flag counts wherever it appears in the string.
        /// </summary>
        public override bool AlreadyDone(string cur) { return cur != null && cur.Contains("SwapEffectUpgradeEnable=1"); }
        public override void Write(string value)
        {
            // CreateSubKey opens or creates the key. "∅" deletes the value and does not fail if it
            // is already absent; any other string replaces the whole value.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(K))
                if (value == "∅") key.DeleteValue(N, false); else key.SetValue(N, value, Microsoft.Win32.RegistryValueKind.String);
        }
        public override string Describe(string v)
        {
            if (v == null) return "неизвестно"; return v.Contains("SwapEffectUpgradeEnable=1") ? "включена" : "выключена (по умолчанию)";
        }
        /// <summary>
        /// Available only from build 22000 onward.
        /// </summary>
        public override string Unavailable { get { return Catalog.BuildNumber >= 22000 ? null : "Только для Windows 11"; } }
    }

    /// <summary>
    /// Holds the selected game through two replaceable delegates and keeps small per-name text
    /// files for values that must outlive a session, such as the exe or path a tweak wrote to.
    /// </summary>
    internal static class GameBind
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, System.Text.StringBuilder name, ref int size);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// One file per name, named bind_&lt;name&gt;.txt; for example, "bind_cpu.ifeo.txt".
        /// </summary>
        private static string BindFile(string name) { return Store.P("bind_" + name + ".txt"); }
        /// <summary>
        /// Returns the trimmed contents, or null if the file is missing or cannot be read.
        /// </summary>
        public static string Get(string name) { try { string f = BindFile(name); return System.IO.File.Exists(f) ? System.IO.File.ReadAllText(f, System.Text.Encoding.UTF8).Trim() : null; } catch { return null; } }
        /// <summary>
        /// Null deletes the file. Write and delete errors are ignored.
        /// </summary>
        public static void Set(string name, string v) { try { if (v == null) System.IO.File.Delete(BindFile(name)); else System.IO.File.WriteAllText(BindFile(name), v, System.Text.Encoding.UTF8); } catch { } }
        /// <summary>Путь к EXE игры: запущенный процесс, иначе запомненный, иначе путь из описания игры.</summary>
        public static string GamePath()
        {
            var g = Game();
            if (g == null) return null;
            int pid = Pid();
            if (pid > 0)
            {
                // While the game runs, its full image path is queried and also remembered under
                // "path_<game id>", so later calls still find the exe after the game exits.
                IntPtr h = OpenProcess(0x1000, false, pid);
                // The handle is closed in finally whether or not the query succeeds. If opening or
                // querying fails, the remembered path and then the declared path are tried next.
                if (h != IntPtr.Zero)
                    try { var sb = new System.Text.StringBuilder(1024); int n = sb.Capacity; if (QueryFullProcessImageName(h, 0, sb, ref n)) { Set("path_" + g.Id, sb.ToString()); return sb.ToString(); } }
                    finally { CloseHandle(h); }
            }
            // A remembered or declared path is returned only if the file still exists.
            string rem = Get("path_" + g.Id);
            if (rem != null && System.IO.File.Exists(rem)) return rem;
            if (!string.IsNullOrEmpty(g.Path) && System.IO.File.Exists(g.Path)) return g.Path;
            return null;
        }
        /// <summary>Выбранная пользователем игра и её pid.</summary>
        public static Func<GameDef> Game = () => null;
        public static Func<int> Pid = () => 0;
    }

    internal class IfeoPriorityTweak : Tweak
    {
        /// <summary>
        /// The trailing backslash lets the exe name be appended directly.
        /// </summary>
        private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
        public IfeoPriorityTweak()
        {
            Id = "cpu.ifeo"; Section = "cpu"; NeedsAdmin = true;
            Title = "Высокий приоритет игры при каждом запуске";
            Desc = "Windows сама запускает игру с высоким приоритетом процессора";
            Detail = "HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options\\<EXE игры>\\PerfOptions\\CpuPriorityClass = 3 (DWORD) — штатный механизм Windows. Действует со следующего запуска игры. Откат удаляет только этот параметр.";
        }
        /// <summary>
        /// The bound exe wins over the current game while the journal holds the change, so a
        /// rollback (and its read-back) targets the exe that was actually written even after the
        /// user picks another game.
        /// </summary>
        private string Exe() { var b = Journal.IsApplied(Id) ? GameBind.Get(Id) : null; if (b != null) return b; var g = GameBind.Game(); return g != null && !string.IsNullOrEmpty(g.Exe) ? System.IO.Path.GetFileName(g.Exe) : null; }
        public override string Read()
        {
            // The value takes the form "<exe>:<CpuPriorityClass>", with "∅" when the value or the
            // PerfOptions key is missing; for example, "game.exe:3".
            string exe = Exe(); if (exe == null) return null;
            try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Ifeo + exe + "\\PerfOptions")) { var v = k == null ? null : k.GetValue("CpuPriorityClass"); return exe + ":" + (v == null ? "∅" : Convert.ToString(v)); } } catch { return null; }
        }
        public override string Target { get { string exe = Exe(); return exe == null ? null : exe + ":3"; } }
        /// <summary>
        /// Only the suffix is checked, so any exe with value 3 counts as done.
        /// </summary>
        public override bool AlreadyDone(string cur) { return cur != null && cur.EndsWith(":3"); }
        public override void Write(string value)
        {
            // Splits at the last colon: the exe name comes before it and the value after.
            int c = value.LastIndexOf(':'); string exe = value.Substring(0, c); string v = value.Substring(c + 1);
            // Undo path: deletes the value, then removes PerfOptions and then the exe key, each
            // only if it has no values or subkeys left. Entries holding other settings therefore
            // stay, and cleanup errors are ignored.
            if (v == "∅")
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Ifeo + exe + "\\PerfOptions", true)) if (k != null) k.DeleteValue("CpuPriorityClass", false);
                try { using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Ifeo + exe + "\\PerfOptions")) { if (k != null && k.ValueCount == 0 && k.SubKeyCount == 0) Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(Ifeo + exe + "\\PerfOptions", false); }
                    using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Ifeo + exe)) { if (k != null && k.ValueCount == 0 && k.SubKeyCount == 0) Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(Ifeo + exe, false); } } catch { }
            }
            else
            {
                // Apply path: creates the keys as needed, writes the DWORD, and binds the exe name
                // under this tweak's Id so Exe keeps targeting it while the change is journaled.
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Ifeo + exe + "\\PerfOptions")) k.SetValue("CpuPriorityClass", int.Parse(v), Microsoft.Win32.RegistryValueKind.DWord);
                GameBind.Set(Id, exe);
            }
        }
        public override string Describe(string v)
        {
            if (v == null) return "неизвестно";
            // A value without a colon is shown as it stands, with no exe. For example,
            // "game.exe:∅" gives "обычный (game.exe)".
            int c = v.LastIndexOf(':'); string exe = c > 0 ? v.Substring(0, c) : ""; string x = c > 0 ? v.Substring(c + 1) : v;
            string what = x == "3" ? "высокий" : (x == "∅" ? "обычный" : (x == "6" ? "выше среднего" : x));
            return what + (exe.Length > 0 ? " (" + exe + ")" : "");
        }
        public override string Unavailable { get { return Exe() == null ? "Сначала выберите игру" : null; } }
    }

    /// <summary>"Мощная видеокарта" для игры — выбор высокой производительности
    /// кладём в пользовательский ключ DirectX, привязанный к пути выбранной игры.</summary>
    internal class GpuPreferenceTweak : Tweak
    {
        private const string K = @"Software\Microsoft\DirectX\UserGpuPreferences";
        public GpuPreferenceTweak()
        {
            Id = "fps.gpupref"; Section = "fps";
            Title = "Мощная видеокарта для игры";
            Desc = "Игра всегда запускается на дискретной видеокарте — важно для ноутбуков";
            Detail = "HKCU\\Software\\Microsoft\\DirectX\\UserGpuPreferences\\<путь к EXE игры> = GpuPreference=2; — выбор «Высокая производительность» в «Параметры → Дисплей → Графика». Действует со следующего запуска игры.";
        }
        /// <summary>
        /// The remembered path takes precedence (while journaled) for the same reason as in
        /// IfeoPriorityTweak, so a rollback hits the path that was written.
        /// </summary>
        private string PathNow() { var rem = Journal.IsApplied(Id) ? GameBind.Get(Id) : null; return rem ?? GameBind.GamePath(); }
        public override string Read()
        {
            string p = PathNow(); if (p == null) return null;
            // The value takes the form "<full path>|<registry value>". The registry value name is
            // the exe's full path, and "∅" marks a missing value.
            try { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(K)) { var v = key == null ? null : key.GetValue(p); return p + "|" + (v == null ? "∅" : Convert.ToString(v)); } }
            catch { return null; }
        }
        public override string Target { get { string p = PathNow(); return p == null ? null : p + "|GpuPreference=2;"; } }
        /// <summary>
        /// Only the suffix is checked, whichever path precedes it.
        /// </summary>
        public override bool AlreadyDone(string cur) { return cur != null && cur.EndsWith("|GpuPreference=2;"); }
        public override void Write(string value)
        {
            // Splits at the last "|": the path comes before it and the stored string after.
            int c = value.LastIndexOf('|'); string p = value.Substring(0, c); string v = value.Substring(c + 1);
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(K))
                if (v == "∅") key.DeleteValue(p, false); else key.SetValue(p, v, Microsoft.Win32.RegistryValueKind.String);
            // The path stays bound; PathNow uses it only while the journal holds the change.
            GameBind.Set(Id, p);
        }
        public override string Describe(string v)
        {
            if (v == null) return "неизвестно";
            string x = v.Substring(v.LastIndexOf('|') + 1);
            // Anything without GpuPreference=1 or 2, including "∅", reads as Windows' own choice.
            return x.Contains("GpuPreference=2") ? "высокая производительность" : (x.Contains("GpuPreference=1") ? "энергосбережение" : "выбор Windows");
        }
        /// <summary>
        /// Reports two separate reasons: no game chosen, or a chosen game whose path was found
        /// neither from a running process, nor from memory, nor from its definition.
        /// </summary>
        public override string Unavailable { get { return GameBind.Game() == null ? "Сначала выберите игру" : (PathNow() == null ? "Запустите игру один раз — EvraBex запомнит путь к её EXE" : null); } }
    }

    /// <summary>Графические адаптеры перечисляются по подключам класса устройств
    /// дисплея — по одному подключу на адаптер.</summary>
    internal static class Gpu
    {
        /// <summary>
        /// Display adapter device class key under HKLM. Each adapter sits in a numbered subkey
        /// beneath it.
        /// </summary>
        public const string Class = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        /// <summary>
        /// Filled on the first call to Adapters and never refreshed, so it lasts for the life of
        /// the process.
        /// </summary>
        private static List<Tuple<string, string>> list;

        /// <summary>(подключ относительно HKLM, «поставщик · устройство») по всем адаптерам.</summary>
        public static List<Tuple<string, string>> Adapters()
        {
            if (list != null) return list;
            var r = new List<Tuple<string, string>>();
            try
            {
                using (var cls = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Class))
                {
                    if (cls != null) foreach (string n in cls.GetSubKeyNames())
                    {
                        // Only subkeys named with exactly four digits, such as "0000", are treated
                        // as adapters.
                        if (n.Length != 4 || !n.All(char.IsDigit)) continue;
                        try
                        {
                            using (var sk = cls.OpenSubKey(n))
                            {
                                if (sk == null) continue;
                                string provider = Convert.ToString(sk.GetValue("ProviderName") ?? "");
                                string desc = Convert.ToString(sk.GetValue("DriverDesc") ?? "");
                                // An adapter with neither a provider nor a description is left
                                // out.
                                if (provider.Length + desc.Length > 0)
                                    r.Add(Tuple.Create(Class + "\\" + n, provider + " · " + desc));
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // An empty or failed scan is cached too, so it is not retried.
            list = r; return r;
        }
        /// <summary>
        /// Only the uppercase "AMD" matches, while "Advanced Micro Devices" and "Radeon" ignore
        /// case.
        /// </summary>
        public static bool IsAmd(string s) { return s.IndexOf("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("AMD", StringComparison.Ordinal) >= 0 || s.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0; }
        public static bool IsNvidia(string s) { return s.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0; }
        public static bool IsIntel(string s) { return s.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>Названия видеокарт без базовых и виртуальных адаптеров.</summary>
        public static string Names()
        {
            // Takes the device part after the last "·" and drops empty names and any containing
            // "Basic" or "Virtual" (ignoring case). Duplicates are removed, so two identical cards
            // are listed once.
            var names = Adapters().Select(x => x.Item2.Split('·').Last().Trim())
                .Where(x => x.Length > 0 && x.IndexOf("Basic", StringComparison.OrdinalIgnoreCase) < 0 && x.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0)
                .Distinct().ToArray();
            return names.Length == 0 ? "не определена" : string.Join(", ", names);
        }
    }
}
