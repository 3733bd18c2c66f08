/*
 * Draws the "Check" card on the home page and the whole "Network" tab from the state of the
 * network check: netBusy, netOrigin, liveRun, flow, the run history and the selected run. Both
 * pages start the same check through StartNet and cancel it through CancelNet. netOrigin records
 * which page started the check, so only that page shows a cancel button and the other shows a
 * disabled one. NetShown picks which run the Network tab displays. Plural picks a Russian word
 * form for a count.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Runtime;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace EvraBex
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Lays out the card from fixed offsets off cc. The action button is right-aligned, and the
        /// title and status texts are narrowed to end before btn.X.
        /// </summary>
        private void DrawCheckCard(Graphics g, RectangleF cc)
        {
            Fx.Card(g, cc, 0f);
            float x = cc.X + 24f, w = cc.Width - 48f;
            DrawGameLogo(g, game, new RectangleF(x, cc.Y + 24f, 52f, 52f));
            float btnW = Compact ? 196 : 216;
            RectangleF btn = new RectangleF(cc.Right - 24 - btnW, cc.Y + 25f, btnW, 50f);

            Fx.Line(g, game == null ? "Игра не выбрана" : "Проверка игры · " + game.Name,
                Fx.Semi(Compact ? 18 : 20), Fx.Text, new RectangleF(x + 68, cc.Y + 24f, btn.X - x - 80, 28f), StringAlignment.Near);
            // A nonzero gamePid is treated as "game is running". It only changes the status dot
            // colour and text.
            bool running = gamePid != 0;
            if (game != null)
            {
                Dot(g, x + 69, cc.Y + 64f, running ? Fx.SecondAccent : Fx.Muted, 8f);
                Fx.Line(g, running ? "Игра запущена · " + game.Exe : "Игра не запущена · профиль хранится на этом ПК",
                    Fx.Reg(13f), running ? Fx.Text2 : Fx.Muted2, new RectangleF(x + 84, cc.Y + 54f, btn.X - x - 96, 22f), StringAlignment.Near);
            }
            else
                Fx.Line(g, "Выберите игру в списке рядом с заголовком", Fx.Reg(13f), Fx.Muted2, new RectangleF(x + 68, cc.Y + 54f, btn.X - x - 80, 22f), StringAlignment.Near);

            // netHere is true only when a check is running and netOrigin is "home". If the check
            // was started from the Network tab, the check button below is shown disabled
            // (!netBusy) instead of a cancel button.
            bool netHere = netBusy && netOrigin == "home"; // проверка запущена отсюда
            if (game == null)
                Button(g, "home:pick", btn, "Выбрать игру", "plus", 0, true, () => gameMenu = true);
            else if (netHere)
                Button(g, "home:cancel", btn, CancelRequested ? "Останавливаем…" : "Отменить", "stop", 1, !CancelRequested, CancelNet);
            else
                Button(g, "home:check", btn, flow == "applied" ? "Повторить проверку" : "Проверить игру", "play", 0, !netBusy,
                    delegate
                    {
                        // Leaving "compared" clears both snapshots, so the result rows are
                        // replaced by the intro text until a new comparison exists.
                        if (flow == "compared") { flow = "idle"; flowBefore = flowAfter = null; }
                        StartNet("home");
                        // The region ping runs alongside the network check only when GamePing
                        // supports the game and no region run is already in progress.
                        if (GamePing.Supported(game) && !regionBusy) StartRegions();
                    });

            // стадии идущей проверки / итоги последней
            float top = cc.Y + 104f;
            if (netHere)
            {
                // The code indexes st[0..2], so Stages must return at least three items.
                List<Stage> st = Stages(liveRun == null ? null : liveRun.Copy(), true);
                Progress(g, new RectangleF(x, top, w, 4), NetProgress(), Fx.Accent);
                top += 20f;
                // Three columns share w minus two 20px gaps. For w = 800, sw = (800 − 40) / 3 ≈
                // 253.3, and each column starts sw + 20 after the previous one.
                float px = x, sw = (w - 40f) / 3f;
                for (int i = 0; i < 3; i++)
                {
                    StageIcon(g, st[i].State, px, top, 26f);
                    Fx.Line(g, st[i].Name, Fx.Semi(13.5f), st[i].State == "wait" ? Fx.Muted2 : Fx.Text, new RectangleF(px + 36, top - 2, sw - 40, 18), StringAlignment.Near);
                    Fx.Line(g, st[i].Note, Fx.Reg(12f), Fx.Muted2, new RectangleF(px + 36, top + Gap, sw - 40, Gap), StringAlignment.Near);
                    if (i < 2) Icons.Draw(g, "chevright", new RectangleF(px + sw + 4, top + 7, 12, 12), Fx.Muted, 1.8f);
                    px += sw + 20f;
                }
                top += 46f;
                Fx.Line(g, procBusy ? "Нагрузка ПК: собираем данные о процессах…" : "Нагрузка ПК: готово",
                    Fx.Reg(13f), Fx.Muted2, new RectangleF(x, top, w, 20), StringAlignment.Near);
            }
            else if (flow == "idle" || flowBefore == null)
                Fx.Wrap(g, "За ~" + Num(PlannedSeconds, 0) + " с EvraBex проверит задержку до роутера и тестового хоста, пинг до регионов игры и нагрузку ПК, затем покажет короткий итог. Ничего не меняется без вашего подтверждения.",
                    Fx.Reg(13.5f), Fx.Muted2, new RectangleF(x, top - 6, Math.Min(w, 800f), 44f), 2);
            else
            {
                // Results show when flow is not "idle" and flowBefore is set. Each CheckRows tuple
                // is (dot colour, title, subtitle, link text, link action).
                float row = Compact ? 44 : 50;
                int i = 0;
                foreach (Tuple<Color, string, string, string, Action> c in CheckRows())
                {
                    Dot(g, x + 2f, top + 11f, c.Item1, 9f);
                    // The link chip width is measured first. Title and subtitle are then narrowed
                    // by chipW + Gap so they stop before the link at the right edge.
                    float chipW = Fx.Width(g, c.Item4, Fx.Semi(13f)) + 22f;
                    Fx.Line(g, c.Item2, Fx.Semi(14.5f), Fx.Text, new RectangleF(x + 24, top, w - 24 - chipW - Gap, 22f), StringAlignment.Near);
                    Fx.Line(g, c.Item3, Fx.Reg(12.5f), Fx.Muted2, new RectangleF(x + 24, top + 21, w - 24 - chipW - Gap, 18f), StringAlignment.Near);
                    // The row index makes each link id unique: "home:row0", "home:row1", and so
                    // on.
                    Link(g, "home:row" + i, cc.Right - 24 - chipW, top + 2f, c.Item4, c.Item5);
                    top += row; i++;
                }
            }
        }

        /// <summary>
        /// Russian count agreement. The last digit picks the form unless the last two digits are
        /// 11–14. Examples: 1 and 21 → one; 3 and 22 → few; 11, 12 and 25 → many. For negative n
        /// the C# remainder is negative, so the result is always many.
        /// </summary>
        public static string Plural(int n, string one, string few, string many)
        {
            int m = n % 10, h = n % 100;
            if (m == 1 && h != 11) return one;
            if (m >= 2 && m <= 4 && (h < 12 || h > 14)) return few;
            return many;
        }

        /// <summary>
        /// Precedence: a running check (liveRun.Copy()), then the history entry whose Id equals
        /// viewRunId, then lastRun. If viewRunId matches nothing, it falls back to lastRun, which
        /// may be null.
        /// </summary>
        private NetRun NetShown()
        {
            if (netBusy && liveRun != null) return liveRun.Copy();
            if (viewRunId != null)
            {
                NetRun r = history.FirstOrDefault(h => h.Id == viewRunId);
                if (r != null) return r;
            }
            return lastRun;
        }

        // ---------- вкладка «Сеть» ----------
        private void RouteChip(Graphics g, float x, float y)
        {
            string text = "Прямое подключение";
            // The pill is as wide as the text plus 40px: room for the dot at 14px and the text
            // starting at 30px.
            float w = Fx.Width(g, text, Fx.Semi(13f)) + 40;
            RectangleF r = new RectangleF(x, y, w, 34);
            Fx.Fill(g, r, 17f, Fx.CardC);
            using (SolidBrush dot = new SolidBrush(Fx.SecondAccent))
                g.FillEllipse(dot, r.X + 14f, r.Y + 13f, 8f, 8f);
            Fx.Line(g, text, Fx.Semi(13f), Fx.Text2, new RectangleF(r.X + 30, r.Y, r.Width - 34, r.Height), StringAlignment.Near);
        }

        private void DrawNet(Graphics g, RectangleF a)
        {
            float top = PageTitle(g, a, "Сеть", false);
            // The chip is placed 18px after the measured width of the page title. This assumes the
            // same font size that PageTitle uses for "Сеть".
            RouteChip(g, a.X + Fx.Width(g, "Сеть", Fx.Semi(Compact ? 24f : 27f)) + 18, a.Y + 2f);

            bool live = netBusy && liveRun != null;
            NetRun run = NetShown();

            // сводная карточка проверки
            float sumH = Compact ? 156f : 176f;
            RectangleF sum = new RectangleF(a.X, top, a.Width, sumH);
            Fx.Card(g, sum, 0f);
            float innerX = sum.X + 28f, innerW = sum.Width - 56f;
            float btnW = Compact ? 190 : 210;
            RectangleF btn = new RectangleF(sum.Right - 28 - btnW, sum.Y + 26f, btnW, 50f);
            // While a check runs, the verdict is built here with Level "run". Otherwise NetVerdict
            // rates the shown run.
            Verdict vd = live
                ? new Verdict { Text = CancelRequested ? "Останавливаем тест…" : "Идёт проверка", C = Fx.Text, Level = "run" }
                : NetVerdict(run);
            float textX = innerX;
            // The coloured dot is drawn only for a finished verdict whose Level is not "none". The
            // heading is shifted 26px to make room for it.
            if (!live && vd.Level != "none")
            {
                Dot(g, innerX + 2f, sum.Y + 44f, vd.C, 12f);   // цвет важен, поэтому не только подпись
                textX = innerX + 26f;
            }
            Fx.Line(g, vd.Text, Fx.Semi(Compact ? 23f : 26f), Fx.Text, new RectangleF(textX, sum.Y + 24f, btn.X - textX - Gap, 38f), StringAlignment.Near);
            string sub;
            if (live)
                sub = "Около " + Num(PlannedSeconds, 0) + " с · ICMP echo, 32 байта · " + Target().Address;
            else if (run == null)
                sub = "Проверим локальную сеть, затем тестовый хост " + Target().Address;
            else
            {
                // The first warn or bad finding replaces the default line of time and test host.
                // This way the most important problem shows under the verdict.
                NetProbe.Finding warn = NetProbe.Interpret(run).FirstOrDefault(f => f.Level == "warn" || f.Level == "bad");
                sub = warn != null
                    ? warn.Text : run.Time.ToString("dd.MM HH:mm") + " · тестовый хост " + (run.External != null ? run.External.Address : "—");
            }
            Fx.Line(g, sub, Fx.Reg(13f), Fx.Muted2, new RectangleF(innerX, sum.Y + 62f, btn.X - innerX - Gap, 20f), StringAlignment.Near);

            // общая кнопка: запускает ту же проверку, что на главной, и не может быть второй
            if (netBusy && netOrigin == "home")
                Button(g, "net:wait", btn, "Идёт проверка…", null, 1, false, null);
            else if (netBusy)
                Button(g, "net:cancel", btn, CancelRequested ? "Останавливаем…" : "Отменить", "stop", 1, !CancelRequested, CancelNet);
            else
                Button(g, "net:start", btn, "Запустить тест", "play", 0, true,
                    delegate { viewRunId = null; StartNet("net"); });

            // три стадии
            List<Stage> st = Stages(run, live);
            // The stage row is anchored to the bottom of the summary card. Its three columns share
            // innerW minus two 24px gaps.
            float sy = sum.Bottom - (Compact ? 54f : 62f), sw = (innerW - 48f) / 3f, sx = innerX;
            for (int i = 0; i < 3; i++)
            {
                StageIcon(g, st[i].State, sx, sy + 2f, 28f);
                Fx.Line(g, st[i].Name, Fx.Semi(14f), st[i].State == "wait" || st[i].State == "skip" ? Fx.Muted2 : Fx.Text,
                    new RectangleF(sx + 38, sy - 1f, sw - 44, 20), StringAlignment.Near);
                Fx.Line(g, st[i].Note, Fx.Reg(12.5f), st[i].State == "fail" ? Fx.FailText : Fx.Muted2,
                    new RectangleF(sx + 38, sy + 18f, sw - 44, 18), StringAlignment.Near);
                if (i < 2) Icons.Draw(g, "chevright", new RectangleF(sx + sw + 6, sy + 9f, 14, 14), Fx.Muted, 1.8f);
                sx += sw + 24f;
            }

            // карточка тренда + маршрут
            float cardTop = sum.Bottom + Gap;
            RectangleF card = new RectangleF(a.X, cardTop, a.Width, a.Bottom - cardTop);
            Fx.Card(g, card, 0f);
            BlockTitle(g, innerX, card.Y + 22f, innerW - 160,
                run == null ? "Маршрут" : (live ? "Текущий тест" : "Последний тест · " + run.Time.ToString("dd.MM HH:mm")), null);
            if (!live)
                Link(g, "net:details", card.Right - 28 - (Fx.Width(g, "Детали теста", Fx.Semi(13f)) + 22f), card.Y + 26f, "Детали теста", delegate { netDetails = true; });
            // Both probes are null without a run. The route nodes then fall back to NetLink() and
            // Target() values.
            Probe gw = run == null ? null : run.Gateway;
            Probe ext = run == null ? null : run.External;
            float hopY = card.Y + (Compact ? 62f : 70f), nodeD = Compact ? 40 : 46;
            string[] path = { "pc", "router", "globe" };
            string[] pathLbl = { "Этот ПК", "Шлюз", "Тестовый хост" };
            // Node subtitles: the run's adapter name if it is not empty, otherwise NetLink().Name,
            // otherwise a generic label. The gateway address, unless it is "—", otherwise
            // NetLink().Gateway or "не найден". The test host from the run, otherwise Target().
            string[] pathSub = { (run != null && run.Adapter != "" ? run.Adapter : (NetLink().Name != "" ? NetLink().Name : "сетевой адаптер")),
                                 gw != null && gw.Address != "—" ? gw.Address : (NetLink().Gateway ?? "не найден"),
                                 ext != null ? ext.Address : Target().Address };
            float colW = innerW / 3f;
            PointF[] ctr = new PointF[3];
            for (int i = 0; i < 3; i++)
            {
                // Each node is centred in a third of innerW. ctr keeps the centres for the
                // connecting lines.
                float cx = innerX + colW * i + colW / 2f;
                ctr[i] = new PointF(cx, hopY + nodeD / 2f);
                RectangleF node = new RectangleF(cx - nodeD / 2f, hopY, nodeD, nodeD);
                Fx.Fill(g, node, nodeD / 2f, Fx.Inset);
                Icons.Draw(g, path[i], new RectangleF(node.X + nodeD * 0.24f, node.Y + nodeD * 0.24f, nodeD * 0.52f, nodeD * 0.52f), i == 0 ? Fx.Text : Fx.Text2, 1.7f);
                Fx.Center(g, pathLbl[i], Fx.Semi(13.5f), Fx.Text, new RectangleF(cx - colW / 2f, node.Bottom + 6, colW, 20));
                Fx.Center(g, pathSub[i], Fx.Reg(12f), Fx.Muted2, new RectangleF(cx - colW / 2f + 8f, node.Bottom + 25f, colW - Gap, 18));
            }
            for (int i = 0; i < 2; i++)
            {
                // Segment 0 (PC → gateway) uses the gateway probe and stage 0. Segment 1 (gateway
                // → host) uses the external probe and stage 1.
                Probe h = i == 0 ? gw : ext;
                string state = st[i].State;
                Color lc = state == "ok" ? Fx.A(Fx.SecondAccent, 0.7f) : state == "warn" ? Fx.A(Fx.Amber, 0.8f) :
                    state == "fail" ? Fx.A(Fx.Accent, 0.8f) : state == "run" ? Fx.A(Fx.Ink, 0.35f) : Fx.A(Fx.Ink, 0.12f);
                // The segment ends 10px short of each node's edge, so it does not touch the
                // circles.
                float l1 = ctr[i].X + nodeD / 2f + 10f, l2 = ctr[i + 1].X - nodeD / 2f - 10f;
                using (Pen lp = new Pen(lc, 2f))
                {
                    // A dashed line marks a stage that did not succeed or did not run. A solid
                    // line means ok, warn or still running.
                    if (state == "wait" || state == "skip" || state == "fail" || state == "cancel") lp.DashStyle = DashStyle.Dash;
                    g.DrawLine(lp, l1, ctr[i].Y, l2, ctr[i].Y);
                }
                // The label is empty with no probe, an error, or nothing sent. It says "нет
                // ответа" when packets were sent but none answered. Otherwise it shows the median.
                string ms = h == null || h.Error != null ? "" : (h.Answered.Count == 0 ? (h.Sent > 0 ? "нет ответа" : "") : Ms(h.Median));
                if (ms != "") Fx.Center(g, ms, Fx.Semi(13f), state == "fail" ? Fx.FailText : Fx.Text, new RectangleF(l1, ctr[i].Y - 24f, l2 - l1, 18));
            }

            // ряд метрик по столбцам (медиана / p95 / джиттер / без ответа)
            float rowTop = ctr[0].Y + nodeD / 2f + (Compact ? 48f : 60f);
            string[] cl = { "Медиана", "p95", "Джиттер", "Без ответа" };
            // All four metrics show "—" when there is no external probe or it sent nothing.
            string[] cv = ext == null || ext.Sent == 0 ? new[] { "—", "—", "—", "—" }
                : new[] { Ms(ext.Median), Ms(ext.P95), Ms(ext.Jitter), Num(ext.LossPct, 1) + " %" };
            float cw = innerW / 4f;
            for (int i = 0; i < 4; i++)
            {
                // The "Без ответа" value is coloured by loss: every packet lost → Accent, some
                // lost → Amber, none → Text.
                Color vc = i == 3 && ext != null && ext.Lost > 0 ? (ext.Lost == ext.Sent ? Fx.Accent : Fx.Amber) : Fx.Text;
                Fx.Line(g, cv[i], Fx.Semi(Compact ? 19f : 22f), vc, new RectangleF(innerX + cw * i, rowTop, cw - 12, 30), StringAlignment.Near);
                Fx.Line(g, cl[i] + (i == 0 && !Compact ? " · до тестового хоста" : ""), Fx.Reg(12.5f), Fx.Muted2, new RectangleF(innerX + cw * i, rowTop + 30, cw - 12, 18), StringAlignment.Near);
            }

            float graphTop = rowTop + (Compact ? 66f : 80f);
            // The graph fills what is left of the card below the metrics. It starts 48px in from
            // innerX.
            RectangleF graph = new RectangleF(innerX + 48, graphTop + 6f, innerW - 48, card.Bottom - graphTop - 22f);
            // The legend and graph are skipped when less than 30px of height remains, which can
            // happen on short windows.
            if (graph.Height >= 30f)
            {
                // Legend returns the x at which to place the next entry, so the two entries are
                // chained leftward from the card's right edge.
                if (ext != null && ext.Sent > 0) { float lx = card.Right - 28f; lx = Legend(g, lx, graphTop - 14f, "шлюз", Fx.Gateway, false); Legend(g, lx, graphTop - 14f, "тестовый хост", Fx.Accent, false); }
                // Without external samples the graph gets a message instead of data: "no
                // connection" for an offline run, otherwise "appears after the test".
                DrawLatency(g, graph, run, null, (ext == null || ext.Sent == 0) ? (run != null && run.Offline ? "Нет подключения к сети" : "График появится после теста") : null);
            }
        }
    }
}
