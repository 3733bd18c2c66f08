/*
 * Draws the RAM-cleanup and DNS pages of the optimisation section and the two tool tiles that open
 * them, and runs their background work. Each Draw method lays glass panels out top to bottom and
 * returns the next free y, so callers can stack more content below. Click targets are registered
 * with Reg while painting, so hit-testing follows whatever the last frame drew. DNS measurement
 * and quick actions run on background threads and hand their results back through SafeInvoke
 * before calling Invalidate. Fields such as ramBusy, dnsBusy, dnsList, dnsCurText/dnsCurAt and
 * actionBusy carry state between paints and those threads, and every settings change goes through
 * cfg.Set followed by cfg.Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvraBex
{
    internal partial class MainForm : Form
    {
        // ---------- Оптимизация системы: ОЗУ и DNS ----------
        float DrawRam(Graphics g, RectangleF a)
        {
            // Each layout step takes the current y and returns the y below what it drew, so the
            // back pill, the header and the panels stack in call order.
            float y = BackPill(g, a, "Оптимизация", "optimize");
            y = ToolHeader(g, a, y, "ram", "Очистка ОЗУ", "Освобождает память фоновых программ — ничего не закрывается");
            ulong total, free;
            uint load;
            Ram.Status(out total, out free, out load);
            // Guards the unsigned subtraction: if free were reported above total, total - free
            // would wrap to a huge ulong, so used drops to 0 instead.
            double used = total > free ? total - free : 0;
            // A load of 75 % or more turns the status chip and the bar amber; DrawToolsRow uses
            // the same threshold for its tile colour.
            bool hot = load >= 75;

            var sub = new RectangleF(a.X, y, a.Width, Compact ? 176 : 186);
            Glass(g, sub, 0);
            float x = sub.X + 28f;
            Fx.Line(g, "Память", Fx.Bold(17), Fx.Text, new RectangleF(x, sub.Y + 26, 120, 26), StringAlignment.Near);
            string stText = hot ? "Нужна очистка" : "В норме";
            Color stc = hot ? Fx.Amber : Fx.SecondAccent;
            // состояние чипом — короткое слово, а не фраза по центру строки
            float sw = Fx.Width(g, stText, Fx.Semi(12f)) + 34;
            // The chip starts 14 px after the measured width of the title. Its width is the text
            // width plus 34, which leaves room for the dot at +11 and the label at +23.
            var chip = new RectangleF(x + Fx.Width(g, "Память", Fx.Bold(17)) + 14, sub.Y + 28, sw, 24);
            Fx.Fill(g, chip, 12, Fx.A(stc, 0.14f));
            using (var dot = new SolidBrush(stc)) g.FillEllipse(dot, chip.X + 11, chip.Y + 9, 6, 6);
            Fx.Line(g, stText, Fx.Semi(12), stc, new RectangleF(chip.X + 23, chip.Y, chip.Width - 24, chip.Height), StringAlignment.Near);

            var bn = new RectangleF(sub.Right - 28f - 190f, sub.Y + 20, 190, 46);
            // While a cleanup is running the button is drawn disabled with no action and a
            // spinner, and animating is set as with every spinner on these pages.
            if (ramBusy)
            {
                Button(g, "ram:clean", bn, "Очищаем…", null, 0, false, null);
                Spinner(g, bn.Right - 36, bn.Y + 14, 18, Fx.Muted);
                animating = true;
            }
            else Button(g, "ram:clean", bn, "Очистить", "trash", 0, true, () => CleanRam(false));

            // полоса занятой памяти
            var bar = new RectangleF(x, sub.Y + 88, sub.Width - 56, 18);
            Fx.Fill(g, bar, 9, Fx.A(Fx.Ink, 0.07f));
            // The fill fraction eases toward used/total, and a total of 0 gives 0 so nothing
            // divides by zero. For example, 16 GB total with 12 GB used gives a target of 0.75.
            float fr = Anim("ram:fr", total == 0 ? 0 : (float)(used / total), 6);
            // Fractions under 1 % draw nothing. Otherwise the width is at least 18 px, twice the 9
            // px corner radius, so the rounded pill keeps its shape.
            if (fr > 0.01f)
            {
                var fill = new RectangleF(bar.X, bar.Y, Math.Max(18, bar.Width * fr), bar.Height);
                Color fc = hot ? Fx.Amber : Fx.Accent;
                // The horizontal gradient (angle 0) runs from the colour darkened by 25 % on the
                // left to the colour lightened by 10 % on the right.
                using (var p = Fx.Round(fill, 9))
                using (var b = new LinearGradientBrush(
                    new RectangleF(fill.X - 1, fill.Y, fill.Width + 2, fill.Height),
                    Fx.Mix(fc, Color.Black, 0.25f), Fx.Mix(fc, Color.White, 0.10f), 0f))
                    g.FillPath(b, p);
            }
            // легенда: занято / свободно — с подписями, числа сами ответят за себя
            float ly = bar.Bottom + Gap;
            using (var d1 = new SolidBrush(hot ? Fx.Amber : Fx.Accent))
            using (var p1 = Fx.Round(new RectangleF(x, ly + 4, 12, 12), 3)) g.FillPath(d1, p1);
            string usedText = "Использовано  " + Gb(used) + " · " + load + " %";
            Fx.Line(g, usedText, Fx.Semi(13), Fx.Text, new RectangleF(x + 20, ly, 320, 20), StringAlignment.Near);
            // The second swatch is placed after the measured width of the used text plus 28 px, so
            // it follows that text's variable length.
            float f2 = x + 20 + Fx.Width(g, usedText, Fx.Semi(13)) + 28;
            using (var d2 = new SolidBrush(Fx.A(Fx.Ink, 0.16f)))
            using (var p2 = Fx.Round(new RectangleF(f2, ly + 4, 12, 12), 3)) g.FillPath(d2, p2);
            Fx.Line(g, "Свободно  " + Gb(free), Fx.Semi(13), Fx.Text2, new RectangleF(f2 + 20, ly, 220, 20), StringAlignment.Near);
            Fx.Line(g, Gb(total) + " всего", Fx.Reg(13), Fx.Muted2, new RectangleF(bar.Right - 200, ly, 200, 20), StringAlignment.Far);
            // Before any cleanup this explains what cleaning does. After one it shows the time and
            // the freed amount, or "nothing freed" when FreedBytes is 0 or less, then the
            // trimmed-program count and whether the standby cache was flushed.
            string note = ramLast == null ? "Очистка сжимает рабочие наборы фоновых программ и сбрасывает кэш ожидания Windows. " +
                "Игра и системные процессы не трогаются."
                : "Последняя очистка в " + ramLastAt.ToString("HH:mm") + ": " +
                (ramLast.FreedBytes > 0 ? "освобождено " + Gb(ramLast.FreedBytes) : "свободнее не стало") +
                " · программ: " + ramLast.Trimmed + (ramLast.Standby ? " · кэш ожидания сброшен" : "");
            Fx.Line(g, note, Fx.Reg(12.5f), Fx.Muted2, new RectangleF(x, sub.Bottom - 34, sub.Width - 56, 20), StringAlignment.Near);
            y = sub.Bottom + Gap;

            // автоочистка и исключения
            float col = (a.Width - Gap) / 2;
            float h2 = Compact ? 236 : 250;
            var auto = new RectangleF(a.X, y, col, h2);
            Glass(g, auto, 0);
            x = auto.X + 24f;
            Fx.Line(g, "Автоочистка", Fx.Bold(Gap), Fx.Text, new RectangleF(x, auto.Y + 22, col - 120, 24), StringAlignment.Near);
            // The toggle state is re-read on every paint. The click handler inverts the on value
            // captured at draw time and saves at once.
            bool on = cfg.GetBool("ram.auto", false);
            var tg = new RectangleF(auto.Right - 24f - 48, auto.Y + 22, 48, 26);
            Fx.Toggle(g, tg, Anim("tg:ram.auto", on ? 1 : 0, 14), Anim("th:ram.auto", Hot("ram:auto") ? 1 : 0, 18));
            Reg("ram:auto", new RectangleF(tg.X - 10, tg.Y - 6, tg.Width + 20, tg.Height + 12), () => { cfg.Set("ram.auto", !on); cfg.Save(); });
            Fx.Line(g, "Запускать, когда:", Fx.Reg(13), Fx.Muted2, new RectangleF(x, auto.Y + 62, col - 48, 20), StringAlignment.Near);
            // The mode defaults to "game". Both radios receive on as enabled, so they cannot be
            // clicked while auto-clean is off.
            string when = cfg.Get("ram.when", "game");
            Radio(g, "ram:w1", new RectangleF(x, auto.Y + 92, col - 48, 26), "запускается игра", when == "game", on, delegate { cfg.Set("ram.when", "game"); cfg.Save(); });
            Radio(g, "ram:w2", new RectangleF(x, auto.Y + 128, col - 48, 26), "памяти мало (занято больше 80 %)", when == "low", on, delegate { cfg.Set("ram.when", "low"); cfg.Save(); });
            // The interval defaults to 12 h. A stored value outside {1, 6, 12, 24} gives IndexOf
            // -1, which is clamped to segment 0. A stored 3, for example, shows "1 ч" selected
            // while cfg keeps 3 until a segment is clicked.
            int every = cfg.GetInt("ram.every", 12);
            var opts = new[] { 1, 6, 12, 24 };
            Fx.Line(g, "Не чаще, чем раз в", Fx.Reg(12.5f), Fx.Muted2, new RectangleF(x + 30, auto.Y + 164, col - 80, 20), StringAlignment.Near);
            Segmented(g, "ram:every", new RectangleF(x + 30, auto.Y + 190, Math.Min(260, col - 80), 34),
                opts.Select(o => o + " ч").ToArray(), Math.Max(0, Array.IndexOf(opts, every)),
                i => { cfg.Set("ram.every", opts[i]); cfg.Save(); });

            var wl = new RectangleF(a.X + col + Gap, y, col, h2);
            Glass(g, wl, 0);
            x = wl.X + 24f;
            Fx.Line(g, "Исключения", Fx.Bold(Gap), Fx.Text, new RectangleF(x, wl.Y + 22, col - 200, 24), StringAlignment.Near);
            Pill(g, "ram:add", new RectangleF(wl.Right - 24f - 150, wl.Y + 17, 150, 34), "+ Добавить", 1, true, new Action(RamAddExclusion));
            // Only the first five exclusions are drawn, one row every 32 px starting 66 px below
            // the panel top. The empty-state text appears only when the list has no entries.
            var exc = RamWhite();
            float ry = wl.Y + 66;
            if (exc.Count == 0)
            {
                Fx.Center(g, "Исключений нет", Fx.Semi(14), Fx.Text2, new RectangleF(wl.X, ry + 34, col, 22));
                Fx.Center(g, "Программы из списка очистка не трогает", Fx.Reg(12.5f), Fx.Muted2, new RectangleF(wl.X, ry + 58, col, 20));
            }
            foreach (string nm in exc.Take(5))
            {
                var rr = new RectangleF(wl.X + 12, ry, col - 24, 30);
                string rid = "ramx:" + nm;
                if (Hot(rid)) Fx.Fill(g, rr, 9, Fx.A(Fx.Ink, 0.05f));
                Icons.Draw(g, "apps", new RectangleF(rr.X + 10, rr.Y + 7, 16, 16), Fx.Muted2, 1.7f);
                Fx.Line(g, nm + ".exe", Fx.Reg(13), Fx.Text, new RectangleF(rr.X + 34, rr.Y, rr.Width - 70, rr.Height), StringAlignment.Near);
                Icons.Draw(g, "x", new RectangleF(rr.Right - 24, rr.Y + 9, 12, 12), Hot(rid) ? Fx.FailText : Fx.Muted, 1.8f);
                // The remove handler captures nm2 and re-reads the list when clicked, so it
                // removes the name from the list stored at that moment, not from the one that was
                // drawn.
                string nm2 = nm;
                Reg(rid, rr, delegate
                {
                    var cur = RamWhite();
                    cur.Remove(nm2);
                    RamWhiteSet(cur);
                });
                ry += 32;
            }
            Fx.Line(g, "Игра, EvraBex и системные процессы не трогаются всегда", Fx.Reg(12f), Fx.Muted,
                new RectangleF(x, wl.Bottom - 30, col - 48, 18), StringAlignment.Near);
            // Both lower panels share the height h2, so the exclusion panel's bottom is the bottom
            // of the page.
            return wl.Bottom;
        }

        /// <summary>Круглая кнопка выбора с плавной заливкой и настоящим hit-test.</summary>
        void Radio(Graphics g, string id, RectangleF r, string text, bool on, bool enabled, Action act)
        {
            // k eases the selection fill from 0 to 1, and hover counts only when the radio is
            // enabled.
            float k = Anim("rd:" + id, on ? 1 : 0, 16);
            float h = Anim("h:" + id, enabled && Hot(id) ? 1 : 0, 18);
            var o = new RectangleF(r.X, r.Y + (r.Height - 18) / 2, 18, 18);
            // Ring opacity is 1 when selected, 0.30 rising to 0.50 on hover when unselected, and
            // 0.15 when disabled.
            using (var pen = new Pen(Fx.A(on ? Fx.SecondAccent : Fx.Ink, enabled ? (on ? 1f : 0.30f + 0.2f * h) : 0.15f), 1.6f))
                g.DrawEllipse(pen, o);
            // The inner dot is 10*k across and centred on the 18 px ring (offset 9), so it grows
            // out from the middle as k rises.
            if (k > 0.02f)
                using (var d = new SolidBrush(Fx.A(Fx.SecondAccent, (enabled ? 1f : 0.4f) * k)))
                    g.FillEllipse(d, o.X + 9 - 5 * k, o.Y + 9 - 5 * k, 10 * k, 10 * k);
            Fx.Line(g, text, Fx.Reg(13.5f), enabled ? Fx.Text : Fx.Muted, new RectangleF(r.X + 30, r.Y, r.Width - 30, r.Height), StringAlignment.Near);
            // Disabled radios register no hit area, so clicks on them do nothing.
            if (enabled) Reg(id, r, act);
        }

        void RamAddExclusion()
        {
            using (var d = new OpenFileDialog())
            {
                d.Title = "Исключить из очистки ОЗУ — выберите программу";
                d.Filter = "Программы (*.exe)|*.exe";
                d.CheckFileExists = true;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var cur = RamWhite();
                // Exclusions are stored as bare names without ".exe", and that suffix is added
                // back only for display and the toast.
                string nm = Path.GetFileNameWithoutExtension(d.FileName);
                // An existing name is not added twice. The list is still written back and the
                // toast still shown.
                if (!cur.Contains(nm)) cur.Add(nm);
                RamWhiteSet(cur);
                Toast(nm + ".exe не будет очищаться", true);
            }
        }

        // ---------- DNS Optimizer ----------
        public void MeasureDns()
        {
            // The busy flag is set on the UI thread before the worker starts, so repeat clicks
            // during a measurement are ignored.
            if (dnsBusy) return;
            dnsBusy = true;
            Invalidate();
            new Thread(delegate ()
            {
                List<DnsServer> list = DnsProbe.Providers();
                // Measurement errors are swallowed, so the list as it stands is still published
                // and the busy flag is cleared.
                try { DnsProbe.Measure(list); } catch { }
                // List, timestamp and busy flag are assigned back on the UI thread through
                // SafeInvoke before the repaint.
                SafeInvoke(delegate
                {
                    dnsList = list;
                    dnsAt = DateTime.Now;
                    dnsBusy = false;
                    Invalidate();
                });
            }) { IsBackground = true }.Start();
        }

        void UseDns(DnsServer s)
        {
            var t = DnsTweak.Instance;
            // Changing DNS requires elevation; without it the user is asked for admin rights and
            // nothing runs.
            if (!FrameCapture.Elevated()) { AskAdmin("DNS-сервер"); return; }
            RunTweakJob(t, delegate
            {
                // A DNS change that is already applied is rolled back through the journal before
                // the new primary and secondary pair is set and applied.
                if (Journal.IsApplied(t.Id)) Journal.Restore(t.Id);
                t.ChoicePrimary = s.Primary;
                t.ChoiceSecondary = s.Secondary;
                return Journal.Apply(t);
            }, delegate(string err)
            {
                // Resetting the timestamp to MinValue makes the next paint see more than 5 s
                // elapsed and re-read the current servers.
                dnsCurAt = DateTime.MinValue;
                // A null err means success. Error text has any leading '!' removed before it is
                // shown.
                Toast(err == null
                    ? "DNS: теперь " + s.Name + " (" + s.Primary + "). Прежние серверы сохранены в журнале"
                    : "DNS: " + err.TrimStart('!'), err == null);
            });
        }

        float DrawDns(Graphics g, RectangleF a)
        {
            float y = BackPill(g, a, "Оптимизация", "optimize");
            y = ToolHeader(g, a, y, "globe", "DNS Optimizer", "Находит самый быстрый DNS и включает его одной кнопкой");

            // The current DNS is cached for 5 s. DrawToolsRow refreshes the same fields, so either
            // page keeps the other up to date.
            if ((DateTime.Now - dnsCurAt).TotalSeconds > 5)   // не перечитываем при каждой перерисовке
            {
                dnsCurText = DnsProbe.CurrentText(out dnsDhcp);
                dnsCurAt = DateTime.Now;
            }
            bool applied = Journal.IsApplied(DnsTweak.Instance.Id);
            var top = new RectangleF(a.X, y, a.Width, 92);
            Glass(g, top, 0);
            float x = top.X + 28f;
            Fx.Line(g, "Сейчас", Fx.Reg(13f), Fx.Muted2, new RectangleF(x, top.Y + 20, 300, 20), StringAlignment.Near);
            // The width leaves about 420 px on the right for the test button and the restore pill.
            Fx.Line(g, dnsCurText ?? "…", Fx.Bold(17f), Fx.Text, new RectangleF(x, top.Y + 42, top.Width - 420, 28), StringAlignment.Near);
            // справа: основное действие — проверить; возврат — левее него
            var bt = new RectangleF(top.Right - 28f - 220f, top.Y + 23, 220, 46);
            if (dnsBusy) { Button(g, "dns:test", bt, "Проверяем…", null, 0, false, null); Spinner(g, bt.Right - 36, bt.Y + 14, 18, Fx.Muted); animating = true; }
            else Button(g, "dns:test", bt, dnsList == null ? "Проверить скорость" : "Проверить снова", "bolt", 0, true, MeasureDns);
            // The restore pill appears only when the DNS tweak is applied and no job is running on
            // it; a running job shows a spinner in its place.
            if (applied && !TweakBusy(DnsTweak.Instance.Id))
                Pill(g, "dns:back", new RectangleF(bt.X - 12 - 170, bt.Y + 6, 170, 34), "Вернуть как было", 1, true, delegate { RestoreOne(DnsTweak.Instance); });
            if (TweakBusy(DnsTweak.Instance.Id)) { Spinner(g, bt.X - 40, bt.Y + 14, 18, Fx.SecondAccent); animating = true; }
            y = top.Bottom + Gap;

            // With no measurement yet, a placeholder panel is drawn and the method returns early,
            // so the server list is never built from null.
            if (dnsList == null)
            {
                var empty = new RectangleF(a.X, y, a.Width, 120);
                Glass(g, empty, 0);
                Fx.Center(g, "Нажмите «Проверить скорость»", Fx.Semi(15), Fx.Text2, new RectangleF(empty.X, empty.Y + 34, empty.Width, 24));
                Fx.Center(g, "EvraBex отправит настоящие DNS-запросы к 7 публичным серверам и покажет, какой отвечает быстрее",
                    Fx.Reg(13), Fx.Muted2, new RectangleF(empty.X, empty.Y + 62, empty.Width, 20));
                return empty.Bottom;
            }

            // список серверов
            var res = dnsList.OrderBy(s => s.Ok ? s.Ms : 99999).ToList();
            DnsServer fastest = res.FirstOrDefault(s => s.Ok);
            // max is the slowest successful latency, with 50 as the default when none succeeded,
            // so Max never sees an empty sequence. Bars scale by Ms/max: with 12 ms and a max of
            // 48 ms, the bar is a quarter full.
            double max = res.Where(s => s.Ok).Select(s => s.Ms).DefaultIfEmpty(50).Max();
            float rh = 56;
            var box = new RectangleF(a.X, y, a.Width, res.Count * rh + 12);
            Glass(g, box, 0);
            float bry = box.Y + 6;
            // Only the first comma-separated entry of the current DNS text is compared with each
            // Primary to mark the server in use.
            string cur = (dnsCurText ?? "").Split(',')[0].Trim();
            for (int i = 0; i < res.Count; i++)
            {
                var s = res[i];
                var rr = new RectangleF(box.X, bry, box.Width, rh);
                // Appear(i) staggers the rows: each one starts 12 px lower and slides up as k
                // reaches 1. The saved state is restored before the separator, so separators do
                // not move.
                float k = Appear(i);
                var ss = g.Save();
                g.TranslateTransform(0, (1 - k) * 12);
                x = rr.X + 24f;
                Fx.Line(g, s.Name, Fx.Bold(15f), Fx.Text, new RectangleF(x, rr.Y + 8, 220, 22), StringAlignment.Near);
                Fx.Line(g, s.Primary + "  ·  " + s.Secondary, Fx.Reg(12.5f), Fx.Muted2, new RectangleF(x, rr.Y + 30, 260, 19), StringAlignment.Near);
                // полоска задержки
                var bar = new RectangleF(rr.X + rr.Width * 0.36f, rr.Y + rh / 2 - 3, rr.Width * 0.28f, 6);
                Fx.Fill(g, bar, 3, Fx.A(Fx.Ink, 0.07f));
                // The fastest server's bar uses the second accent, and the others are coloured by
                // PingColor. The minimum width of 6 px keeps very short bars visible.
                if (s.Ok) Fx.Fill(g, new RectangleF(bar.X, bar.Y, Math.Max(6, bar.Width * (float)(s.Ms / max)), 6), 3, s == fastest ? Fx.SecondAccent : PingColor(s.Ms));
                Fx.Line(g, s.Ok ? Ms(s.Ms) : "нет ответа", Fx.Semi(14f), s.Ok ? (s == fastest ? Fx.SecondAccent : Fx.Text) : Fx.Muted,
                    new RectangleF(bar.Right + 14, rr.Y, 90, rh), StringAlignment.Near);
                bool used = cur == s.Primary;
                var use = new RectangleF(rr.Right - 24f - 150f, rr.Y + rh / 2 - 17, 150, 34);
                // pick holds this row's server for the button lambda.
                var pick = s;
                if (used)
                {
                    Icons.Draw(g, "check", new RectangleF(use.X + 26, use.Y + 9, 16, 16), Fx.SecondAccent, 2);
                    Fx.Line(g, "Используется", Fx.Semi(13), Fx.SecondAccent, new RectangleF(use.X + 48, use.Y, use.Width - 48, use.Height), StringAlignment.Near);
                }
                else if (s.Ok) Pill(g, "dns:use:" + s.Name, use, s == fastest ? "Использовать" : "Выбрать", s == fastest ? 0 : 1, !TweakBusy(DnsTweak.Instance.Id), () => UseDns(pick));
                if (s == fastest)
                {
                    float wF = Fx.Width(g, s.Name, Fx.Bold(15));
                    var chip = new RectangleF(x + wF + 10, rr.Y + 10, 70, 19);
                    Fx.Fill(g, chip, 9.5f, Fx.A(Fx.SecondAccent, 0.15f));
                    Fx.Center(g, "быстрее всех", Fx.Semi(10.5f), Fx.SecondAccent, chip);
                }
                g.Restore(ss);
                if (i < res.Count - 1) using (var pen = new Pen(Fx.A(Fx.Ink, 0.05f), 1)) g.DrawLine(pen, rr.X + 24, rr.Bottom, rr.Right - 24, rr.Bottom);
                bry += rh;
            }
            float fy = box.Bottom + 12;
            Fx.Line(g, "DNS ускоряет поиск серверов, вход в лобби и загрузки. На пинг внутри матча он не влияет. Проверено " + dnsAt.ToString("HH:mm"),
                Fx.Reg(12.5f), Fx.Muted, new RectangleF(a.X + 4, fy, a.Width, 20), StringAlignment.Near);
            return fy + 24;
        }

        /// <summary>Ряд плиток-инструментов у начала «Оптимизации».</summary>
        float DrawToolsRow(Graphics g, RectangleF a, float y)
        {
            // The tiles sit in two equal columns 116 px tall, below a 28 px caption.
            Fx.Line(g, "Инструменты", Fx.Semi(13.5f), Fx.Muted2, new RectangleF(a.X + 4, y, a.Width, 20), StringAlignment.Near);
            y += 28;
            float w = (a.Width - Gap) / 2;
            float h = 116;
            ulong total, free;
            uint load;
            Ram.Status(out total, out free, out load);
            // The RAM tile's bar shows load/100, or 0 when total is 0, and turns amber from 75 %.
            ToolCard(g, new RectangleF(a.X, y, w, h), "tool:ram", "ram", "Очистка ОЗУ", "Занято " + load + " % · свободно " + Gb(free),
                total == 0 ? 0 : (float)load / 100, load >= 75 ? Fx.Amber : Fx.Accent, () => Go("ram"));
            if ((DateTime.Now - dnsCurAt).TotalSeconds > 5) { dnsCurText = DnsProbe.CurrentText(out dnsDhcp); dnsCurAt = DateTime.Now; }
            // A fraction of -1 tells ToolCard to draw no bar, which is how the DNS tile omits it.
            ToolCard(g, new RectangleF(a.X + w + Gap, y, w, h), "tool:dns", "globe", "DNS Optimizer",
                "Сейчас: " + (dnsCurText ?? "…"), -1, Fx.Accent, () => Go("dns"));
            return y + h;
        }

        void ToolCard(Graphics g, RectangleF r0, string id, string icon, string title, string sub, float frac, Color c, Action act)
        {
            // Hover lifts the card by up to 3 px and pushes the chevron 3 px right.
            float h = Anim("h:" + id, Hot(id) ? 1f : 0f, 14f);
            var r = new RectangleF(r0.X, r0.Y - 3 * h, r0.Width, r0.Height);
            Glass(g, r, h);
            var t = new RectangleF(r.X + 22, r.Y + 22, 46, 46);
            Fx.Tile(g, t, 13, c, 1);
            Icons.Draw(g, icon, new RectangleF(t.X + 12, t.Y + 12, 22, 22), Fx.Mix(c, Color.White, Fx.Light ? 0f : 0.15f), 2f);
            Fx.Line(g, title, Fx.Bold(17f), Fx.Text, new RectangleF(t.Right + Gap, r.Y + 22, r.Width - 140, 24), StringAlignment.Near);
            Fx.Line(g, sub, Fx.Reg(12.5f), Fx.Muted2, new RectangleF(t.Right + Gap, r.Y + 48, r.Width - 140, 20), StringAlignment.Near);
            Icons.Draw(g, "chevright", new RectangleF(r.Right - 36 + 3 * h, r.Y + 30, 16, 16), Fx.Mix(Fx.Muted, Fx.Accent, h), 1.8f);
            if (frac >= 0)
            {
                var bar = new RectangleF(r.X + 22, r.Bottom - 30, r.Width - 44, 6);
                Fx.Fill(g, bar, 3, Fx.A(Fx.Ink, 0.08f));
                float f = Anim("tf:" + id, frac, 8f);
                if (f > 0.01f) Fx.Fill(g, new RectangleF(bar.X, bar.Y, Math.Max(6, bar.Width * f), 6), 3, c);
            }
            // The hit area uses the unlifted r0, so the hover region stays fixed while the card
            // rises.
            Reg(id, r0, act);
        }

        /// <summary>Выполнить действие с подтверждением.</summary>
        public void RunAction(QuickAction qa)
        {
            // actionBusy holds one action id at a time, so any running or previewing action blocks
            // all others.
            if (actionBusy != null) return;
            if (qa.NeedsAdmin && !FrameCapture.Elevated()) { AskAdmin(qa.Title); return; }
            // go runs the action on a worker thread. An exception becomes an "Ошибка: " message,
            // and the toast counts as a failure when the text starts with "Ошибка" or "Не ".
            Action go = delegate
            {
                actionBusy = qa.Id;
                Invalidate();
                new Thread(delegate ()
                {
                    string res;
                    try { res = qa.Run(); } catch (Exception e) { res = "Ошибка: " + e.Message; }
                    SafeInvoke(delegate
                    {
                        actionBusy = null;
                        Toast(res, !res.StartsWith("Ошибка") && !res.StartsWith("Не "));
                        Invalidate();
                    });
                }) { IsBackground = true }.Start();
            };
            // Actions without a preview start at once; the others compute the preview first and
            // ask for confirmation.
            if (qa.Preview == null) { go(); return; }
            // Busy is set while the preview is computed, cleared before the dialog opens, and set
            // again by go only when the user confirms.
            actionBusy = qa.Id;
            new Thread(delegate ()
            {
                string pv;
                // A failing preview shows its exception message as the dialog text, and the action
                // can still be confirmed.
                try { pv = qa.Preview(); } catch (Exception e) { pv = e.Message; }
                SafeInvoke(delegate
                {
                    actionBusy = null;
                    var d = new Dialog { Title = qa.Title + "?", Text = pv };
                    d.Buttons.Add(Tuple.Create(qa.Button, 0, (Action)delegate { CloseModal(); go(); }));
                    d.Buttons.Add(Tuple.Create("Отмена", 1, (Action)CloseModal));
                    ShowModal(d);
                });
            }) { IsBackground = true }.Start();
        }

        void ShowTweakInfo(Tweak t)
        {
            // cur stays null when tweakNow has no entry for this tweak, and the dialog then says
            // the value could not be read.
            string cur; tweakNow.TryGetValue(t.Id, out cur);
            // A journal entry exists only for an applied tweak, so the original-value line appears
            // only then.
            var e = Journal.Load().FirstOrDefault(x => x.Id == t.Id);
            string body = (t.Detail ?? t.Desc)
                + "\n\nСейчас: " + (cur == null ? "не удалось прочитать" : t.Describe(cur))
                + "\nEvraBex установит: " + (t.Target == null ? "—" : t.Describe(t.Target))
                + (e != null ? "\nИсходное (вернётся при откате): " + t.Describe(e.Original) : "")
                + (t.Note != null ? "\nВступает в силу: " + t.Note : "")
                + (t.NeedsAdmin ? "\nНужны права администратора." : "")
                + "\n\nЕсли вы поменяете значение сами, EvraBex его не перезапишет.";
            var d = new Dialog { Title = t.Title, Text = body };
            d.Buttons.Add(Tuple.Create("Понятно", 1, (Action)CloseModal));
            ShowModal(d);
        }

        /// <summary>
        /// Rows are 62 px in compact mode and 66 px otherwise, plus 16 px for a tweak that carries
        /// a warning.
        /// </summary>
        float RowH(Tweak t) { return (Compact ? 62 : 66) + (t != null && t.Warn != null ? 16 : 0); }
    }
}
