/*
 * Measures a game's frame rate by running an external PresentMon executable against the game's
 * process id, waiting for it to write a CSV of frame times, and reducing that CSV to average FPS,
 * 95th-percentile frame time and 1% low FPS. Locate finds the executable and caches the result for
 * five seconds per configured path, while Elevated and PerfLogUser check permissions once and keep
 * the answer. Status and ShortStatus combine these checks, in the same order, into a readiness
 * message. Capture blocks while the tool runs and then passes the file's lines to Analyze.
 * CanCompare is meant to gate Compare, which reads both runs without a null check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace EvraBex
{
    /// <summary>
    /// Независимое от игровой метрики измерение FPS: кадры показа видеокарта считает сама через
    /// ETW-сессию «Present», а внешний лог PresentMon (с github.com/GameTechDev/PresentMon) их
    /// забирает и пишет CSV. Локальный процесс в surface игры не внедряется — только свой процесс
    /// читает чужой лог.
    /// </summary>
    static class FrameCapture
    {
        /// <summary>
        /// Tried first by LocateNow, and also part of the cache key in Locate.
        /// </summary>
        public static string ConfiguredPath;          // путь к PresentMon.exe, заданный в настройках

        /// <summary>
        /// A null result is cached as well, so a missing executable is searched for again at most
        /// once every five seconds.
        /// </summary>
        static string locCache;                        // кеширование результата (локатор дёргается часто)
        static DateTime locAt = DateTime.MinValue;
        /// <summary>
        /// Records which ConfiguredPath the cached result belongs to, so changing the setting
        /// forces a fresh search.
        /// </summary>
        static string locFor;

        /// <summary>Ищем PresentMon: свой путь → tools/ рядом с приложением → папка приложения → PATH.</summary>
        public static string Locate()
        {
            // locAt still at MinValue means no search has been done yet.
            if (locAt != DateTime.MinValue && (DateTime.Now - locAt).TotalSeconds < 5 && locFor == ConfiguredPath)
                return locCache;
            locCache = LocateNow();
            locAt = DateTime.Now;
            locFor = ConfiguredPath;
            return locCache;
        }

        /// <summary>
        /// Candidates are collected in priority order and the first one that exists wins. A
        /// configured path that doesn't exist falls through to the discovered files. The wildcard
        /// also matches versioned file names.
        /// </summary>
        static string LocateNow()
        {
            var cand = new List<string>();
            if (!string.IsNullOrEmpty(ConfiguredPath)) cand.Add(ConfiguredPath);
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var dir in new[] { Path.Combine(baseDir, "tools"), baseDir })
            {
                // Folders that can't be read are skipped silently, so one bad entry never aborts
                // the search.
                try
                {
                    if (Directory.Exists(dir))
                        cand.AddRange(Directory.GetFiles(dir, "PresentMon*.exe"));
                }
                catch { }
            }
            // An unset PATH becomes an empty string. Blank entries produced by the split are
            // skipped below.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                try
                {
                    if (dir.Trim().Length > 0 && Directory.Exists(dir))
                        cand.AddRange(Directory.GetFiles(dir, "PresentMon*.exe"));
                }
                catch { }
            }
            // берём первый реально существующий путь
            return cand.FirstOrDefault(File.Exists);
        }

        /// <summary>Захват кадров (ETW) идёт из своего процесса: нужны права админа — тогда у
        /// дочернего PresentMon они есть тоже (он наследует токен) — либо членство в группе
        /// «Пользователи журналов производительности».</summary>
        static int elevated = -1, perfUser = -1;

        /// <summary>
        /// -1 means not yet checked. Any failure counts as not elevated, and the answer is kept for
        /// the life of the process.
        /// </summary>
        public static bool Elevated()
        {
            if (elevated < 0) try
                {
                    elevated = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) ? 1 : 0;
                }
                catch { elevated = 0; }
            return elevated == 1;
        }

        /// <summary>Текущий пользователь в группе «Пользователи журналов производительности»
        /// (S-1-5-32-559).</summary>
        public static bool PerfLogUser()
        {
            // Same caching scheme as Elevated, using the well-known SID of the built-in group
            // instead of the Administrator role.
            if (perfUser < 0) try
                {
                    perfUser = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(
                        new SecurityIdentifier("S-1-5-32-559")) ? 1 : 0;
                }
                catch { perfUser = 0; }
            return perfUser == 1;
        }

        /// <summary>Диагностика для страницы замера: почему сейчас не измерить (null — всё готово).</summary>
        public static string Status(bool gameRunning)
        {
            // Only the first problem is reported: tool missing, then rights, then game state.
            if (Locate() == null)
                return "PresentMon не найден — положите PresentMon.exe в папку tools рядом с EvraBex или укажите путь в настройках";
            if (!Elevated() && !PerfLogUser())
                return "Для захвата кадров (ETW) нужны права администратора или группа «Пользователи журналов производительности»";
            if (!gameRunning)
                return "Игра не запущена — замер привязывается к процессу выбранной игры";
            return null;
        }

        /// <summary>Короткий вариант для подсказок (null — готово).</summary>
        public static string ShortStatus(bool gameRunning)
        {
            // Same checks in the same order as Status, with shorter text.
            if (Locate() == null) return "PresentMon не найден";
            if (!Elevated() && !PerfLogUser()) return "Нет прав на захват ETW";
            if (!gameRunning) return "Игра не запущена";
            return null;
        }

        /// <summary>
        /// Один прогон замера. Блокирует (вызывать в фоновом потоке): PresentMon пишет на
        /// <paramref name="seconds"/> секунд, после этого разбираем CSV.
        /// </summary>
        public static FpsRun Capture(string exe, int pid, int seconds, Func<bool> cancelled, out string error)
        {
            error = null;
            // The pid and tick count make the file name unique per run. The finally block deletes
            // the file on every exit path.
            string csv = Path.Combine(Path.GetTempPath(), "evrabex_pm_" + pid + "_" + DateTime.Now.Ticks + ".csv");
            int major = 0;
            // If the version can't be read, major stays 0 and the 2.x double-dash syntax is used.
            try { major = FileVersionInfo.GetVersionInfo(exe).FileMajorPart; } catch { }
            // флаги PresentMon 1.x — одиночное тире, 2.x — двойное
            string dash = major == 1 ? "-" : "--";
            // For pid 1234, 30 seconds and a 2.x build, the arguments start with "--process_id
            // 1234 --output_file "<temp csv>" --timed 30 --terminate_after_timed". The session
            // name is fixed rather than per run.
            string args = dash + "process_id " + pid + " " + dash + "output_file \"" + csv + "\" "
                        + dash + "timed " + seconds + " " + dash + "terminate_after_timed "
                        + dash + "stop_existing_session " + dash + "session_name EvraBex "
                        + (major == 1 ? "-no_top" : "--no_console_stats");

            // Output is redirected so that the tool's messages can be attached to an error when no
            // CSV appears.
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = true
            };
            try
            {
                using (var p = Process.Start(psi))
                {
                    var sw = Stopwatch.StartNew();
                    // Polls every 200 ms so cancellation is noticed quickly. The hard limit is the
                    // run length plus 20 s, so a 30 s run is killed after 50 s.
                    while (!p.WaitForExit(200))
                    {
                        if (cancelled() || sw.Elapsed.TotalSeconds > seconds + 20)
                        {
                            try { p.Kill(); } catch { }
                            // cancelled() is queried again to pick the message, so the wording
                            // follows its current value.
                            error = cancelled() ? "Замер отменён" : "PresentMon не завершился вовремя";
                            return null;
                        }
                    }
                    // Both streams are read only after the process has exited. Only the first 200
                    // characters go into the error.
                    string diag = (p.StandardError.ReadToEnd() + " " + p.StandardOutput.ReadToEnd()).Trim();
                    if (!File.Exists(csv))
                    {
                        error = "PresentMon не записал данные" + (diag.Length > 0 ? ": " + diag.Substring(0, Math.Min(200, diag.Length)) : "");
                        return null;
                    }
                }
                // Analyze runs after the process has been disposed. Seconds and Source are filled
                // in here because Analyze doesn't know them.
                var run = Analyze(File.ReadAllLines(csv), out error);
                if (run != null) { run.Seconds = seconds; run.Source = "PresentMon " + (major > 0 ? major.ToString() : "?") + ".x · pid " + pid; }
                return run;
            }
            catch (Exception e)
            {
                // Covers start failures as well as errors reading the CSV.
                error = "Не удалось запустить PresentMon: " + e.Message;
                return null;
            }
            finally { try { File.Delete(csv); } catch { } }
        }

        /// <summary>CSV PresentMon → средний FPS и p95 времени кадра.</summary>
        public static FpsRun Analyze(string[] lines, out string error)
        {
            error = null;
            // One line or fewer means there is no data row below the header.
            if (lines.Length < 2) { error = "Нет кадров: игра не выводила изображение во время замера"; return null; }
            var header = lines[0].Split(',');
            // FrameTime is preferred when both columns exist. The header is split on plain commas,
            // with no quote handling.
            string col = header.Contains("FrameTime") ? "FrameTime" : (header.Contains("MsBetweenPresents") ? "MsBetweenPresents" : null);
            if (col == null) { error = "В CSV нет столбца FrameTime/MsBetweenPresents"; return null; }
            int idx = Array.IndexOf(header, col);

            var frames = new List<double>();
            for (int i = 1; i < lines.Length; i++)
            {
                var c = lines[i].Split(',');
                // Rows too short to reach the column are ignored.
                if (c.Length <= idx) continue;
                double ms;
                // Values that fail to parse, or that fall outside (0, 5000) ms, are dropped.
                if (double.TryParse(c[idx], NumberStyles.Float, Store.Inv, out ms) && ms > 0 && ms < 5000) frames.Add(ms);
            }
            if (frames.Count < 30) { error = "Слишком мало кадров (" + frames.Count + ") для расчёта"; return null; }

            var sorted = frames.OrderBy(x => x).ToList();
            // With 100 frames, Ceiling(95) - 1 gives index 94, the 95th-fastest frame.
            int i95 = (int)Math.Ceiling(0.95 * sorted.Count) - 1;             // 95% кадров не медленнее этого
            // 100 frames average the single slowest frame, and 250 frames average the slowest 3.
            int n1 = Math.Max(1, (int)Math.Ceiling(sorted.Count * 0.01));     // худшие 1% (FPS-1% low)
            double low1Ms = sorted.Skip(sorted.Count - n1).Average();

            // AvgFps is 1000 over the mean frame time, not the mean of per-frame FPS. The Id has
            // one-second resolution.
            return new FpsRun { Id = DateTime.Now.ToString("yyyyMMdd-HHmmss"), Time = DateTime.Now,
                Frames = frames.Count, Column = col,
                AvgFps = 1000.0 / frames.Average(),
                P95Ms = sorted[Math.Max(0, i95)],
                Low1Fps = 1000.0 / low1Ms };
        }

        /// <summary>Можно ли сравнить два прогона: та же игра и та же длительность? Возвращает причину отказа или null.</summary>
        public static string CanCompare(FpsRun a, FpsRun b)
        {
            // The checks run in order and return the first mismatch.
            if (a == null || b == null) return "Нужны два прогона.";
            if (a.GameId != b.GameId) return "Прогоны сделаны в разных играх.";
            if (a.Seconds != b.Seconds) return "Разная длительность прогонов (" + a.Seconds + " и " + b.Seconds + " с).";
            return null;
        }

        /// <summary>
        /// A and B hold the two runs' values in the metric's own unit.
        /// </summary>
        public class FpsDelta { public string Metric, Unit, Verdict; public double A, B; }   // Verdict: better | worse | same

        public static List<FpsDelta> Compare(FpsRun a, FpsRun b)
        {
            var ds = new List<FpsDelta>();
            // 120 vs 125 FPS gives a threshold of Max(2, 3.75) = 3.75. The difference of 5 exceeds
            // it, so the verdict is "better".
            double fpsThreshold = Math.Max(2, 0.03 * Math.Max(a.AvgFps, b.AvgFps));     // FPS ловится грубее, порог щедрее
            ds.Add(new FpsDelta { Metric = "Средний FPS", Unit = "", A = a.AvgFps, B = b.AvgFps,
                Verdict = Math.Abs(b.AvgFps - a.AvgFps) < fpsThreshold ? "same" : (b.AvgFps > a.AvgFps ? "better" : "worse") });
            // A lower p95 is better. For 20 ms vs 20.8 ms the threshold is Max(0.5, 1.04) = 1.04,
            // so the verdict is "same".
            double p95Threshold = Math.Max(0.5, 0.05 * Math.Max(a.P95Ms, b.P95Ms));
            ds.Add(new FpsDelta { Metric = "p95 времени кадра", Unit = "мс", A = a.P95Ms, B = b.P95Ms,
                Verdict = Math.Abs(b.P95Ms - a.P95Ms) < p95Threshold ? "same" : (b.P95Ms < a.P95Ms ? "better" : "worse") });
            return ds;
        }
    }
}
