/*
 * Keeps the library of boosted programs: it loads and saves them as a tab-separated file, finds
 * installed games, browsers and chat apps on disk and in the registry, and learns which public /24
 * networks each program talks to. Found gathers candidates from Epic manifests, Steam app
 * manifests and known install paths. Each candidate is built through FromExe, so ids, names and
 * process lists are formed the same way. LearnAll turns each app's process names into PIDs, merges
 * NetWatch's observed destinations through Learn, and passes every PID to NetWatch.Watch. Icons
 * are extracted once per exe path and kept in a static cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace EvraBex {
    static class BoostLib {
        /// <summary>
        /// Used by Guess, which matches the lowercase file name without extension exactly, so
        /// "Brave.exe" gives "browser" but "brave_portable.exe" gives "app".
        /// </summary>
        static readonly string[] BrowserExes = { "chrome", "msedge", "firefox", "opera", "browser", "brave", "vivaldi", "yandex", "arc" };
        /// <summary>
        /// Substring match with case ignored, used by BiggestExe, so "GameUpdater.exe" is dropped
        /// because it contains "update".
        /// </summary>
        static readonly Regex Junk = new Regex("unins|crash|setup|redist|helper|report|launcher|prereq|vc_|dxsetup|easyanticheat|battleye|update|install|service",
            RegexOptions.IgnoreCase);

        static string File_ { get { return Store.P("boost_apps.tsv"); } }

        /// <summary>
        /// Each row holds id, name, exe, kind, game id (empty becomes null), comma-separated
        /// process names, and an optional seventh column of learned networks. Rows with fewer than
        /// six fields are skipped. A missing file gives an empty list, and any exception stops
        /// reading and returns the rows parsed so far.
        /// </summary>
        public static List<BoostApp> Load() {
            List<BoostApp> apps = new List<BoostApp>();
            try {
                if (!System.IO.File.Exists(File_)) return apps;
                foreach (string line in System.IO.File.ReadAllLines(File_, Encoding.UTF8)) {
                    string[] r = line.Split('\t');
                    if (r.Length < 6) continue;
                    var a = new BoostApp { Id = r[0], Name = r[1], Exe = r[2], Kind = r[3], GameId = r[4].Length == 0 ? null : r[4] };
                    a.Procs = r[5].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    // Network entries are separated by ';' and have the form
                    // key|bytes|hits|sample|ticks. Entries with fewer than four parts are skipped,
                    // and numbers that fail to parse become 0.
                    if (r.Length > 6) foreach (string p in r[6].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                        string[] f = p.Split('|');
                        if (f.Length < 4) continue;
                        long by; int hits; long t;
                        long.TryParse(f[1], out by); int.TryParse(f[2], out hits);
                        long.TryParse(f.Length > 4 ? f[4] : "0", out t);
                        // A missing or zero tick field sets Last to the current time, so
                        // four-field entries load as if just seen.
                        a.Nets[f[0]] = new BoostApp.Learned { Bytes = by, Hits = hits, Sample = f[3], Last = t > 0 ? new DateTime(t) : DateTime.Now };
                    }
                    apps.Add(a);
                }
            } catch { }
            return apps;
        }

        /// <summary>
        /// Writes the same layout that Load reads. Only id, name and exe pass through Store.Esc. A
        /// failed write is swallowed, and the previous file stays as it was.
        /// </summary>
        public static void Save(List<BoostApp> l) {
            var sb = new StringBuilder();
            foreach (BoostApp a in l) {
                sb.Append(Store.Esc(a.Id)).Append('\t').Append(Store.Esc(a.Name)).Append('\t').Append(Store.Esc(a.Exe)).Append('\t').Append(a.Kind)
                  .Append('\t').Append(a.GameId ?? "").Append('\t').Append(string.Join(",", a.Procs.ToArray())).Append('\t');
                // Keeps at most 400 networks per app, ranked by bytes plus 4096 per hit. For
                // example, 10000 bytes with 3 hits scores 22288 and ranks above 20000 bytes with 0
                // hits.
                foreach (var kv in a.Nets.OrderByDescending(kv => kv.Value.Bytes + kv.Value.Hits * 4096L).Take(400))
                    sb.Append(kv.Key).Append('|').Append(kv.Value.Bytes).Append('|').Append(kv.Value.Hits).Append('|')
                      .Append(kv.Value.Sample).Append('|').Append(kv.Value.Last.Ticks).Append(';');
                sb.Append("\r\n");
            }
            try { Store.WriteAtomic(File_, sb.ToString()); } catch { }
        }

        public static string Net24(uint ip) { return (ip >> 24) + "." + ((ip >> 16) & 255) + "." + ((ip >> 8) & 255) + ".0/24"; }

        /// <summary>
        /// Non-public destinations are ignored, and the rest are grouped by /24. The first address
        /// seen in a network becomes its sample. Bytes and hits keep the larger of the stored and
        /// observed value instead of adding them, so feeding the same snapshot twice changes
        /// nothing. Returns true only when a new /24 key was added.
        /// </summary>
        public static bool Learn(BoostApp a, List<NetWatch.Dest> seen) {
            bool fresh = false;
            foreach (NetWatch.Dest d in seen) {
                if (!NetWatch.IsPublic(d.Ip)) continue;
                string key = Net24(d.Ip);
                BoostApp.Learned l;
                if (!a.Nets.TryGetValue(key, out l)) { a.Nets[key] = l = new BoostApp.Learned { Sample = NetWatch.IpText(d.Ip) }; fresh = true; }
                l.Bytes = Math.Max(l.Bytes, d.Bytes);
                l.Hits = Math.Max(l.Hits, d.Packets);
                l.Last = DateTime.Now;
            }
            return fresh;
        }

        // Учит адреса всех приложений библиотеки из перехвата и ставит их процессы под наблюдение.
        // Вся библиотека (те же объекты), если появилась новая подсеть, иначе пустой список.
        public static List<BoostApp> LearnAll(List<BoostApp> apps) {
            bool fresh = false;
            var all = new List<int>();
            foreach (BoostApp a in apps) {
                // PIDs are looked up both by each process name plus ".exe" and by the full exe
                // path, then deduplicated for this app only.
                List<int> pids = a.Procs.Select(n => n + ".exe").Concat(new[] { a.Exe }).SelectMany(NetWatch.Pids).Distinct().ToList();
                List<NetWatch.Dest> seen = NetWatch.Destinations(pids);
                // The update runs under a lock on the app object itself, and the result is ORed so
                // one new network anywhere marks the whole pass as fresh.
                lock (a) fresh |= Learn(a, seen);
                all.AddRange(pids);
            }
            // One call registers every app's PIDs together, and a PID shared by two apps appears
            // twice in the list.
            NetWatch.Watch(all);
            return fresh ? apps : new List<BoostApp>();
        }

        // Имена процессов по PID в конце строк таблицы соединений.
        public static IEnumerable<string> ProcsIn(IEnumerable<string> lines) {
            // Takes the last space-separated token of each line as the PID. Lines without a
            // numeric last token, or whose process has already exited, yield nothing. Evaluation
            // is lazy, one lookup per line as the caller enumerates.
            foreach (string l in lines) {
                string name = null;
                int pid;
                if (int.TryParse(l.Trim().Split(' ').Last(), out pid))
                    try { using (Process p = Process.GetProcessById(pid)) name = p.ProcessName.ToLowerInvariant() + ".exe"; } catch { }
                if (name != null) yield return name;
            }
        }

        /// <summary>
        /// The display name comes from the version-info description when that is 2 to 40 characters
        /// after trimming, otherwise from the file name. The id is "a" plus eight hex digits of the
        /// lowercase path's hash. A null kind is guessed from the file name, and the process list
        /// starts with the lowercase file name.
        /// </summary>
        public static BoostApp FromExe(string path, string kind) {
            string name = Path.GetFileNameWithoutExtension(path);
            try {
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(path);
                string d = (v.FileDescription ?? "").Trim();
                if (d.Length >= 2 && d.Length <= 40) name = d;
            } catch { }
            var a = new BoostApp { Id = "a" + ((uint)path.ToLowerInvariant().GetHashCode()).ToString("x8"), Name = name, Exe = path, Kind = kind ?? Guess(path) };
            a.Procs.Add(Path.GetFileNameWithoutExtension(path).ToLowerInvariant());
            return a;
        }

        static string Guess(string path) {
            string n = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            return BrowserExes.Contains(n) ? "browser" : "app";
        }

        /// <summary>
        /// Order matters because add keeps only the first app per exe path, compared without case,
        /// so Epic and Steam entries win over later ones. Entries whose exe does not exist are
        /// dropped, which lets the fixed paths below be tried without checking first.
        /// </summary>
        public static List<BoostApp> Found() {
            var r = new List<BoostApp>();
            Action<BoostApp> add = a => {
                if (a != null && File.Exists(a.Exe) && !r.Any(x => string.Equals(x.Exe, a.Exe, StringComparison.OrdinalIgnoreCase))) r.Add(a);
            };
            try { foreach (var a in EpicGames()) add(a); } catch { }
            try { foreach (var a in SteamGames()) add(a); } catch { }
            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string ap = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // известные исполняемые браузеров — через их пути установки в реестре
            foreach (string e in new[] { "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "brave.exe", "vivaldi.exe" }) {
                string p = AppPath(e);
                // The name from version info is kept here, because Named leaves it alone when
                // given null.
                if (p != null) add(Named(FromExe(p, "browser"), null));
            }
            // Opera GX — своя папка, общих путей нет → ищем в стандартных местах
            add(Named(FromExe(Path.Combine(la, "Programs\\Opera GX\\opera.exe"), "browser"), "Opera GX"));
            add(Named(FromExe(Path.Combine(la, "Yandex\\YandexBrowser\\Application\\browser.exe"), "browser"), "Яндекс Браузер"));
            // Discord — версионная подпапка app-*
            try {
                string root = Path.Combine(la, "Discord");
                if (Directory.Exists(root)) {
                    // The folder sorting last in descending string order of its name is taken as
                    // the current version.
                    string latest = Directory.GetDirectories(root, "app-*").OrderByDescending(x => x).FirstOrDefault();
                    if (latest != null) add(Named(FromExe(Path.Combine(latest, "Discord.exe"), "app"), "Discord"));
                }
            } catch { }
            add(Named(FromExe(Path.Combine(ap, "Telegram Desktop\\Telegram.exe"), "app"), "Telegram"));
            try {
                // The SteamExe value uses forward slashes, so they are turned into backslashes
                // before the path is used.
                string s = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null) as string;
                if (s != null) add(Named(FromExe(s.Replace('/', '\\'), "app"), "Steam"));
            } catch { }
            return r;
        }

        static BoostApp Named(BoostApp a, string name) { if (name != null) a.Name = name; return a; }

        /// <summary>
        /// Looks in the current-user hive first, then local machine. It reads the key's default
        /// value, strips quotes, and returns it only if the file exists. Errors in one hive move on
        /// to the next.
        /// </summary>
        static string AppPath(string exe) {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                try {
                    using (RegistryKey k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) {
                        string p = k == null ? null : k.GetValue("") as string;
                        if (!string.IsNullOrEmpty(p)) {
                            p = p.Trim('"');
                            if (File.Exists(p)) return p;
                        }
                    }
                } catch { }
            return null;
        }

        /// <summary>
        /// Returns the first "key" "value" pair in the text, or null. The key is inserted as regex
        /// text, and callers pass plain words.
        /// </summary>
        static string AcfValue(string t, string key) {
            Match m = Regex.Match(t, "\"" + key + "\"\\s+\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        // игровой exe в каталоге игры: самый крупный не из «обвязки»
        static string BiggestExe(string root) {
            // Recurses at most four levels below root and skips unreadable folders. The largest
            // remaining exe by byte length wins, and null is returned when none is found.
            if (!Directory.Exists(root)) return null;
            var files = new List<FileInfo>();
            Action<string, int> walk = null;
            walk = (d, depth) => {
                try { foreach (FileInfo f in new DirectoryInfo(d).GetFiles("*.exe")) if (!Junk.IsMatch(f.Name)) files.Add(f); } catch { }
                if (depth < 4) try { foreach (string sub in Directory.GetDirectories(d)) walk(sub, depth + 1); } catch { }
            };
            walk(root, 0);
            FileInfo best = files.OrderByDescending(f => f.Length).FirstOrDefault();
            return best == null ? null : best.FullName;
        }

        /// <summary>
        /// Keyed by path with case ignored. A failed extraction stores null, so it is not tried
        /// again. Callers share the cached Bitmap objects.
        /// </summary>
        static readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int PrivateExtractIcons(string file, int index, int cx, int cy, IntPtr[] icons, int[] ids, int count, int flags);
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr h);

        // Крупная иконка из exe — 128, иначе 64, иначе штатная маленькая
        public static Bitmap Icon(string exe) {
            if (exe == null) return null;
            Bitmap b;
            if (icons.TryGetValue(exe, out b)) return b;
            // Tries 128 px, then 64 px, then the shell's associated icon.
            b = BigIcon(exe, 128) ?? BigIcon(exe, 64);
            if (b == null)
                try {
                    using (System.Drawing.Icon i = System.Drawing.Icon.ExtractAssociatedIcon(exe)) b = i.ToBitmap();
                } catch { b = null; }
            icons[exe] = b;
            return b;
        }

        static Bitmap BigIcon(string exe, int size) {
            try {
                var h = new IntPtr[1]; var ids = new int[1];
                // Asks for only the first icon in the file, at the requested square size, with one
                // handle slot.
                int n = PrivateExtractIcons(exe, 0, size, size, h, ids, 1, 0);
                if (n <= 0 || h[0] == IntPtr.Zero) return null;
                try {
                    using (System.Drawing.Icon micon = System.Drawing.Icon.FromHandle(h[0]))
                    using (Bitmap mb = micon.ToBitmap()) {
                        // Собственная копия: после DestroyIcon источник иконки исчезает
                        var bmp = new Bitmap(mb.Width, mb.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                        using (Graphics g = Graphics.FromImage(bmp)) g.DrawImage(mb, 0, 0, mb.Width, mb.Height);
                        return bmp;
                    }
                } finally { DestroyIcon(h[0]); }
            } catch { return null; }
        }

        /// <summary>
        /// Only the cs2 and dota2 game ids get entries, read from sdr_730.json or sdr_570.json in
        /// the store. Every "ipv4" value becomes a /32 route, duplicates are removed, and a missing
        /// file or any other game gives an empty list.
        /// </summary>
        public static List<string> Preset(BoostApp a) {
            var r = new List<string>();
            if (a.GameId == "cs2" || a.GameId == "dota2") {
                // настоящие адреса серверов матча — из сохранённого файла
                string file = Store.P("sdr_" + (a.GameId == "cs2" ? 730 : 570) + ".json");
                try { if (System.IO.File.Exists(file)) foreach (Match m in Regex.Matches(System.IO.File.ReadAllText(file), "\"ipv4\"\\s*:\\s*\"([0-9.]+)\"")) r.Add(m.Groups[1].Value + "/32"); } catch { }
            }
            return r.Distinct().ToList();
        }

        // ── обнаружение ───────────────────────────────────────────────────────

        static IEnumerable<BoostApp> EpicGames() {
            string manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Epic\EpicGamesLauncher\Data\Manifests");
            if (!Directory.Exists(manifests)) yield break;
            foreach (string file in Directory.GetFiles(manifests, "*.item")) {
                // An exception while reading or parsing here ends the whole enumeration. Found
                // catches it and keeps the games already added.
                Dictionary<string, object> j = Relay.Parse(File.ReadAllText(file));
                if (j == null) continue;
                string name = Relay.S(j, "DisplayName"), dir = Relay.S(j, "InstallLocation");
                string exe = Relay.S(j, "LaunchExecutable");
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(exe)) continue;
                // Manifests whose category text contains "plugins" are skipped.
                if ((Relay.S(j, "AppCategories") ?? "").Contains("plugins")) continue;
                string full = Path.Combine(dir, exe.Replace('/', '\\'));
                BoostApp a = FromExe(full, "game");
                // The manifest's display name replaces the version-info name when it is present.
                a.Name = name ?? a.Name;
                if (full.IndexOf("FortniteClient", StringComparison.OrdinalIgnoreCase) >= 0 || name == "Fortnite") {
                    a.GameId = "fortnite"; a.Procs = new List<string> { "fortniteclient-win64-shipping" }; a.Name = "Fortnite";
                }
                yield return a;
            }
        }

        static IEnumerable<BoostApp> SteamGames() {
            // Without the SteamPath value no Steam libraries are searched.
            string root = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
            if (root == null) yield break;
            root = root.Replace('/', '\\');
            var libs = new List<string> { root };
            string vdf = Path.Combine(root, @"steamapps\libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            foreach (string lib in libs.Distinct(StringComparer.OrdinalIgnoreCase)) {
                string apps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(apps)) continue;
                foreach (string acf in Directory.GetFiles(apps, "appmanifest_*.acf")) {
                    string t = File.ReadAllText(acf);
                    string appid = AcfValue(t, "appid"), name = AcfValue(t, "name"), dirsub = AcfValue(t, "installdir");
                    if (name == null || dirsub == null) continue;
                    // Skips this app id and any names starting with "Steamworks" or "Proton".
                    if (appid == "228980" || name.StartsWith("Steamworks") || name.StartsWith("Proton")) continue;
                    string dir = Path.Combine(apps, "common", dirsub);
                    string exe = null;
                    string gid = null;
                    // App ids 730 and 570 get fixed exe paths and the game ids cs2 and dota2,
                    // which Preset relies on. Every other game uses the largest exe in its folder.
                    if (appid == "730") { exe = Path.Combine(dir, @"game\bin\win64\cs2.exe"); gid = "cs2"; }
                    else if (appid == "570") { exe = Path.Combine(dir, @"game\bin\win64\dota2.exe"); gid = "dota2"; }
                    else exe = BiggestExe(dir);
                    if (exe == null || !File.Exists(exe)) continue;
                    BoostApp a = FromExe(exe, "game");
                    a.Name = gid == "cs2" ? "CS2" : gid == "dota2" ? "Dota 2" : name;
                    a.GameId = gid;
                    yield return a;
                }
            }
        }
    }
}
