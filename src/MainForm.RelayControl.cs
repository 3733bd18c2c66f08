/*
 * Measures and manages network routes for a boosted program on the "Acceleration" screen.
 * RouteCheck pings the target addresses directly and asks every relay node to probe them, filling
 * one RouteRow per path. BestRoute and ChosenRoute pick a row. RelayStart, RelayConnect and
 * RelayStop move bState through "off", "starting", "on" and "stopping": the tunnel is raised with
 * Relay.Up on a worker thread, and the result is applied on the UI thread through SafeInvoke.
 * StartRelayPing and RelayPingNow share the locked bPing history, and bPingGen acts as a
 * generation counter that stops stale ping loops. The remaining methods manage the program
 * library, the add menu and the status drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace EvraBex
{
    internal partial class MainForm : Form
    {
        // ---------- экран Ускорение ----------

        // замер маршрутов: напрямую до цели и через каждый узел WW
        void RouteCheck(BoostApp app, out List<RouteRow> rows, out string note, out string target, out string targetName)
        {
            // All out values are set first, so every return path leaves them defined; targets
            // collects the addresses to measure, with the region address first when there is one.
            rows = new List<RouteRow>();
            note = null;
            target = null;
            targetName = null;
            List<string> targets = new List<string>();

            // цель — регион игры: сохранённый в настройках или самый быстрый по замеру
            GameDef game = app.GameId == null ? null : GameDef.BuiltIn.FirstOrDefault(delegate (GameDef x) { return x.Id == app.GameId; });
            if (game != null && GamePing.Supported(game))
            {
                List<GameRegion> regions = GamePing.Regions(game);
                // The region saved for this game is used when its id matches one of the regions;
                // otherwise every region is measured with two samples and the fastest is taken.
                string pref = cfg.Get("region." + game.Id, "");
                GameRegion region = regions.FirstOrDefault(delegate (GameRegion x) { return x.Id == pref; });
                if (region == null)
                {
                    // The callback passed here always returns false.
                    GamePing.Measure(regions, 2, delegate { return false; });
                    region = GamePing.Best(regions);
                }
                if (region != null)
                {
                    try
                    {
                        // If resolving the region host throws, the catch leaves target null, and
                        // the sampled addresses below take its place.
                        target = Relay.Resolve(region.Host).ToString();
                        targets.Add(target);
                        targetName = GamePing.ShortName(game, region);
                    }
                    catch { }
                }
            }
            // к цели добавляем адреса, куда программа подключалась чаще всего
            lock (app)
            {
                // The program object is locked while its three most frequent addresses are read,
                // as TopNets is read under the same lock in RelayConnect; an address already added
                // for the region is not repeated.
                foreach (string ip in app.TopSamples(3))
                    if (!targets.Contains(ip)) targets.Add(ip);
            }
            // Fallback target: with no game region but samples [a, b], target becomes a and the
            // name reads "Name · a".
            if (target == null && targets.Count > 0)
            {
                target = targets[0];
                targetName = app.Name + " · " + target;
            }
            if (targets.Count == 0)
                note = "Запустите " + app.Name + " — EvraBex увидит, куда подключается программа, и сравнит маршруты";

            // The direct row is always first and has Node null, which is how BestRoute and
            // RelayConnect tell it apart from node rows.
            RouteRow direct = new RouteRow();
            rows.Add(direct);

            List<Thread> jobs = new List<Thread>();
            if (targets.Count > 0)
            {
                // Takes the median of four pings per target and averages the medians that
                // answered; Lost counts targets, not packets. Example: medians 30, NaN and 40 give
                // Leg 35 and Lost 1.
                Thread td = new Thread(delegate ()
                {
                    List<double> ms = new List<double>();
                    foreach (string ip in targets)
                    {
                        double p = IcmpMedian(ip, 4);
                        if (!double.IsNaN(p)) ms.Add(p);
                        else direct.Lost++;
                    }
                    if (ms.Count > 0)
                    {
                        direct.Leg = ms.Average();
                        direct.Total = direct.Leg;
                        return;
                    }
                    direct.Err = "нет ответа";
                });
                td.IsBackground = true;
                td.Start();
                jobs.Add(td);
            }

            // In demo mode no ticket is fetched: only the direct thread is awaited, then the place
            // name and node rows are filled with demo values.
            if (bDemo)
            {
                foreach (Thread x in jobs) x.Join(20000);
                targetName = DemoPlace(targetName ?? app.Name);
                DemoRoutes(rows, ref note);
                return;
            }

            Relay.Ticket tk = Relay.GetTicket(false);
            // A ticket error only sets the note when none is set yet; the "no_nodes" code gets a
            // message saying only the direct route is available.
            if (tk.Error != null)
                note = note ?? (tk.Code == "no_nodes" ? "Узлы WW ещё не подключены — пока доступен только прямой маршрут" : tk.Error);

            foreach (RelayNode node in tk.Nodes)
            {
                RouteRow row = new RouteRow { Node = node };
                rows.Add(row);
                // Each node is measured in its own thread, so all nodes run at once: Echo sends
                // four packets to the node, then Probe asks the node to reach every target.
                Thread t = new Thread(delegate ()
                {
                    int lost;
                    row.ToNode = Relay.Echo(row.Node, 4, out lost);
                    row.Lost = lost;
                    if (double.IsNaN(row.ToNode))
                    {
                        row.Err = "узел не отвечает";
                        return;
                    }
                    // With no targets, a node row keeps only its ToNode time, and Leg and Total
                    // stay unset.
                    if (targets.Count == 0) return;
                    string err;
                    double[] legs = Relay.Probe(row.Node, tk, targets.Select(delegate (string ip) { return new Relay.ProbeTarget { Ip = ip }; }).ToList(), 4, out err);
                    if (legs == null)
                    {
                        row.Err = err;
                        return;
                    }
                    // Only legs that answered are averaged. Example: ToNode 12 and legs 20, NaN,
                    // 30 give Leg 25 and Total 37.
                    List<double> answered = legs.Where(delegate (double x) { return !double.IsNaN(x); }).ToList();
                    if (answered.Count == 0)
                    {
                        row.Err = "цель не отвечает узлу";
                        return;
                    }
                    row.Leg = answered.Average();
                    row.Total = row.ToNode + row.Leg;
                });
                t.IsBackground = true;
                t.Start();
                jobs.Add(t);
            }

            // Each join waits up to 20 seconds; a thread still running after that stays in the
            // background and keeps writing to its row.
            foreach (Thread x in jobs) x.Join(20000);
        }

        /// <summary>
        /// Sends n pings with a one-second timeout, 80 ms apart, and keeps only successful round
        /// trips. The outer catch also covers failures creating Ping. Callers treat a NaN result as
        /// no answer.
        /// </summary>
        static double IcmpMedian(string ip, int n)
        {
            List<double> ms = new List<double>();
            try
            {
                using (Ping ping = new Ping())
                {
                    for (int i = 0; i < n; i++)
                    {
                        try
                        {
                            PingReply reply = ping.Send(IPAddress.Parse(ip), 1000);
                            if (reply.Status == IPStatus.Success) ms.Add(reply.RoundtripTime);
                        }
                        catch { }
                        Thread.Sleep(80);
                    }
                }
            }
            catch { }
            return Relay.Median(ms);
        }

        // узел берём, только если он быстрее прямого пути больше чем на 2 мс
        RouteRow BestRoute()
        {
            // Picks the fastest working node row. The direct row wins unless the node beats it by
            // more than 2 ms. Example: direct 40 and node 37 gives 39 < 40, so the node wins; node
            // 38.5 gives 40.5, so direct wins.
            if (bRoutes == null) return null;
            RouteRow direct = bRoutes.FirstOrDefault(delegate (RouteRow r) { return r.Node == null; });
            RouteRow best = bRoutes.Where(delegate (RouteRow r) { return r.Node != null && r.Ok; })
                                   .OrderBy(delegate (RouteRow r) { return r.Total; })
                                   .FirstOrDefault();
            // With no working node the direct row is returned even if it failed; in demo mode, or
            // when direct failed, the best node wins outright.
            if (best == null) return direct;
            if (direct == null || !direct.Ok || bDemo) return best;
            // The negated comparison also returns direct when either Total is NaN, since any
            // comparison with NaN is false.
            if (!(best.Total + 2 < direct.Total)) return direct;
            return best;
        }

        RouteRow ChosenRoute()
        {
            if (bRoutes == null) return null;
            // In manual mode the saved relay.node id is matched against each row's Key; a node
            // missing from this measurement falls back to the automatic choice.
            if (cfg.Get("relay.mode", "auto") == "auto") return BestRoute();
            string id = cfg.Get("relay.node", "");
            return bRoutes.FirstOrDefault(delegate (RouteRow r) { return r.Key == id; }) ?? BestRoute();
        }

        void RelayStart()
        {
            // Clicks during a transition are ignored.
            if (bState == "starting" || bState == "stopping") return;
            // Administrator rights are checked only outside demo mode.
            if (!bDemo && !FrameCapture.Elevated())
            {
                Toast("Ускорению нужны права администратора — перезапустите EvraBex", false);
                return;
            }
            bState = "starting";
            bMsg = null;
            bAddMenu = false;
            // замер устарел или сделан для другой программы — меряем заново
            if (bRoutes == null || bRouteFor != bSel.Id || (DateTime.Now - bRouteAt).TotalMinutes > 10)
                StartRouteCheck(RelayConnect);
            else
                RelayConnect();
            this.Invalidate();
        }

        void RelayConnect()
        {
            // The route check can finish after a stop, so RelayConnect proceeds only while still
            // "starting".
            if (bState != "starting") return;
            RouteRow r = ChosenRoute();
            // && binds tighter than ||, so this fails when there is no route, or when the chosen
            // direct row failed and every row failed.
            if (r == null || r.Node == null && !r.Ok && bRoutes.All(delegate (RouteRow x) { return !x.Ok; }))
            {
                bState = "off";
                bMsg = bRouteNote ?? "Не удалось измерить маршруты";
                Toast(bMsg, false);
                this.Invalidate();
                return;
            }
            List<BoostApp> active = ActiveApps();
            // When the direct path is chosen, no tunnel is raised: the state turns on and only the
            // ping loop runs.
            if (r.Node == null)
            {
                bState = "on";
                bOnAt = DateTime.Now;
                bActive = r;
                bMsg = "Напрямую быстрее — узел не нужен";
                StartRelayPing();
                this.Invalidate();
                return;
            }
            if (bDemo)
            {
                // Demo connect waits 1.7 s and then fills fake counters. Example: two active
                // programs give dNets between 14 and 18.
                new Thread(delegate ()
                {
                    Thread.Sleep(1700);
                    SafeInvoke(delegate
                    {
                        if (bState != "starting") return;
                        bState = "on";
                        bOnAt = DateTime.Now;
                        bActive = r;
                        bMsg = null;
                        bStats = null;
                        bRx0 = 0;
                        bTx0 = 0;
                        dNets = 6 + 4 * active.Count + dRnd.Next(0, 5);
                        StartRelayPing();
                        Toast("Ускорение включено · " + r.Node.Title, true);
                        this.Invalidate();
                    });
                }) { IsBackground = true }.Start();
                return;
            }
            // Builds the tunnel's network list off the UI thread: each active program's presets
            // and up to 256 frequent networks, plus the target as a single /32 host.
            new Thread(delegate ()
            {
                // сети, которые пойдут в туннель: пресеты программ и их частые адреса
                List<string> nets = new List<string>();
                foreach (BoostApp a in active)
                {
                    nets.AddRange(BoostLib.Preset(a));
                    lock (a) nets.AddRange(a.TopNets(256));
                }
                if (bTarget != null) nets.Add(bTarget + "/32");

                string err = null;
                bool ok = false;
                // A fresh ticket is fetched here rather than reusing the one from RouteCheck.
                Relay.Ticket tk = Relay.GetTicket(false);
                if (tk.Error != null) err = tk.Error;
                else ok = Relay.Up(r.Node, tk, nets, out err);

                // The outcome is applied on the UI thread, so state fields are written there only.
                SafeInvoke(delegate
                {
                    if (bState != "starting")
                    {
                        // пока подключались, ускорение выключили — туннель снимаем
                        if (ok) ThreadPool.QueueUserWorkItem(delegate { Relay.Down(); });
                        return;
                    }
                    if (!ok)
                    {
                        bState = "off";
                        bMsg = "Не подключились: " + err;
                        Toast(bMsg, false);
                        this.Invalidate();
                        return;
                    }
                    bState = "on";
                    bOnAt = DateTime.Now;
                    bActive = r;
                    bMsg = null;
                    bStats = null;
                    // Clears cached stats and stores the current traffic counters as baselines at
                    // connect time.
                    bStatsAt = DateTime.MinValue;
                    Relay.Stats s = Relay.GetStats();
                    bRx0 = s.Rx;
                    bTx0 = s.Tx;
                    bLearnAt = DateTime.MinValue;
                    StartRelayPing();
                    Toast("Ускорение включено · " + r.Node.Title, true);
                    this.Invalidate();
                });
            }) { IsBackground = true }.Start();
        }

        void RelayStop()
        {
            if (bState == "off" || bState == "stopping") return;
            // Whether a tunnel is up is read before bState changes. Raising bPingGen ends any ping
            // loop, and NetWatch is given an empty list.
            bool tunnel = bActive != null && bActive.Node != null;
            bState = "stopping";
            bPingGen++;
            NetWatch.Watch(new int[0]);
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (bDemo) Thread.Sleep(600);
                else if (tunnel || Relay.IsInstalled()) Relay.Down();
                SafeInvoke(delegate
                {
                    bState = "off";
                    bActive = null;
                    bMsg = null;
                    this.Invalidate();
                });
            });
            this.Invalidate();
        }

        // пинг раз в секунду, последние 90 значений; новый запуск гасит прежний поток
        void StartRelayPing()
        {
            // Each loop keeps its own gen and exits once bPingGen moves past it; the history is
            // cleared for the new run.
            int gen = ++bPingGen;
            lock (bPing) bPing.Clear();

            if (bDemo && bActive != null && bActive.Node != null)
            {
                // демо: пинг держится около измеренного итога, трафик и число сетей растут
                double baseMs = bActive.Total;
                lock (bPing) bPing.Add(baseMs);
                new Thread(delegate ()
                {
                    long rx = 0, tx = 0;
                    int tick = 0;
                    while (gen == bPingGen)
                    {
                        Thread.Sleep(1000);
                        if (gen != bPingGen) return;
                        // The demo value is clamped between base − 1.5 and base + 2 and rounded to
                        // 0.1 ms. Example: base 30 and Gauss 1 gives 30.7.
                        double ms = Math.Round(Math.Max(baseMs - 1.5, Math.Min(baseMs + 2, baseMs + Gauss() * 0.7)), 1);
                        rx += 38000 + dRnd.Next(0, 52000);
                        tx += 14000 + dRnd.Next(0, 22000);
                        tick++;
                        // Copies are taken so the UI delegate sees this tick's totals, not later
                        // ones.
                        long rx1 = rx;
                        long tx1 = tx;
                        // Every seventh tick adds one demo network until there are 40.
                        bool grow = tick % 7 == 0 && dNets < 40;
                        lock (bPing)
                        {
                            bPing.Add(ms);
                            while (bPing.Count > 90) bPing.RemoveAt(0);
                        }
                        SafeInvoke(delegate
                        {
                            if (gen != bPingGen) return;
                            bStats = new Relay.Stats { Rx = rx1, Tx = tx1, Ok = true };
                            if (grow) dNets++;
                            if (page == "booster") this.Invalidate();
                        });
                    }
                }) { IsBackground = true }.Start();
                return;
            }

            // The real loop pings bTarget once a second; with no target nothing runs. Lost replies
            // are stored as NaN, so they still take a slot in the 90-entry history.
            string ip = bTarget;
            if (ip == null) return;
            new Thread(delegate ()
            {
                using (Ping ping = new Ping())
                {
                    while (gen == bPingGen)
                    {
                        double ms = double.NaN;
                        try
                        {
                            PingReply reply = ping.Send(IPAddress.Parse(ip), 1000);
                            if (reply.Status == IPStatus.Success) ms = reply.RoundtripTime;
                        }
                        catch { }
                        lock (bPing)
                        {
                            bPing.Add(ms);
                            while (bPing.Count > 90) bPing.RemoveAt(0);
                        }
                        SafeInvoke(delegate
                        {
                            if (page == "booster") this.Invalidate();
                        });
                        Thread.Sleep(1000);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        // медиана по последним восьми ответам
        double RelayPingNow()
        {
            lock (bPing)
            {
                // Takes the last eight entries and drops NaN ones. Example: [20, NaN, 24, 22]
                // gives the median of 20, 24 and 22, which is 22.
                List<double> last = bPing.Skip(Math.Max(0, bPing.Count - 8))
                                         .Where(delegate (double x) { return !double.IsNaN(x); })
                                         .ToList();
                return Relay.Median(last);
            }
        }

        void AddApp(BoostApp a)
        {
            if (a == null) return;
            // Programs are matched by exe path, ignoring case; a known program is selected again
            // without a new entry, and the library is saved only when something was added.
            BoostApp have = bApps.FirstOrDefault(delegate (BoostApp x) { return string.Equals(x.Exe, a.Exe, StringComparison.OrdinalIgnoreCase); });
            if (have == null)
            {
                bApps.Add(a);
                have = a;
                BoostLib.Save(bApps);
            }
            SelectApp(have);
            bAddMenu = false;
            Toast(have.Name + " в библиотеке", true);
        }

        void SelectApp(BoostApp a)
        {
            // A program already in a route slot is not placed again; a toast explains how to
            // toggle it instead.
            if (InRoute(a))
            {
                Toast(a.Name + " уже в маршруте — «+» и «−» на иконке включают и выключают ускорение", true);
                return;
            }
            PutInSlot(a, -1);
        }

        void RemoveApp(BoostApp a)
        {
            // A program cannot be removed while acceleration is running for it. Otherwise its slot
            // is cleared, the library saved and the primary program updated.
            if (bState != "off" && ActiveApps().Contains(a))
            {
                Toast("Сначала выключите ускорение для " + a.Name, false);
                return;
            }
            int slot = Array.IndexOf(Slots(), a.Id);
            if (slot >= 0) ClearSlot(slot);
            bApps.Remove(a);
            BoostLib.Save(bApps);
            UpdatePrimary();
            this.Invalidate();
        }

        void PickBoostExe()
        {
            bAddMenu = false;
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Программа (*.exe)|*.exe", Title = "Игра, программа или браузер" })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    AddApp(BoostLib.FromExe(dlg.FileName, null));
            }
        }

        // меню «добавить»: найденные на ПК программы ищутся фоном один раз
        void OpenAddMenu()
        {
            // Toggles the menu. The PC scan starts only the first time it opens and not while a
            // scan is running; a failed scan stores an empty list, so it is not retried.
            bAddMenu = !bAddMenu;
            if (bAddMenu && bFound == null && !bFoundBusy)
            {
                bFoundBusy = true;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    List<BoostApp> found;
                    try { found = BoostLib.Found(); }
                    catch { found = new List<BoostApp>(); }
                    SafeInvoke(delegate
                    {
                        bFound = found;
                        bFoundBusy = false;
                        this.Invalidate();
                    });
                });
            }
            this.Invalidate();
        }

        RouteRow ShownRoute()
        {
            // While acceleration is on, the active route is shown; otherwise the route that would
            // be chosen now.
            if (!(bState == "on") || bActive == null) return ChosenRoute();
            return bActive;
        }

        static string NodeCode(RelayNode n)
        {
            // The first three characters of the node id, uppercased; "DIR" stands for the direct
            // route.
            if (n != null) return (n.Id.Length >= 3 ? n.Id.Substring(0, 3) : n.Id).ToUpperInvariant();
            return "DIR";
        }

        // если зелёный темы слишком блёклый, статус рисуется своим зелёным
        static Color StatusGreen()
        {
            // Saturation is computed as (max − min) / max. Example: (120, 130, 125) gives 10/130 ≈
            // 0.08, below 0.3, so a fixed green is used, darker on light themes.
            Color c = Fx.SecondAccent;
            int max = Math.Max(c.R, Math.Max(c.G, c.B));
            int min = Math.Min(c.R, Math.Min(c.G, c.B));
            float sat = max == 0 ? 0f : (float)(max - min) / max;
            if (sat >= 0.3f) return c;
            if (!Fx.Light) return Color.FromArgb(52, 199, 89);
            return Color.FromArgb(22, 158, 78);
        }

        float DrawRelay(Graphics g, RectangleF r)
        {
            // The shared accent is swapped only while drawing; finally restores it even if drawing
            // throws.
            Color keep = Fx.SecondAccent;
            Fx.SecondAccent = StatusGreen();
            try
            {
                return DrawRelayInner(g, r);
            }
            finally
            {
                Fx.SecondAccent = keep;
            }
        }

        static void StageDone(Graphics g, float x, float y, float d)
        {
            // Draws a 3 px larger halo at 14% opacity, a filled circle, and a check mark at 52% of
            // the diameter, centred.
            RectangleF r = new RectangleF(x, y, d, d);
            Fx.Fill(g, new RectangleF(x - 3, y - 3, d + 6, d + 6), d / 2 + 3, Fx.A(Fx.SecondAccent, 0.14f));
            Fx.Fill(g, r, d / 2, Fx.SecondAccent);
            Icons.Draw(g, "check", new RectangleF(x + d * 0.24f, y + d * 0.24f, d * 0.52f, d * 0.52f), Color.FromArgb(14, 22, 16), 2.6f);
        }
    }
}
