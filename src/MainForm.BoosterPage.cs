/*
 * Tracks the live ping to the chosen game region and paints the booster page. OnSample takes each
 * ping result, where NaN means no reply, into a rolling list of at most 120 samples. It updates
 * the monitored region's median, keeps a 40-entry history and can restart the monitor on another
 * region. MonStats turns the newest samples into median, jitter and loss, and DrawBooster and
 * DrawStartButton paint those numbers on each repaint. The sample list is always read and written
 * under its own lock. Clicks are registered as delegates that flip flags such as regMenu, bstMore
 * or gameMenu, and the next paint reads those flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvraBex
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Adds one ping result and trims the list to the newest 120. The count n is read inside
        /// the same lock, so the failover check below works on a consistent length even if more
        /// samples arrive meanwhile.
        /// </summary>
        void OnSample(double v)
        {
            int n;
            lock (monSamples)
            {
                monSamples.Add(v);
                while (monSamples.Count > 120) monSamples.RemoveAt(0);
                n = monSamples.Count; monCount++;
            }
            // The stats cover the last 10 samples. If all ten are NaN, the median is NaN and
            // monReg.Median keeps its last good value.
            Tuple<double, double, double> st = MonStats(10);
            if (!double.IsNaN(st.Item1) && monReg != null)
            {
                monReg.Median = st.Item1;
                // A successful median clears the region's stored error.
                monReg.Error = null;
                // Every fifth sample adds the current median to the 40-entry history.
                if (monCount % 5 == 0)
                {
                    pingHist.Add(st.Item1);
                    while (pingHist.Count > 40) pingHist.RemoveAt(0);
                }
            }
            // Auto failover: the route stopped answering for 5s — switch.
            if (cfg.GetBool("bst.autoswitch", true) && n >= 5 && regions != null)
            {
                bool dead;
                // The route counts as dead only when the five newest samples are all NaN. The
                // check n >= 5 keeps n - 5 from going below zero.
                lock (monSamples) dead = monSamples.Skip(n - 5).All(double.IsNaN);
                // The fallback is the responding region with the lowest median, excluding the
                // current one. With equal medians, the stable OrderBy keeps list order.
                GameRegion alt = regions.Where(x => x.Ok && x.Id != monReg.Id).OrderBy(x => x.Median).FirstOrDefault();
                if (dead && alt != null)
                {
                    // The title is read before StopMonitor and StartMonitor run, so the toast
                    // names the region being left.
                    string cur = NodeTitle(monReg);
                    StopMonitor();
                    // The new region is written to the per-game key "region." + game.Id and saved
                    // before the monitor starts again.
                    cfg.Set("region." + game.Id, alt.Id);
                    cfg.Save();
                    StartMonitor();
                    Toast(cur + " не отвечает — переключились на " + NodeTitle(alt), false);
                }
            }
            // Requests a repaint, so DrawBooster shows the new sample.
            Invalidate();
        }

        // Median latency, jitter (mean step between consecutive pings) and loss
        // over the last `win` samples.
        Tuple<double, double, double> MonStats(int win)
        {
            List<double> all;
            // Copies at most the newest win samples while holding the lock. With fewer samples
            // stored it takes all of them, and with none it takes an empty list.
            lock (monSamples) all = monSamples.Skip(Math.Max(0, monSamples.Count - win)).ToList();
            List<double> ok = all.Where(x => !double.IsNaN(x)).ToList();
            // Loss is the percentage of NaN samples. For example, 2 NaN out of 10 gives 20. An
            // empty window gives NaN loss rather than dividing by zero.
            double loss = all.Count == 0 ? double.NaN : 100.0 * (all.Count - ok.Count) / all.Count;
            // With no replies, median and jitter are NaN while loss stays valid, which is 100
            // whenever samples exist.
            if (ok.Count == 0) return Tuple.Create(double.NaN, double.NaN, loss);
            List<double> s = ok.OrderBy(x => x).ToList();
            // For an odd count the median is the middle value, so [20,30,40] gives 30. For an even
            // count it averages the two middle values, so [20,30,40,50] gives 35.
            double med = s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
            double jit = 0;
            // Jitter walks the replies in arrival order, not the sorted list. Lost samples are
            // skipped, so the replies on either side of a gap are compared. For example, 20, 30,
            // 25 gives (10 + 5) / 2 = 7.5.
            for (int i = 1; i < ok.Count; i++) jit += Math.Abs(ok[i] - ok[i - 1]);
            // A single reply yields zero jitter instead of a division by zero.
            jit = ok.Count > 1 ? jit / (ok.Count - 1) : 0;
            return Tuple.Create(med, jit, loss);
        }

        // Human site name for the route node, taken from the game's own server
        // list rather than the raw datacenter code.
        string NodeTitle(GameRegion r)
        {
            if (r == null) return "";
            // For Fortnite the id is looked up in the Epic table, where entry [0] is the id and
            // entry [1] is the display name. An unknown id falls back to the upper-cased id.
            if (game != null && game.Id == "fortnite")
            {
                string[] e = GamePing.Epic.FirstOrDefault(x => x[0] == r.Id);
                return e == null ? r.Id.ToUpperInvariant() : e[1];
            }
            // Other games cut the region name at the first '(', then '-', then ','. For example,
            // "Stockholm, Sweden (sto)" becomes "Stockholm".
            string basis = r.Name.Split('(')[0];
            string city = basis.Split('-')[0];
            return city.Split(',')[0].Trim();
        }

        /// <summary>
        /// Short code shown in chips and on the start button. A null region gives an empty string.
        /// </summary>
        string NodeCode(GameRegion r) { return r == null ? "" : r.Id.ToUpperInvariant(); }

        /// <summary>
        /// NaN is muted. Up to 40 ms is the second accent and up to 80 ms is amber, so 35 is
        /// green-side, 60 is amber and 120 falls to the red accent.
        /// </summary>
        static Color PingColor(double ms)
        {
            if (double.IsNaN(ms)) return Fx.Muted2;
            if (ms <= 40) return Fx.SecondAccent;
            if (ms <= 80) return Fx.Amber;
            return Fx.Accent;   // red — used for bad ping only
        }

        /// <summary>
        /// Paints the whole booster page starting at a.Y. It returns the y where the content ends,
        /// which is below the settings link when collapsed and below the settings section when
        /// expanded.
        /// </summary>
        float DrawBooster(Graphics g, RectangleF a)
        {
            float y = a.Y;
            bool supported = GamePing.Supported(game);
            // The region list counts as ready only if it was loaded for the current game. After a
            // game switch the page shows waiting states until the new list arrives.
            bool ready = regions != null && game != null && regionsFor == game.Id;
            GameRegion route = RouteRegion();
            Tuple<double, double, double> st = MonStats(10);
            // Connected means the monitor is on and at least one of the last 10 samples got a
            // reply.
            bool conn = monOn && !double.IsNaN(st.Item1);

            // Status hero.
            float hh = Compact ? 156 : 170;
            RectangleF hero = new RectangleF(a.X, y, a.Width, hh);
            Fx.Card(g, hero, 0);
            float l = hero.X + 28, w = hero.Width - 56;
            float badgeH = Compact ? 50 : 56;
            float badgeW = Compact ? 250 : 280;
            // The action badge is anchored to the hero's top-right corner, 28 px in from the edge.
            RectangleF badge = new RectangleF(hero.Right - 28 - badgeW, hero.Y + 24, badgeW, badgeH);

            string statusText;
            string statusSub;
            Color sc;
            // The order of checks decides the status. No game comes first, then unsupported, then
            // a monitor error, which wins over a stale connected state, then connected, then
            // connecting.
            if (game == null)
            {
                statusText = "Выберите игру"; statusSub = "Регионы есть для Fortnite, CS2 и Dota 2"; sc = Fx.Muted;
            }
            else if (!supported)
            {
                statusText = "Нет регионов"; statusSub = "Для своего EXE список регионов неизвестен — выберите Fortnite, CS2 или Dota 2"; sc = Fx.Muted;
            }
            else if (monOn && monError != null)
            {
                statusText = "Нет ответа"; statusSub = NodeTitle(monReg) + ": " + monError; sc = Fx.Accent;
            }
            else if (conn)
            {
                statusText = "Подключено"; statusSub = "Напрямую до " + GamePing.ShortName(game, monReg) + " · пинг проверяется каждую секунду"; sc = Fx.SecondAccent;
            }
            else if (monOn || monPending)
            {
                statusText = "Подключение…"; statusSub = monPending ? "Получаем список регионов и пингуем их" : "Ждём ответ от " + NodeTitle(monReg); sc = Fx.Amber;
            }
            else
            {
                statusText = "Не подключено"; statusSub = "Трафик игры идёт напрямую через вашего провайдера"; sc = Fx.Muted;
            }

            // Animated status glyph: a live dot with a halo.
            float pulse = conn && animOn ? (float)(0.5 + 0.5 * Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds * 3.0)) : 0f;
            if (conn)
            {
                // The 24 px halo and the 12 px dot share one centre: the dot's top-left is (l,
                // Y+35) and the halo's is (l-6, Y+29).
                using (SolidBrush hb = new SolidBrush(Fx.A(sc, 0.18f * pulse)))
                    g.FillEllipse(hb, l - 6, hero.Y + 41 - 6 - 6, 24, 24);
                // Marks this frame as containing animation. Every animated element on the page
                // sets this flag.
                animating = true;
            }
            using (SolidBrush dot = new SolidBrush(sc))
                g.FillEllipse(dot, l, hero.Y + 41 - 6, 12, 12);
            Fx.Line(g, statusText, Fx.Bold(Compact ? 25 : 28), Fx.Text,
                new RectangleF(l + 24, hero.Y + 22, badge.X - l - 40, 40), StringAlignment.Near);
            Fx.Line(g, statusSub, Fx.Reg(13), Fx.Muted2,
                new RectangleF(l + 24, hero.Y + 62, badge.X - l - 40, 20), StringAlignment.Near);

            // Start / change-game button (top right)
            if (game == null || !supported)
            {
                // Without a usable game the badge becomes a picker, and clicking it only sets
                // gameMenu.
                Button(g, "bst:pick", badge, game == null ? "Выбрать игру" : "Сменить игру", "plus", 0, true,
                    delegate { gameMenu = true; });
            }
            else DrawStartButton(g, badge, route);

            using (Pen sep = new Pen(Fx.A(Fx.Ink, 0.06f), 1))
                g.DrawLine(sep, l, hero.Y + (Compact ? 92 : 100), l + w, hero.Y + (Compact ? 92 : 100));

            // Route strip: Regions → Access → Connection → Route
            string[] stepT = { "Регионы", "Доступ к узлу", "Соединение", "Маршрут" };
            // The state strings are "skip", "wait", "run", "ok", "warn" and "fail". They choose
            // each step's icon and subtitle colour in the loop below.
            string[] stepState = { "skip", "skip", "skip", "skip" };
            string[] stepSub = { "—", "—", "—", "—" };
            if (supported)
            {
                // While the list is loading, the subtitle shows how many regions are being pinged
                // once that number is known.
                if (regionBusy && !ready) { stepState[0] = "run"; stepSub[0] = regionTotal > 0 ? "Пингуем " + regionTotal : "Загрузка…"; }
                else if (!ready) { stepState[0] = "wait"; stepSub[0] = "Ожидание"; }
                else
                {
                    int ok = regions.Count(r => r.Ok);
                    // Step one succeeds if at least one region answered. An empty list is treated
                    // as a failure.
                    stepState[0] = regions.Count == 0 ? "fail" : (ok > 0 ? "ok" : "fail");
                    stepSub[0] = regions.Count == 0 ? "Нет списка (сеть?)" : ok + " из " + regions.Count + " отвечают";
                }
                int sampleCount;
                lock (monSamples) sampleCount = monSamples.Count;
                if (!monOn)
                {
                    stepState[1] = "wait"; stepSub[1] = "Ожидание";
                    stepState[2] = "wait"; stepSub[2] = "Ожидание";
                }
                else if (monError != null)
                {
                    stepState[1] = "fail"; stepSub[1] = monError;
                    stepState[2] = "skip"; stepSub[2] = "—";
                }
                else
                {
                    bool anyReply;
                    lock (monSamples) anyReply = monSamples.Any(v => !double.IsNaN(v));
                    // The access step is ok after any reply in the 120-sample window. It fails
                    // after 3 samples with no reply and is still running before that.
                    stepState[1] = anyReply ? "ok" : (sampleCount >= 3 ? "fail" : "run");
                    stepSub[1] = anyReply ? (monIp ?? "—") : (sampleCount >= 3 ? "Нет ответа" : "Подключение…");
                    // Stability is judged only after a reply and at least 5 samples, so the first
                    // seconds never show a warning.
                    if (!anyReply || sampleCount < 5) { stepState[2] = anyReply ? "run" : "wait"; stepSub[2] = anyReply ? "Проверяем…" : "Ожидание"; }
                    else
                    {
                        // The connection is marked unstable when loss over the last 10 samples is
                        // above 5% or jitter is above 12 ms. A single lost sample out of 10 is
                        // 10%, which already warns.
                        bool warn = st.Item3 > 5 || st.Item2 > 12;
                        stepState[2] = warn ? "warn" : "ok";
                        stepSub[2] = (warn ? "Нестабильно" : "Стабильно") + " · потери " + Num(st.Item3, 0) + " %";
                    }
                }
                stepState[3] = conn ? "ok" : "wait";
                stepSub[3] = route != null ? GamePing.ShortName(game, route) : "—";
            }
            // The strip sits just above the hero bottom in four equal columns, each w/4 wide.
            float si = hero.Bottom - (Compact ? 48 : 54);
            float cs = w / 4, stepX = l;
            for (int i = 0; i < 4; i++)
            {
                // Waiting and skipped steps show a dashed ring. Running steps add a spinner, and
                // other states get a filled stage icon.
                if (stepState[i] == "wait" || stepState[i] == "skip") DashedCircle(g, stepX, si + 2, 28);
                else if (stepState[i] == "run")
                {
                    DashedCircle(g, stepX, si + 2, 28);
                    Spinner(g, stepX + 5, si + 7, 18, Fx.Accent);
                    animating = true;
                }
                else
                {
                    StageIcon(g, stepState[i], stepX, si + 2, 28);
                }
                Fx.Line(g, stepT[i], Fx.Semi(14), Fx.Text, new RectangleF(stepX + 38, si - 1, cs - 46, 20), StringAlignment.Near);
                Fx.Line(g, stepSub[i], Fx.Reg(12.5f), stepState[i] == "fail" ? Fx.FailText : Fx.Muted2,
                    new RectangleF(stepX + 38, si + 18, cs - 46, 18), StringAlignment.Near);
                stepX += cs;
            }

            // Connection (your ping) + Route cards
            float y2 = hero.Bottom + Gap;
            float panH = Compact ? 318 : 340;
            RectangleF pan = new RectangleF(a.X, y2, a.Width, panH);
            Fx.Card(g, pan, 0);
            RectangleF rtIc = new RectangleF(l, pan.Y + 22, 40, 40);
            Fx.Fill(g, rtIc, 10, Fx.Inset);
            Icons.Draw(g, "route", new RectangleF(rtIc.X + 10, rtIc.Y + 10, 20, 20), Fx.Text, 1.7f);
            RectangleF rtSeg = new RectangleF(l + w - (Compact ? 230 : 250), pan.Y + 24, (Compact ? 230 : 250), 36);
            Fx.Line(g, "Маршрут до игры", Fx.Semi(16), Fx.Text, new RectangleF(rtIc.Right + 14, rtIc.Y - 1, rtSeg.X - rtIc.Right - 30, 22), StringAlignment.Near);
            Fx.Line(g, "Прямой маршрут — без чужих серверов и VPN", Fx.Reg(12.5f), Fx.Muted2,
                new RectangleF(rtIc.Right + 14, rtIc.Y + 21, rtSeg.X - rtIc.Right - 30, 19), StringAlignment.Near);
            // The segment index is fixed at 1. Picking index 0 only calls ShowNodeRouteHint.
            Segmented(g, "bst:mode", rtSeg, new[] { "Через узел WW", "Напрямую" }, 1,
                delegate(int i) { if (i == 0) ShowNodeRouteHint(); });
            // connection diagram (you → region → game)
            float cyD = pan.Y + (Compact ? 100 : 108);
            float nodeD = Compact ? 60 : 66;
            // The diagram places the user node at the left edge and the game node at the right
            // edge, each 10 px in. The region box is centred at their midpoint.
            float x1 = l + nodeD / 2 + 10;
            float x3D = l + w - nodeD / 2 - 10;
            float x2D = (x1 + x3D) / 2;
            RectangleF c1 = new RectangleF(x1 - nodeD / 2, cyD, nodeD, nodeD);
            RectangleF c2 = new RectangleF(x2D - 70, cyD - 10, 140, nodeD + 20);
            RectangleF c3 = new RectangleF(x3D - nodeD / 2, cyD, nodeD, nodeD);
            Color lk = conn ? Fx.A(Fx.SecondAccent, 0.75f) : Fx.A(Fx.Ink, 0.16f);
            using (Pen p = new Pen(lk, 2))
            {
                g.DrawLine(p, c1.Right + 6, cyD + nodeD / 2, c2.X - 6, cyD + nodeD / 2);
                g.DrawLine(p, c2.Right + 6, cyD + nodeD / 2, c3.X - 6, cyD + nodeD / 2);
            }
            // animated packets flowing along the connection
            if (conn && animOn)
            {
                // The phase wraps every 1.25 s. Each segment carries three dots a third apart
                // whose alpha sin(πt) fades them at both ends. For example, ph = 0.5 places the
                // dots at t = 0.5, 0.833 and 0.167.
                float ph = (float)(DateTime.Now.TimeOfDay.TotalSeconds * 0.8 % 1.0);
                for (int side = 0; side < 2; side++)
                {
                    float sxA = side == 0 ? c1.Right + 6 : c2.Right + 6;
                    float sxB = side == 0 ? c2.X - 6 : c3.X - 6;
                    for (int k = 0; k < 3; k++)
                    {
                        float t = (ph + k / 3f) % 1f;
                        float px = sxA + (sxB - sxA) * t;
                        float al = (float)Math.Sin(Math.PI * t);
                        using (SolidBrush pb = new SolidBrush(Fx.A(Fx.SecondAccent, al)))
                            g.FillEllipse(pb, px - 3, cyD + nodeD / 2 - 3, 6, 6);
                    }
                }
                animating = true;
            }
            using (SolidBrush cb = new SolidBrush(Fx.Inset)) g.FillEllipse(cb, c1);
            using (Pen bp = new Pen(Fx.A(Fx.Ink, 0.12f), 1.5f)) g.DrawEllipse(bp, c1);
            Icons.Draw(g, "user", new RectangleF(c1.X + nodeD * .30f, c1.Y + nodeD * .30f, nodeD * .40f, nodeD * .40f), Fx.Text, 1.7f);
            Fx.Center(g, "Вы", Fx.Semi(14), Fx.Text, new RectangleF(x1 - 80, c1.Bottom + 10, 160, 20));
            Fx.Fill(g, c2, Gap, Fx.CardHi);
            Fx.Stroke(g, c2, Gap, Fx.A(Fx.Ink, conn ? 0.14f : 0.08f), 1);
            // Without a route, the label shows a search or placeholder text depending on support
            // and loading state.
            string rt = route != null ? NodeTitle(route) : (supported ? (regionBusy ? "Поиск…" : "Регион") : "Нет данных");
            Fx.Center(g, rt, Fx.Semi(14), Fx.Text, new RectangleF(c2.X + 6, c2.Y + 10, c2.Width - 12, 20));
            if (route != null)
            {
                string code = NodeCode(route);
                float cw = Fx.Width(g, code, Fx.Bold(10.5f)) + 14;
                RectangleF chip = new RectangleF(x2D - cw / 2, c2.Y + 34, cw, 18);
                Fx.Fill(g, chip, 5, Fx.A(Fx.Ink, 0.08f));
                Fx.Center(g, code, Fx.Bold(10.5f), Fx.Text2, chip);
            }
            // Shows the live median when connected. Otherwise it shows the region's median from
            // the list ping, if that region responded.
            double shownPing = conn ? st.Item1 : (route != null && route.Ok ? route.Median : double.NaN);
            Fx.Center(g, double.IsNaN(shownPing) ? "—" : Ms(shownPing), Fx.Bold(15), double.IsNaN(shownPing) ? Fx.Muted2 : PingColor(shownPing),
                new RectangleF(c2.X, c2.Bottom - 30, c2.Width, 22));
            // The region box opens the menu only when the list is ready, has more than one region
            // and the monitor is off. The start button's side part and the settings row use the
            // same condition.
            if (supported && ready && regions.Count > 1 && !monOn)
                Reg("bst:region", c2, delegate { regMenu = !regMenu; });
            Fx.Fill(g, c3, Gap, Fx.Inset);
            if (game != null)
            {
                // Draws the game logo if the asset loads, otherwise the first letter of the name,
                // or "?" for an empty name. With no game, a target icon is shown instead.
                Image li = game.Logo == null ? null : Fx.Asset(game.Logo);
                if (li != null)
                    Fx.ImageRound(g, li, game.Logo, c3, Gap);
                else
                    Fx.Center(g, string.IsNullOrEmpty(game.Name) ? "?" : game.Name.Substring(0, 1).ToUpper(),
                        Fx.Bold(nodeD * .42f), Fx.Text, c3);
            }
            else Icons.Draw(g, "target", new RectangleF(c3.X + nodeD * .28f, c3.Y + nodeD * .28f, nodeD * .44f, nodeD * .44f), Fx.Muted2, 1.7f);
            Fx.Center(g, route != null ? GamePing.ShortName(game, route) : (game != null ? game.Name : "Игра"),
                Fx.Semi(14), Fx.Text, new RectangleF(x3D - 120, c3.Bottom + 10, 240, 20));

            // Connection stats row
            float sy = pan.Bottom - (Compact ? 76 : 82);
            using (Pen sepP = new Pen(Fx.A(Fx.Ink, 0.06f), 1))
                g.DrawLine(sepP, l, sy - Gap, l + w, sy - Gap);
            // The stats row uses the same 10-sample stats as the status. Each value shows "—"
            // while its condition is not met.
            string[] kv = { "IP-адрес узла", "Задержка", "Джиттер", "Потери" };
            string[] vv = {
                monOn && monIp != null ? monIp : "—",
                conn ? Ms(st.Item1) : "—",
                conn ? Num(st.Item2, 1) + " мс" : "—",
                monOn && !double.IsNaN(st.Item3) ? Num(st.Item3, 0) + " %" : "—" };
            // Jitter turns amber above 12 ms, matching the warn threshold above. Loss turns amber
            // at any value above zero.
            Color[] vc = { Fx.Text, conn ? PingColor(st.Item1) : Fx.Muted2,
                           conn ? (st.Item2 > 12 ? Fx.Amber : Fx.Text) : Fx.Muted2,
                           monOn && st.Item3 > 0 ? Fx.Amber : (monOn ? Fx.Text : Fx.Muted2) };
            float cs4 = w / 4;
            for (int i = 0; i < 4; i++)
            {
                Fx.Line(g, kv[i], Fx.Reg(12.5f), Fx.Muted2, new RectangleF(l + i * cs4, sy, cs4 - 10, 18), StringAlignment.Near);
                // Any "—" value is drawn muted whatever colour its column would use.
                Fx.Line(g, vv[i], Fx.Bold(17), vv[i] == "—" ? Fx.Muted2 : vc[i],
                    new RectangleF(l + i * cs4, sy + 20, cs4 - 10, 26), StringAlignment.Near);
            }

            // Settings
            float y3 = pan.Bottom + (Compact ? 18 : 22);
            string moreText = bstMore ? "Скрыть параметры" : "Регион, все регионы и параметры";
            Fx.Width(g, moreText, Fx.Semi(13));
            Link(g, "bst:more", a.X + 4, y3, moreText, delegate { bstMore = !bstMore; });
            y3 += 34;
            // When collapsed, the page ends at the link. The region menu is still drawn last in
            // either branch, so it paints over everything already on the page.
            if (!bstMore)
            {
                if (regMenu) DrawRegionMenu(g, c2);
                return y3;
            }
            var infoRows = new List<Tuple<string, string, Action>>();
            infoRows.Add(Tuple.Create("Регион", route != null ? NodeTitle(route) + " · " + NodeCode(route) : "—",
                supported && ready && regions.Count > 1 && !monOn ? (Action)delegate { regMenu = !regMenu; } : null));
            infoRows.Add(Tuple.Create<string, string, Action>("Узел", route != null ? route.Host : "—", null));
            infoRows.Add(Tuple.Create<string, string, Action>("Источник списка", supported ? Pretty(GamePing.SourceText(game.Id)) : "—", null));
            infoRows.Add(Tuple.Create<string, string, Action>("Проверка", "ICMP-пинг, 1 запрос в секунду", null));
            y3 = KvSection(g, a.X, y3, a.Width, "Подключение", infoRows);
            if (ready && regions.Count > 0) y3 = DrawRegionList(g, a.X, y3, a.Width);
            // The toggle keys and their defaults are bst.autostart false, bst.withgame true and
            // bst.autoswitch true. The autoswitch default matches the one OnSample reads.
            SectionStart(g, a.X, ref y3, a.Width, "Параметры", 3);
            Row(g, "Запускать вместе с программой", "Начать проверку сразу после запуска EvraBex", Fx.Muted2,
                HeaderH, delegate(RectangleF r) { ToggleKey(g, "bst:t1", r, "bst.autostart", false); }, false);
            Row(g, "Запускать вместе с игрой", "Начать проверку, когда EvraBex увидит процесс игры", Fx.Muted2,
                HeaderH, delegate(RectangleF r) { ToggleKey(g, "bst:t2", r, "bst.withgame", true); }, false);
            Row(g, "Автовыбор региона", "Если регион не отвечает 5 секунд — перейти на лучший из отвечающих", Fx.Muted2,
                HeaderH, delegate(RectangleF r) { ToggleKey(g, "bst:t3", r, "bst.autoswitch", true); }, true);
            if (regMenu) DrawRegionMenu(g, c2);
            return y3;
        }

        /// <summary>
        /// Draws a split button. The main part starts or stops the monitor, and the right 86 px
        /// part shows the region code and a chevron that opens the region menu.
        /// </summary>
        void DrawStartButton(Graphics g, RectangleF r, GameRegion route)
        {
            // The button is busy while the monitor is pending or while this game's region list is
            // still loading.
            bool busy = monPending || (regionBusy && (regions == null || regionsFor != game.Id));
            float sideW = 86;                       // width of the server part
            RectangleF mainRect = new RectangleF(r.X, r.Y, r.Width - sideW, r.Height);
            RectangleF sideRect = new RectangleF(r.Right - sideW, r.Y, sideW, r.Height);

            Color bgc = monOn ? Fx.Inset : Fx.SecondAccent;
            // On a light accent, where luma is above .62, the text is near-black. Otherwise it is
            // white.
            Color fgc = monOn ? Fx.Text : (Fx.Luma(Fx.SecondAccent) > .62f ? Color.FromArgb(16, 16, 18) : Color.White);
            // Hover levels ease toward 1 or 0 under their own animation keys, one for the main
            // part and one for the side part.
            float hm = Anim("h:bst:go", Hot("bst:go") ? 1f : 0f, 18);
            float hs = Anim("h:bst:side", Hot("bst:side") ? 1f : 0f, 18);
            // Pressed returns the press-adjusted rectangle and is enabled only when not busy.
            RectangleF rr = Pressed("bst:go", r, !busy);

            // Soft green glow behind the button while the booster is off.
            if (!monOn)
                for (int gi = 3; gi >= 1; gi--)
                    using (GraphicsPath gp = Fx.Round(new RectangleF(rr.X - gi * 3, rr.Y - gi * 2 + 4, rr.Width + gi * 6, rr.Height + gi * 4), 16 + gi * 3))
                    using (SolidBrush gb = new SolidBrush(Fx.A(Fx.SecondAccent, 0.05f + 0.03f * hm)))
                        g.FillPath(gb, gp);

            Fx.Fill(g, rr, 14, bgc);
            // The main-part hover tint stops sideW short of the right edge, so it does not cover
            // the server part.
            if (hm > 0.01f)
                using (GraphicsPath hp = Fx.Round(new RectangleF(rr.X, rr.Y, rr.Width - sideW, rr.Height), 14))
                using (SolidBrush hb = new SolidBrush(Fx.A(monOn ? Fx.Ink : Color.White, 0.08f * hm)))
                    g.FillPath(hb, hp);
            if (hs > 0.01f)
                using (SolidBrush hb = new SolidBrush(Fx.A(monOn ? Fx.Ink : Color.White, 0.08f * hs)))
                    g.FillRectangle(hb, sideRect.X, rr.Y, sideRect.Width - 8, rr.Height);
            DrawRipple(g, "bst:go", rr, 14, fgc);

            using (Pen dv = new Pen(Fx.A(fgc, 0.22f), 1))
                g.DrawLine(dv, sideRect.X, rr.Y + 12, sideRect.X, rr.Bottom - 12);

            string label = monOn ? "Остановить" : (busy ? "Подготовка…" : "Запустить");
            Font f = Fx.Semi(16);
            float cw = Fx.Width(g, label, f) + 28;
            // The icon and label are centred as one group. The width cw is the text width plus 28,
            // which is the 18 px icon and a 10 px gap.
            float sx = mainRect.X + (mainRect.Width - cw) / 2;
            if (busy && !monOn)
            {
                Spinner(g, sx, rr.Y + rr.Height / 2 - 9, 18, fgc);
                animating = true;
            }
            else
                Icons.Draw(g, monOn ? "stop" : "play", new RectangleF(sx, rr.Y + rr.Height / 2 - 9, 18, 18), fgc, 2);
            Fx.Line(g, label, f, fgc, new RectangleF(sx + 28, rr.Y, mainRect.Right - sx - 28, rr.Height), StringAlignment.Near);
            // A click stops a running monitor. While idle it starts one, unless the button is
            // busy, in which case the click does nothing.
            Reg("bst:go", mainRect, delegate
            {
                if (monOn) StopMonitor();
                else if (!busy) StartMonitor();
            });

            string code = route != null ? NodeCode(route) : "—";
            Fx.Line(g, code, Fx.Bold(14), fgc, new RectangleF(sideRect.X + 16, rr.Y, sideRect.Width - 40, rr.Height), StringAlignment.Near);
            Icons.Draw(g, "chevdown", new RectangleF(sideRect.Right - 28, rr.Y + rr.Height / 2 - 6, 12, 12), fgc, 1.8f);
            // The side part opens the region menu only for a ready list with more than one region
            // while the monitor is off.
            if (regions != null && regionsFor == game.Id && regions.Count > 1 && !monOn)
                Reg("bst:side", sideRect, delegate { regMenu = !regMenu; });
        }
    }
}
