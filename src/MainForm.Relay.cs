/*
 * Runs the boost feature: loading the app library, learning app addresses, polling the tunnel and
 * checking routes. It also draws the network test details page. RelayInit loads the library once
 * and removes a leftover tunnel service; if the library is empty, it scans for games in the
 * background. RelayTick is throttled by timestamps and busy flags, and hands slow work to pool
 * threads. Their results come back through SafeInvoke, so fields such as bApps, bRunning, bStats
 * and bRoutes are only assigned inside those callbacks. OnNewAddress queues captured addresses for
 * one worker thread, and StartRouteCheck can chain into RelayConnect. DrawNetDetails draws the
 * page and registers click handlers that change config, picks and compare selection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace EvraBex
{
    internal partial class MainForm : Form
    {
        // ---------------- Boost: ускорение через tun2socks + порт WARP ----------------

        private static RelayNode DemoNode()
        {
            // Fixed demo node; DemoRoutes uses it as the accelerated route row.
            return new RelayNode { Id = "fra1", Name = "Франкфурт", Country = "DE", Host = "203.0.113.•" };
        }
        /// <summary>
        /// Returns one standard normal sample (mean 0, variance 1) from two uniform draws on dRnd.
        /// u1 = 1 − NextDouble lies in (0, 1], so Log is never taken of zero.
        /// </summary>
        private static double Gauss()
        {
            // Box–Muller: нормальное распределение для шумов, которые не бывают равномерными.
            double u1 = 1 - dRnd.NextDouble(), u2 = dRnd.NextDouble();
            return Math.Sqrt(-2 * Math.Log(u1)) * Math.Sin(2 * Math.PI * u2);
        }

        /// <summary>Сколько подсетей сейчас идёт через туннель (в демо — свой счётчик).</summary>
        private int RoutedNow { get { return bDemo ? dNets : Relay.RoutedCount; } }

        /// <summary>Адрес туннеля (в демо — постоянный).</summary>
        private string TunnelAddress { get { return bDemo ? "10.77.0.14" : Relay.UpAddress; } }

        /// <summary>Локации из списка приложений часто хранят как «ID00000026 · Германия».
        /// В демо остаётся часть до « · », к ней добавляется «Москва».</summary>
        private static string DemoPlace(string shortName)
        {
            // IndexOf gives -1 for a missing separator and null gives -1 too. sep > 0 also rejects
            // a separator at position 0, which keeps the whole string. Example: "ID00000026 ·
            // Германия" becomes "ID00000026 · Москва", and null becomes " · Москва".
            int sep = shortName == null ? -1 : shortName.IndexOf(" · ");
            string head = sep > 0 ? shortName.Substring(0, sep) : (shortName ?? "");
            return head + " · Москва";
        }

        /// <summary>Маршрут для демо: прямой путь всегда даёт DemoDirectMs, а узел
        /// ускорения — на несколько миллисекунд быстрее.</summary>
        private void DemoRoutes(List<RouteRow> rows, ref string note)
        {
            // rows[0] is taken as the direct route, so rows must already hold at least one entry
            // or this throws.
            RouteRow direct = rows[0];
            // Clears any real error and loss so the direct row always reads as a clean path of
            // DemoDirectMs.
            direct.Err = null; direct.Lost = 0; direct.Leg = direct.Total = DemoDirectMs;
            note = null;
            // Draws 14–16 ms rounded to 0.1, capped at DemoDirectMs − 3, so the node row is always
            // at least 3 ms faster than the direct row.
            double total = Math.Min(direct.Total - 3, Math.Round(14 + dRnd.NextDouble() * 2, 1));
            // The first hop is 62% of the total and the leg is the remainder. For example, total
            // 15.0 gives ToNode 9.3 and Leg about 5.7.
            RouteRow node = new RouteRow { Node = DemoNode(), ToNode = Math.Round(total * 0.62, 1) };
            node.Leg = total - node.ToNode;
            node.Total = total;
            rows.Add(node);
        }

        /// <summary>
        /// Safe to call on every tick: the bApps null check means only the first call loads
        /// anything.
        /// </summary>
        private void RelayInit()
        {
            if (bApps != null) return;
            bApps = BoostLib.Load();
            string sel = cfg.Get("relay.app", "");
            // Restores the saved selection by Id, falls back to the first app, and is null when
            // the library is empty.
            bSel = bApps.FirstOrDefault(a => a.Id == sel) ?? bApps.FirstOrDefault();
            // Snapshot mode keeps the loaded library but starts no service cleanup and no game
            // scan.
            if (snapshotMode) return;   // /shot — экран без перехвата ОС и без сети

            // сервис мог остаться, если программа прервалась; снимаем его в фоне,
            // чтобы не задерживать открытие окна
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Exceptions are swallowed, so a failing service query never blocks startup.
                try { if (Relay.IsInstalled()) Relay.Down(); } catch { }
            });
            // The slow game scan runs only when the stored library is empty.
            if (bApps.Count == 0)
                // поиск установленных игр долгий — выполняется в фоне
                ThreadPool.QueueUserWorkItem(delegate
                {
                    List<BoostApp> found;
                    // A failed scan is treated as finding nothing.
                    try { found = BoostLib.Found(); } catch { found = new List<BoostApp>(); }
                    SafeInvoke(new Action(delegate
                    {
                        // bFound keeps the whole scan result, including entries without a GameId
                        // that are not added to the library.
                        bFound = found;
                        // Checked again on the UI thread because bApps may have been filled while
                        // the scan ran.
                        if (bApps.Count == 0)
                        {
                            // Only entries with a GameId go into the library.
                            foreach (BoostApp a in found.Where(x => x.GameId != null)) bApps.Add(a);
                            if (bApps.Count > 0)
                            {
                                BoostLib.Save(bApps);
                                // в слотах пусто — ставим найденное, но никогда не перетираем свой выбор
                                if (Slots().All(q => q == null))
                                {
                                    // Slot strings hold three '|'-separated fields. Only the first
                                    // slot gets the found app and only it is switched on.
                                    cfg.Set("relay.slots", bApps[0].Id + "||");
                                    cfg.Set("relay.slotson", "1|0|0");
                                    cfg.Save();
                                }
                                // Runs only when apps were added; Invalidate below repaints in
                                // either case.
                                UpdatePrimary();
                            }
                        }
                        Invalidate();
                    }));
                });
        }

        /// <summary>При выходе: остановить проверки пинга, снять туннель, остановить
        /// перехват и сохранить выученные адреса приложений.</summary>
        public void RelayShutdown()
        {
            bPingGen++;    // останавливает следующие тесты
            try
            {
                // Teardown runs when a node is up or the service is still installed, so a
                // half-started tunnel is also removed.
                if (Relay.UpNode != null || Relay.IsInstalled()) Relay.Down();
            }
            catch { /* сервис недоступен — будет снят при следующем запуске */ }
            try { NetWatch.Stop(); } catch { }
            // Saves only when learning replaced the list, so an unchanged library is not rewritten
            // on exit.
            if (bApps != null && bLearnDirty) BoostLib.Save(bApps);
        }

        /// <summary>Идентификаторы всех процессов приложения по именам его исполняемых файлов.</summary>
        private static List<int> PidsOf(BoostApp a)
        {
            // Procs entries go straight to GetProcessesByName, so they are names without ".exe".
            // Each Process is disposed right after its Id is read, and the list is empty when
            // nothing runs.
            List<int> res = new List<int>();
            foreach (string p in a.Procs)
                foreach (Process pr in Process.GetProcessesByName(p)) { res.Add(pr.Id); pr.Dispose(); }
            return res;
        }

        /// <summary>
        /// Order per call: snapshot guard, lazy init, one-time capture start, 5-second learning,
        /// then either the demo route check or 2-second stats polling.
        /// </summary>
        private void RelayTick()
        {
            if (snapshotMode) return;              // статичный макет: ни перехвата, ни сети
            RelayInit();
            // With an empty library nothing else runs, including the demo route check and stats
            // polling.
            if (bApps.Count == 0) return;

            // перехват новых адресов поднимается не больше одного раза за запуск:
            // повторная попытка там, где был отказ, снова закончится отказом
            if (!NetWatch.Running && !bWatchTried && cfg.GetBool("relay.learn", true)
                && FrameCapture.Elevated())
            {
                // The flag is set before Start, so a Start that fails is not retried this run.
                // Capture also needs elevation and relay.learn, which defaults to on.
                bWatchTried = true;
                // The handler is attached before Start so no early address is lost.
                NetWatch.OnNew = OnNewAddress;
                NetWatch.Start();
            }

            // раз в 5 секунд в фоне доучиваем адреса приложений
            if (!bLearnBusy && (DateTime.Now - bLearnAt).TotalSeconds >= 5)
            {
                // The timestamp and busy flag are set on the UI thread before queuing, so later
                // ticks cannot start a second pass. Only the callback clears bLearnBusy.
                bLearnAt = DateTime.Now;
                bLearnBusy = true;
                var apps = bApps.ToList();                 // копия: bApps меняется из UI-потока
                // The active set and the on state are captured now, so the worker sees a
                // consistent view even if the UI changes meanwhile.
                var act = new HashSet<BoostApp>(ActiveApps());
                bool on = bState == "on" && bActive != null && bActive.Node != null;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    // какие ещё приложения из списка сейчас запущены, кроме наших
                    List<string> foreignProcs = null;
                    // Other apps are only looked for while boost is on with more than one active
                    // app; otherwise foreignProcs stays null and no message is built.
                    if (on && act.Count > 1)
                    {
                        var ownProcSets = new List<HashSet<string>>();
                        foreach (BoostApp a in apps.Where(act.Contains))
                            ownProcSets.Add(new HashSet<string>(a.Procs, StringComparer.OrdinalIgnoreCase));
                        var others = new List<string>();
                        foreach (BoostApp a in apps.Where(x => !act.Contains(x)))
                            foreach (string p in a.Procs) others.Add(p.ToLowerInvariant());
                        foreignProcs = new List<string>();
                        foreach (Process pr in Process.GetProcesses())
                        {
                            try
                            {
                                // Names are lowercased and, like the list entries (Procs), have
                                // no ".exe"; the sets for our own apps also ignore case.
                                string name = pr.ProcessName.ToLowerInvariant();
                                bool ours = ownProcSets.Any(s => s.Contains(name));
                                // A process counts as another app if its name contains a listed
                                // name, or a listed name contains "_" + name; for example "client"
                                // matches "game_client". A match with an active app's names wins
                                // and excludes it.
                                bool other = others.Any(q => name.Contains(q) || q.Contains("_" + name));
                                if (other && !ours) foreignProcs.Add(name);
                            }
                            catch { }
                            // Dispose sits outside the try, so it still runs when reading
                            // ProcessName throws for an exited process.
                            pr.Dispose();
                        }
                    }
                    List<BoostApp> learned;
                    // A failing learn pass yields an empty list, which below means bApps is left
                    // as it is.
                    try { learned = BoostLib.LearnAll(apps); }
                    catch { learned = new List<BoostApp>(); }
                    // which library apps are running now («запущена» on their tiles)
                    var running = new Dictionary<string, bool>();
                    // Running state is keyed by Id; apps sharing an Id overwrite each other, the
                    // last one winning.
                    foreach (BoostApp a in apps) running[a.Id] = PidsOf(a).Count > 0;
                    SafeInvoke(new Action(delegate
                    {
                        // Cleared first so the next pass can be scheduled five seconds after this
                        // one.
                        bLearnBusy = false;
                        bRunning = running;
                        if (page == "booster") Invalidate();
                        if (foreignProcs != null && foreignProcs.Count > 0)
                        {
                            bool shown = bState == "on";
                            // mine is the first process name found in the active node's connection
                            // lines, or null when no node is active.
                            string mine = bActive != null && bActive.Node != null ? BoostLib.ProcsIn(bActive.Node.ConnectionLines()).FirstOrDefault() : null;
                            // shown re-reads bState at callback time, so the wording follows the
                            // current state rather than the state when the pass started.
                            bMsg = "Другое приложение через WARP: " + string.Join(", ", foreignProcs.Distinct().ToArray())
                                   + (shown ? ". Расчёт трафика этого ПК — по изменению счётчиков." : ((mine != null ? " Наш экземпляр: " + mine : "."))
                                   + " Пинг этого приложения идёт по его маршруту.");
                        }
                        if (learned.Count > 0)
                        {
                            // The learned list replaces the library wholesale; the dirty flag
                            // makes RelayShutdown save it.
                            bApps = learned;
                            bLearnDirty = true;
                            if (page == "booster") Invalidate();
                        }
                    }));
                });
            }

            // в демо — один раз проверить маршруты, без сети и статистики туннеля
            if (bDemo)
            {
                // In demo the route check runs once per empty bRoutes, and only while idle with an
                // app selected and boost off. The return skips stats polling entirely.
                if (bRoutes == null && !bRouteBusy && bSel != null && bState == "off")
                    StartRouteCheck(null);
                return;
            }
            // Stats are polled at most every 2 seconds and only while a node is active.
            if (bState == "on" && bActive != null && bActive.Node != null
                && (DateTime.Now - bStatsAt).TotalSeconds >= 2)
            {
                bStatsAt = DateTime.Now;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Relay.Stats st = Relay.GetStats();
                    // IsRunning is read on the pool thread. If it reports false while the state is
                    // still "on" at callback time, boost is switched off.
                    bool alive = Relay.IsRunning();
                    SafeInvoke(new Action(delegate
                    {
                        bStats = st;
                        // туннель упал — ускорение выключено
                        if (!alive && bState == "on")
                        {
                            bState = "off"; bActive = null;
                            bMsg = "Туннель остановился — ускорение выключено";
                            Toast(bMsg, false);
                        }
                        if (page == "booster") Invalidate();
                    }));
                });
            }
        }

        /// <summary>Перехват увидел новый адрес: он копится в очереди, а отдельный поток
        /// раз в 150 мс добавляет подсети /24 в туннель.</summary>
        private void OnNewAddress(int pid, uint ip)
        {
            // The queue is shared with the worker under the same lock. Once 4096 addresses wait,
            // further ones are dropped until the worker drains them.
            lock (bNewIps) { if (bNewIps.Count < 4096) bNewIps.Enqueue(ip); }   // очередь ограничена
            // Only the first call creates the worker; it loops forever, sleeping 150 ms between
            // drains.
            if (bNewThread != null) return;
            bNewThread = new Thread(delegate()
            {
                for (;;)
                {
                    Thread.Sleep(150);
                    List<string> cidrs = new List<string>();
                    // Drains everything queued in one go and maps each address to its /24 with
                    // Net24. Duplicates are not merged here.
                    lock (bNewIps) { while (bNewIps.Count > 0) cidrs.Add(BoostLib.Net24(bNewIps.Dequeue())); }
                    // When no node is up, the drained prefixes are discarded, not re-queued.
                    if (cidrs.Count > 0 && Relay.UpNode != null) Relay.AddPrefixes(cidrs);
                }
            });
            // A background thread, so the endless loop does not keep the process alive on exit.
            bNewThread.IsBackground = true; bNewThread.Name = "RelayRoutes";
            bNewThread.Start();
        }

        /// <summary>
        /// Ignored while a check runs or no app is selected. The app is captured, so results are
        /// stored under bRouteFor for that app even if the selection changes.
        /// </summary>
        private void StartRouteCheck(Action then)
        {
            if (bRouteBusy || bSel == null) return;
            bRouteBusy = true; bRouteNote = null;
            BoostApp app = bSel;
            new Thread(delegate()
            {
                List<RouteRow> rows; string note, target, targetName;
                RouteCheck(app, out rows, out note, out target, out targetName);
                SafeInvoke(new Action(delegate
                {
                    bRouteBusy = false; bRoutes = rows; bRouteNote = note; bRouteFor = app.Id;
                    bRouteAt = DateTime.Now; bTarget = target; bTargetName = targetName;
                    Invalidate();
                    // The continuation runs only after the results are stored. A Start pressed during
                    // a check started without one (then == null) connects here.
                    if (then != null) then(); else if (bState == "starting") RelayConnect();
                }));
            }) { IsBackground = true }.Start();
            // Repaints at once so the busy state shows before results arrive.
            Invalidate();
        }

        // ---------------- сетевая диагностика: детали ----------------

        private void DrawNetDetails(Graphics g, RectangleF content)
        {
            float y = PageTitle(g, content, "Детали теста", false);
            float back = Fx.Width(g, "Пинг", Fx.Semi(13f)) + 52;
            // The button is sized to its text plus 52. A click returns to the target list and
            // resets scrolling.
            Button(g, "netd:back", new RectangleF(content.Right - back, content.Y + 2, back, 34f), "Пинг", "back", 1, true, delegate
            {
                netDetails = false; scrollY = 0;    // наружу, к списку целей
            });

            // The right column is 286 wide in compact mode and 340 otherwise; the left takes the
            // rest minus Gap.
            float side = Compact ? 286 : 340;
            RectangleF left = new RectangleF(content.X, y, content.Width - side - Gap, content.Bottom - y);
            RectangleF right = new RectangleF(left.Right + Gap, y, side, content.Bottom - y);
            NetRun shown = NetShown();

            // настройка
            float setupH = left.Width < MinH ? 150 : 118;
            // A card narrower than MinH gets 150 height to fit the count chips on a second row;
            // otherwise 118.
            RectangleF setup = new RectangleF(left.X, left.Y, left.Width, setupH);
            Fx.Card(g, setup, 0f);
            float x = setup.X + 24, ty = setup.Y + 20;
            Fx.Line(g, "Тестовый хост", Fx.Reg(13f), Fx.Muted2,
                    new RectangleF(x, ty, 110, 30), StringAlignment.Near);
            x += 112;
            string cur = cfg.Get("net.target", "1.1.1.1");
            foreach (TargetDef p in NetProbe.Presets)
            {
                float w = ChipW(g, p.Address);
                // Copied into a local so each chip's click handler keeps its own preset.
                TargetDef preset = p;
                Chip(g, "tg:" + p.Address, new RectangleF(x, ty, w, 30), p.Address, cur == p.Address,
                     delegate { cfg.Set("net.target", preset.Address); cfg.Save(); });
                x += w + 8;
            }
            // A stored target that matches no preset is shown selected on the custom chip,
            // labelled with the address.
            bool isCustom = !NetProbe.Presets.Any(p => p.Address == cur);
            string customLabel = isCustom ? cur : "Свой…";
            float wc = ChipW(g, customLabel);
            Chip(g, "tg:custom", new RectangleF(x, ty, wc, 30), customLabel, isCustom, AskTarget);
            x += wc + 24;
            // При узкой карточке ряд переносится: иначе «Запросов» и чипы выходят за правую
            // границу карточки и частично накладывают соседа.
            if (left.Width < MinH) { x = setup.X + 24; ty += 40; }
            Fx.Line(g, "Запросов", Fx.Reg(13f), Fx.Muted2,
                    new RectangleF(x, ty, 80, 30), StringAlignment.Near);
            x += left.Width < MinH ? 112 : 76;
            // ProbeCount decides which of the three count chips is highlighted; a click stores the
            // count in config.
            foreach (int cnt in new[] { 20, 40, 100 })
            {
                float w = ChipW(g, cnt.ToString());
                int captured = cnt;
                Chip(g, "cnt:" + cnt, new RectangleF(x, ty, w, 30), cnt.ToString(), ProbeCount == cnt,
                     delegate { cfg.Set("net.count", captured); cfg.Save(); });
                x += w + 8;
            }
            // Resets x so the footnote and the later cards share the setup card's left padding.
            x = setup.X + 24;   // дальше — левый край содержимого карточек
            Fx.Line(g, "ICMP echo, 32 байта · 250 мс · таймаут 1000 мс · сначала 12 запросов к шлюзу",
                    Fx.Reg(12f), Fx.Muted,
                    new RectangleF(x, setup.Bottom - 34, setup.Width - 48, 18f),
                    StringAlignment.Near);

            // результаты
            RectangleF card = new RectangleF(left.X, setup.Bottom + Gap, left.Width, 190);
            Fx.Card(g, card, 0f);
            BlockTitle(g, x, card.Y + 20, card.Width - 48,
                        shown == null ? "Результаты" : "Результаты · " + shown.Time.ToString("dd.MM.yyyy HH:mm:ss")
                                       + (shown.GameName != "" ? " · " + shown.GameName : ""), null);

            // At exactly MinH the table uses the narrow columns while the setup row stays
            // unwrapped.
            bool wide = left.Width > MinH;
            string[] head = wide ? new[] { "Цель", "Тип", "Запросов", "Медиана", "p95", "Джиттер", "Без ответа" }
                                 : new[] { "Цель", "Запр.", "Медиана", "p95", "Джиттер", "Без ответа" };
            // Both fraction sets sum to 1.0, so the last boundary lands at x + tw.
            float[] k = wide ? new[] { 0.27f, 0.15f, 0.11f, 0.12f, 0.10f, 0.11f, 0.14f }
                             : new[] { 0.32f, 0.12f, 0.15f, 0.13f, 0.13f, 0.15f };
            float tw = card.Width - 48;
            float ty2 = card.Y + 58;
            // xs holds column edges. With tw = 500 in wide mode the first column spans 135, and
            // each cell is drawn 6 narrower for spacing.
            float[] xs = new float[head.Length + 1]; xs[0] = x;
            for (int i = 0; i < head.Length; i++) xs[i + 1] = xs[i] + k[i] * tw;
            for (int i = 0; i < head.Length; i++)
                Fx.Line(g, head[i], Fx.Reg(12f), Fx.Muted, new RectangleF(xs[i], ty2, xs[i + 1] - xs[i] - 6f, 18f),
                        i == 0 ? StringAlignment.Near : StringAlignment.Far);
            ty2 += 26;

            // At most two rows, gateway then external; a missing probe is skipped.
            List<Probe> probes = shown == null ? new List<Probe>() : new Probe[] { shown.Gateway, shown.External }.Where(p => p != null).ToList();
            if (probes.Count == 0)
                Fx.Line(g, "Тестов ещё не было.", Fx.Reg(13f), Fx.Muted2,
                        new RectangleF(x, ty2, tw, 22f), StringAlignment.Near);
            foreach (Probe p in probes)
            {
                var cells = new List<string>
                {
                    (p.Role == "gateway" ? "Шлюз " : "Тест. хост ") + p.Address
                };
                if (wide) cells.Add("ICMP echo");
                // A failed probe shows dashes, then its error drawn over columns 1 to the end,
                // right-aligned.
                bool failed = p.Error != null;
                cells.Add(failed ? "—" : p.Sent.ToString());
                cells.Add(failed ? "—" : Ms(p.Median));
                cells.Add(failed ? "—" : Ms(p.P95));
                cells.Add(failed ? "—" : Ms(p.Jitter));
                cells.Add(failed ? "—" : Num(p.LossPct, 1) + " %");
                for (int i = 0; i < cells.Count; i++)
                {
                    Color c = i == 0 ? Fx.Text : Fx.Body;
                    // Only the loss column is tinted: amber for partial loss, accent when every
                    // request was lost.
                    if (i == cells.Count - 1 && !failed && p.Lost > 0) c = p.Lost == p.Sent ? Fx.Accent : Fx.Amber;
                    Fx.Line(g, cells[i], i == 0 ? Fx.Semi(13f) : Fx.Reg(13f), c,
                            new RectangleF(xs[i], ty2, xs[i + 1] - xs[i] - 6f, 22f),
                            i == 0 ? StringAlignment.Near : StringAlignment.Far);
                }
                if (failed)
                    Fx.Line(g, p.Error, Fx.Reg(12f), Fx.Amber,
                            new RectangleF(xs[1], ty2, xs[xs.Length - 1] - xs[1], 22f), StringAlignment.Far);
                ty2 += 30;
            }
            Fx.Wrap(g, "p95 — ближайший ранг; джиттер — среднее |ΔRTT| соседних ответов; "
                       + "без ответа — нет ответа за 1000 мс",
                    Fx.Reg(11.5f), Fx.Muted, new RectangleF(x, card.Bottom - 40, tw, 34), 2);

            // выводы
            RectangleF conclusionsCard = new RectangleF(left.X, card.Bottom + Gap, left.Width, left.Bottom - card.Bottom - Gap);
            Fx.Card(g, conclusionsCard, 0f);
            BlockTitle(g, x, conclusionsCard.Y + 20, conclusionsCard.Width - 48, "Выводы по этому тесту", null);
            float ry = conclusionsCard.Y + 56;
            if (shown == null)
                Fx.Line(g, "Появятся после теста.", Fx.Reg(13f), Fx.Muted2,
                        new RectangleF(x, ry, tw, 20f), StringAlignment.Near);
            else
                foreach (NetProbe.Finding f in NetProbe.Interpret(shown))
                {
                    // Stops listing findings once fewer than 38 pixels plus the 8 margin remain.
                    if (ry + 38 > conclusionsCard.Bottom - 8) break;
                    Dot(g, x + 2, ry + 9, LevelColor(f.Level), 8f);
                    Fx.Line(g, f.Title, Fx.Semi(13.5f), Fx.Text,
                            new RectangleF(x + 22, ry, tw - 22, 20f), StringAlignment.Near);
                    ry += 20;
                    // The wrap box is clamped to 18–52 high and 3 lines; ry advances by the height
                    // Wrap returns plus 10.
                    ry += Fx.Wrap(g, f.Text, Fx.Reg(12.5f), Fx.Muted2,
                                  new RectangleF(x + 22, ry, tw - 22, Math.Max(18f, Math.Min(52f, conclusionsCard.Bottom - ry - 6f))), 3) + 10;
                }

            // правая колонка: сравнение (если два теста отмечены) и история
            NetRun a = compareA == null ? null : history.FirstOrDefault(h => h.Id == compareA);
            // The compare card appears only when both ids still resolve to runs in history.
            NetRun b = compareB == null ? null : history.FirstOrDefault(h => h.Id == compareB);
            float rpos = right.Y;
            if (a != null && b != null)
            {
                RectangleF cmp = new RectangleF(right.X, right.Y, right.Width, 214f);
                Fx.Card(g, cmp, 0f);
                float hx = cmp.X + 22; float hw = cmp.Width - 44;
                BlockTitle(g, hx, cmp.Y + 18, hw - 30, "Сравнение", "compare");
                RectangleF closeRect = new RectangleF(cmp.Right - Gap - 30, cmp.Y + 14, 30, 30);
                if (Hot("cmp:close")) Fx.Fill(g, closeRect, 8f, Fx.A(Fx.Ink, .07f));
                Icons.Draw(g, "close", new RectangleF(closeRect.X + 10, closeRect.Y + 10, 10, 10), Hot("cmp:close") ? Fx.Text : Fx.Muted2, 1.5f);
                // Closing clears both ids, which hides the card on the next paint.
                Reg("cmp:close", closeRect, delegate { compareA = compareB = null; });
                Fx.Line(g, a.Time.ToString("dd.MM HH:mm") + " → " + b.Time.ToString("dd.MM HH:mm"),
                        Fx.Reg(12.5f), Fx.Muted2, new RectangleF(hx, cmp.Y + 44, hw, 18f), StringAlignment.Near);
                // A non-null string is the reason the runs cannot be compared and replaces the
                // table.
                string why = NetProbe.CanCompare(a, b);
                if (why != null)
                    Fx.Wrap(g, why, Fx.Reg(13f), Fx.Amber, new RectangleF(hx, cmp.Y + 70, hw, cmp.Bottom - cmp.Y - 80), 5);
                else
                {
                    var diffs = NetProbe.Compare(a, b);
                    string verdict = NetProbe.Summary(diffs);
                    Fx.Line(g, verdict, Fx.Semi(15.5f), verdict == "Стало лучше" ? Fx.SecondAccent : verdict == "Стало хуже" ? Fx.Accent : Fx.Text,
                            new RectangleF(hx, cmp.Y + 68, hw, 24f), StringAlignment.Near);
                    float yy = cmp.Y + 98;
                    foreach (NetProbe.Delta d in diffs)
                    {
                        Color c = d.Verdict == "better" ? Fx.SecondAccent : d.Verdict == "worse" ? Fx.Accent : Fx.Muted2;
                        // Percent metrics show one decimal; the others go through Ms.
                        string cell = d.Unit == "%" ? Num(d.A, 1) + " → " + Num(d.B, 1) + " %"
                                      : Ms(d.A) + " → " + Ms(d.B);
                        Fx.Line(g, d.Metric, Fx.Reg(12.5f), Fx.Body, new RectangleF(hx, yy, hw * .40f, 20f), StringAlignment.Near);
                        Fx.Line(g, cell, Fx.Semi(12.5f), Fx.Text, new RectangleF(hx + hw * .40f, yy, hw * .42f, 20f), StringAlignment.Far);
                        Fx.Line(g, d.Verdict == "better" ? "лучше" : d.Verdict == "worse" ? "хуже" : "≈",
                                Fx.Semi(12.5f), c, new RectangleF(hx + hw * .82f, yy, hw * .18f, 20f), StringAlignment.Far);
                        yy += 25;
                    }
                }
                // The history card starts below the compare card when one is shown.
                rpos = cmp.Bottom + Gap;
            }

            RectangleF hist = new RectangleF(right.X, rpos, right.Width, right.Bottom - rpos);
            Fx.Card(g, hist, 0f);
            float histX = hist.X + 22, histW = hist.Width - 44, histY = hist.Y + 18;
            BlockTitle(g, histX, histY, histW, "История", "history");
            Fx.Line(g, history.Count > 0
                        ? history.Count + " " + Plural(history.Count, "тест", "теста", "тестов") + " · отметьте два для сравнения"
                        : "Хранится на этом ПК",
                    Fx.Reg(12.5f), Fx.Muted2, new RectangleF(histX, histY + 26, histW, 18f), StringAlignment.Near);
            histY += 56;
            // место под кнопку «Сравнить выбранные» внизу карточки
            float hbound = hist.Bottom - Gap - 40 - 8;
            // Newest first. Rows stop before the reserved button area, so older runs are not drawn
            // when space runs out.
            foreach (NetRun h in history.AsEnumerable().Reverse())
            {
                if (histY + 44 > hbound) break;
                RectangleF rr = new RectangleF(histX - 8, histY, histW + 16, 44f);
                string key = "hist:" + h.Id;
                bool sel = picked.Contains(h.Id);
                // The highlighted row is the viewed run, or the last run when nothing was picked
                // to view.
                bool current = (viewRunId ?? (lastRun != null ? lastRun.Id : null)) == h.Id;
                if (current) Fx.Fill(g, rr, 10f, Fx.CardHi);
                else if (Hot(key)) Fx.Fill(g, rr, 10f, Fx.A(Fx.Ink, .03f));
                RectangleF box = new RectangleF(rr.X + 8, rr.Y + 13, 18, 18);
                Fx.Check(g, box, sel, Hot("pick:" + h.Id), true);
                NetRun captured = h;
                // Each row has two click zones: the 34-wide strip toggles the pick, and the rest
                // opens the run.
                Reg(key, new RectangleF(box.Right + 4, rr.Y, rr.Width - 34, rr.Height), delegate { viewRunId = captured.Id; });
                Reg("pick:" + h.Id, new RectangleF(rr.X, rr.Y, 34f, rr.Height), delegate
                {
                    // At most two picks are kept, dropping the earliest: picking A, B, then C
                    // leaves B, C.
                    if (picked.Contains(captured.Id)) picked.Remove(captured.Id);
                    else { picked.Add(captured.Id); while (picked.Count > 2) picked.RemoveAt(0); }
                });
                Probe ext = h.External;
                Fx.Line(g, h.Time.ToString("dd.MM HH:mm") + " · " + (ext != null ? ext.Address : "—"),
                        Fx.Semi(13f), Fx.Text, new RectangleF(box.Right + 12, rr.Y + 3, histW - 40, 20f), StringAlignment.Near);
                // Offline runs and runs with no external requests show a short status instead of
                // metrics.
                string st = h.Offline ? "без сети"
                            : ext != null && ext.Sent != 0
                                ? Ms(ext.Median) + " · p95 " + Ms(ext.P95) + " · без ответа " + Num(ext.LossPct, 0) + " % · " + ext.Sent + " запр."
                                : "нет данных";
                Fx.Line(g, st, Fx.Reg(12f), Fx.Muted2,
                        new RectangleF(box.Right + 12, rr.Y + 22, histW - 40, 18f), StringAlignment.Near);
                histY += 46;
            }
            if (history.Count == 0)
                Fx.Wrap(g, "Каждый тест сохраняется: цель, тип проб и все ответы.",
                        Fx.Reg(13f), Fx.Muted2, new RectangleF(histX, histY, histW, 40f), 2);
            bool canCmp = picked.Count == 2;
            Button(g, "hist:compare", new RectangleF(histX, hist.Bottom - Gap - 40, histW, 40f),
                   canCmp ? "Сравнить выбранные" : "Отметьте два теста", "compare", 1, canCmp,
                   delegate
                   {
                       // Sorted by time, so compareA is always the earlier run, matching the "a →
                       // b" header.
                       List<NetRun> two = history.Where(h => picked.Contains(h.Id)).OrderBy(h => h.Time).ToList();
                       if (two.Count == 2) { compareA = two[0].Id; compareB = two[1].Id; }
                   });
        }

    }
}
