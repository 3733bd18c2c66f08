/*
 * Measures CPU, memory and GPU load for processes in the current user session over a timed window.
 * It tags each process with a reason to keep it, and merges same-named instances into one row.
 * Sample takes CPU times before a sleep and reads GPU counters before and after it. It turns the
 * differences into percentages, using GamePid and the GPU helpers along the way. GpuAvailable and
 * GpuNote are shared static state: after one failed GPU read, later samples skip the counters.
 * CloseGracefully and Terminate act on every same-named process in a given session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace EvraBex
{
    // Суммирует нагрузку по всем экземплярам процесса с одинаковым именем (например
    // Chrome открывает десятки процессов, каждый из которых отдельно показывает лишь
    // несколько процентов CPU).
    internal static class SysProbe
    {
        /// <summary>
        /// Matched case-insensitively against Process.ProcessName, which carries no ".exe", so
        /// entries are bare names; a hit tags the process "Системный".
        /// </summary>
        static readonly HashSet<string> SystemProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System","Idle","Registry","Memory Compression","smss","csrss","wininit","winlogon",
            "services","lsass","LsaIso","svchost","dwm","explorer","sihost","fontdrvhost","ctfmon",
            "RuntimeBroker","SearchHost","SearchIndexer","StartMenuExperienceHost","ShellExperienceHost",
            "TextInputHost","audiodg","MsMpEng","NisSrv","SecurityHealthService","SecurityHealthSystray",
            "spoolsv","WUDFHost","conhost","dllhost","taskhostw","SgrmBroker","WmiPrvSE","ApplicationFrameHost",
            "SystemSettings","LockApp","UserOOBEBroker","smartscreen","backgroundTaskHost","Widgets","WidgetService",
            "PhoneExperienceHost","CrossDeviceService",
            "EasyAntiCheat","EasyAntiCheat_EOS","BEService","vgc","vgtray","FACEIT","faceitservice",
            "nvcontainer","NVDisplay.Container","RtkAudUService64","AggregatorHost","MoUsoCoreWorker",
            "TrustedInstaller","TiWorker"
        };

        // Что считается «нужным для игры».
        static readonly Dictionary<string, string[]> NeededBy = new Dictionary<string, string[]>
        {
            { "cs2", new[] { "steam","steamwebhelper","steamservice" } },
            { "dota2", new[] { "steam","steamwebhelper","steamservice" } },
            { "fortnite", new[] { "EpicGamesLauncher","EpicWebHelper","FortniteLauncher" } }
        };

        /// <summary>
        /// GpuRead sets this to false on its first failure, and nothing here sets it back, so every
        /// later sample skips the counters.
        /// </summary>
        public static bool GpuAvailable = true;
        /// <summary>
        /// Holds the reason text from that failure.
        /// </summary>
        public static string GpuNote = "";

        /// <summary>
        /// Returns the id of the first process that qualifies, or 0 when none does or enumeration
        /// throws. For a custom game with a path, only a process whose main module path equals
        /// g.Path (ignoring case) counts. If reading MainModule throws, the process is accepted
        /// anyway.
        /// </summary>
        public static int GamePid(GameDef g)
        {
            if (g == null || string.IsNullOrEmpty(g.ProcessName)) return 0;
            try
            {
                var procs = Process.GetProcessesByName(g.ProcessName);
                int pid = 0;
                foreach (var p in procs)
                {
                    if (pid == 0)
                    {
                        if (g.Custom && !string.IsNullOrEmpty(g.Path))
                        {
                            // The continue skips the Dispose at the end of the loop, so the
                            // rejected process is disposed here.
                            try { if (!string.Equals(p.MainModule.FileName, g.Path, StringComparison.OrdinalIgnoreCase)) { p.Dispose(); continue; } } catch { }
                        }
                        pid = p.Id;
                    }
                    p.Dispose();
                }
                return pid;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Blocks the calling thread for about ms milliseconds. A process started during the wait
        /// gets a row but no Cpu value.
        /// </summary>
        public static List<ProcInfo> Sample(GameDef game, int ms)
        {
            int mine = Process.GetCurrentProcess().Id;
            int session = Process.GetCurrentProcess().SessionId;

            var cpuBefore = new Dictionary<int, TimeSpan>();
            foreach (var p in Process.GetProcesses())
            {
                // A process that exits or denies access here has no baseline, so it later gets no
                // Cpu.
                try { if (p.SessionId == session) cpuBefore[p.Id] = p.TotalProcessorTime; } catch { }
                p.Dispose();
            }

            object g1 = GpuRead();
            var sw = Stopwatch.StartNew();
            // The stopwatch also covers the second GPU read, so elapsed is slightly longer than
            // ms.
            System.Threading.Thread.Sleep(ms);
            object g2 = GpuRead();
            double elapsed = sw.Elapsed.TotalSeconds;
            var gpu = GpuCalc(g1, g2);

            int cores = Environment.ProcessorCount;
            var list = new List<ProcInfo>();

            string[] helpers;
            // An empty array keeps the helpers.Any check below valid when there is no game or no
            // entry for its Id.
            if (game == null || !NeededBy.TryGetValue(game.Id, out helpers)) helpers = new string[0];
            int gamePid = GamePid(game);

            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.SessionId != session) continue;  // только пользовательские процессы текущего сеанса
                    var info = new ProcInfo(); info.Pid = p.Id; info.Name = p.ProcessName;
                    try { info.RamMb = p.WorkingSet64 / 1048576.0; } catch { }
                    try
                    {
                        // CPU share across all cores: 0.5 s of CPU in a 1 s window on 8 cores
                        // gives 0.5 / 1 / 8 × 100 = 6.25. Negative deltas are clamped to 0.
                        TimeSpan a;
                        if (cpuBefore.TryGetValue(p.Id, out a))
                            info.Cpu = Math.Max(0, (p.TotalProcessorTime - a).TotalSeconds / elapsed / cores * 100.0);
                    }
                    catch { }
                    try { info.HasWindow = p.MainWindowHandle != IntPtr.Zero; info.Title = p.MainWindowTitle; } catch { }
                    double gv;
                    // When GPU data exist, a process with no counter gets 0. When data are
                    // missing, Gpu keeps its default, so "idle" and "unknown" stay apart.
                    if (gpu != null && gpu.TryGetValue(p.Id, out gv)) info.Gpu = gv; else if (gpu != null) info.Gpu = 0;

                    // The first matching rule wins. This process comes first, then the game (by
                    // pid or name), the system list, the helpers, and the macro names.
                    if (p.Id == mine) info.Keep = "EvraBex";
                    else if (p.Id == gamePid || (game != null && string.Equals(p.ProcessName, game.ProcessName, StringComparison.OrdinalIgnoreCase))) info.Keep = "Игра";
                    else if (SystemProcesses.Contains(p.ProcessName)) info.Keep = "Системный";
                    else if (helpers.Any(n => string.Equals(n, p.ProcessName, StringComparison.OrdinalIgnoreCase))) info.Keep = "Нужен для игры";
                    else if (string.Equals(p.ProcessName, "WwMacro", StringComparison.OrdinalIgnoreCase) || string.Equals(p.ProcessName, "SelvalinMacro", StringComparison.OrdinalIgnoreCase)) info.Keep = "WW Macro";
                    list.Add(info);
                }
                catch { }
                finally { p.Dispose(); }
            }
            // Группируем по имени: одно приложение — одна строка.
            var grouped = list
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(gr => { var rep = gr.OrderByDescending(x => x.HasWindow).ThenByDescending(x => x.RamMb).First();
                    // The representative pid comes from an instance with a window, else the one
                    // with most RAM. Cpu is summed over non-NaN values and is NaN only if all are
                    // NaN. The Gpu sum is capped at 100. Keep is the first non-null tag, and Count
                    // is the number of instances.
                    return new ProcInfo {
                        Pid = rep.Pid, Name = rep.Name,
                        Title = gr.Select(x => x.Title).FirstOrDefault(t => !string.IsNullOrEmpty(t)),
                        Cpu = gr.All(x => double.IsNaN(x.Cpu)) ? double.NaN : gr.Where(x => !double.IsNaN(x.Cpu)).Sum(x => x.Cpu),
                        RamMb = gr.Sum(x => x.RamMb),
                        Gpu = gr.All(x => double.IsNaN(x.Gpu)) ? double.NaN : Math.Min(100, gr.Where(x => !double.IsNaN(x.Gpu)).Sum(x => x.Gpu)),
                        HasWindow = gr.Any(x => x.HasWindow),
                        Keep = gr.Select(x => x.Keep).FirstOrDefault(k => k != null), Count = gr.Count()
                    }; }).ToList();
            // Sorting weights CPU ×40, MB/25 and GPU ×20, with NaN counted as 0. For example, Cpu
            // 5, 500 MB and Gpu 10 scores 200 + 20 + 200 = 420.
            return grouped.OrderByDescending(x => (double.IsNaN(x.Cpu) ? 0 : x.Cpu) * 40 + x.RamMb / 25.0 + (double.IsNaN(x.Gpu) ? 0 : x.Gpu) * 20).ToList();
        }

        // Достаточно заметный «жор железа» — есть совпадение по любому из показателей.
        public static bool Noticeable(ProcInfo p) { return p.Cpu >= 2 || p.RamMb >= 400 || (!double.IsNaN(p.Gpu) && p.Gpu >= 3); }

        /// <summary>
        /// Returns the raw "Utilization Percentage" instance collection, or null. A missing
        /// category or any exception turns GPU sampling off for good and records why.
        /// </summary>
        static object GpuRead()
        {
            if (!GpuAvailable) return null;
            try
            {
                if (!PerformanceCounterCategory.Exists("GPU Engine")) { GpuAvailable = false; GpuNote = "Счётчики «GPU Engine» отсутствуют"; return null; }
                return new PerformanceCounterCategory("GPU Engine").ReadCategory()["Utilization Percentage"];
            }
            catch (Exception e) { GpuAvailable = false; GpuNote = "Счётчики GPU недоступны: " + e.Message; return null; }
        }

        /// <summary>
        /// Returns null unless both readings exist. An instance seen only in the second reading is
        /// skipped, because a rate needs two samples. Values with the same pid and engine type are
        /// summed. Each pid then keeps its highest engine total, capped at 100. Example: 3D engines
        /// summing 30 plus VideoDecode 10 gives 30.
        /// </summary>
        static Dictionary<int, double> GpuCalc(object a, object b)
        {
            var ca = a as InstanceDataCollection; var cb = b as InstanceDataCollection;
            if (ca == null || cb == null) return null;
            // instance: pid_1234_luid_0x..._phys_0_eng_0_engtype_3D -> суммируем по pid и типу движка
            var per = new Dictionary<string, double>();
            foreach (InstanceData item in cb.Values)
            {
                string inst = item.InstanceName;
                if (!ca.Contains(inst)) continue;
                var prev = ca[inst];
                float v;
                try { v = CounterSample.Calculate(prev.Sample, item.Sample); } catch { continue; }
                int pi = inst.IndexOf("pid_", StringComparison.Ordinal);
                // This runs before the pi check, so with pi = -1 it searches from index 3. The
                // next check discards such names anyway.
                int li = inst.IndexOf('_', pi + 4);
                int engIdx = inst.IndexOf("engtype_", StringComparison.Ordinal);
                if (pi < 0 || li < 0) continue;
                // The pid text lies between "pid_" and the next underscore. The engine type is
                // everything after "engtype_", or empty if that marker is absent.
                string key = inst.Substring(pi + 4, li - pi - 4) + "|" + (engIdx >= 0 ? inst.Substring(engIdx + 8) : "");
                double cur; per.TryGetValue(key, out cur); per[key] = cur + v;
            }
            // Ключи — pid|engtype; для одного pid берём максимум по engtype
            var byPid = new Dictionary<int, double>();
            foreach (var kv in per)
            {
                int pid; if (!int.TryParse(kv.Key.Split('|')[0], out pid)) continue;
                double cur; byPid.TryGetValue(pid, out cur); byPid[pid] = Math.Max(cur, Math.Min(100, kv.Value));
            }
            return byPid;
        }

        // graceful: CloseMainWindow у приложений с окном
        public static string CloseGracefully(string name, int session)
        {
            // Returns null if at least one window accepted the close request. Otherwise it returns
            // the last error text, or a default message when no process in the session had a
            // window. CloseMainWindow only asks, so the process may keep running.
            int n = 0; string last = null;
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    if (p.SessionId != session) continue;
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    if (p.CloseMainWindow()) n++; else last = "окно не приняло запрос";
                }
                catch (Exception e) { last = e.Message; }
                finally { p.Dispose(); }
            }
            return n > 0 ? null : (last ?? "нет окна для штатного закрытия");
        }

        public static string Terminate(string name, int session)
        {
            // Kills every process with this name in the given session. Returns null if any was
            // killed; otherwise it returns the last exception message, or "процесс не найден" when
            // none matched.
            int n = 0; string last = null;
            foreach (var p in Process.GetProcessesByName(name))
            {
                try { if (p.SessionId != session) continue; p.Kill(); n++; }
                catch (Exception e) { last = e.Message; }
                finally { p.Dispose(); }
            }
            return n > 0 ? null : (last ?? "процесс не найден");
        }
    }
}
