/*
 * Draws the custom window chrome and two panels of the main form: the frame-capture card with A/B
 * runs, the centred tab bar with the minimize, close, settings and license controls, and the glass
 * background bitmap. It also applies recommended tweaks in bulk on a worker thread, or restarts
 * the program elevated when some tweaks need admin rights. Drawing methods give each clickable
 * area to Reg with a string id and a callback, and take hover and motion values from Anim by key,
 * so ids and keys must stay the same from frame to frame. Shared fields such as page, fpsBusy,
 * applyBusy and animating connect the drawing code to the background work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace EvraBex
{
    partial class MainForm
    {
        float FrameCard(Graphics g, RectangleF a)
        {
            // The card is always 128 high whatever its state, so every return yields a.Y + 128 and
            // callers can stack the next card below it.
            var r = new RectangleF(a.X, a.Y, a.Width, 128);
            Fx.Card(g, r, 0);
            float x = r.X + 24, w = r.Width - 48;
            BlockTitle(g, x, r.Y + 18, w - 160, "Замер кадров", "fps");
            float btnW = Fx.Width(g, "Подробнее", Fx.Semi(13)) + 22;
            Link(g, "fps:more", r.Right - 24 - btnW, r.Y + 21, "Подробнее", ShowFpsHelp);

            // A non-null status means frames can't be captured, and the card shows an explanation
            // instead of the run controls.
            string bad = FrameCapture.ShortStatus(gamePid != 0);
            float y = r.Y + HeaderH;
            if (bad != null)
            {
                // The message and the action width are chosen by exact comparison with the status
                // texts; any other text falls into the "launch the game" branch, where actionW is
                // 0 and no button is drawn.
                string msg = bad == "PresentMon не найден" ? "Для замера кадров нужен PresentMon"
                    : bad == "Нет прав на захват ETW" ? "Для замера кадров нужны права администратора"
                    : "Запустите " + (game != null ? game.Name : "игру") + " — замер привязывается к её процессу";
                float actionW = bad == "PresentMon не найден" ? 200 : bad == "Нет прав на захват ETW" ? 224 : 0;
                Dot(g, x + 2, y + 12, Fx.Amber, 9);
                Fx.Line(g, msg, Fx.Semi(14), Fx.Text, new RectangleF(x + 24, y, w - 24 - actionW - Gap, 24), StringAlignment.Near);
                // The second line shows the previous run's average FPS and p95 frame time when
                // LastFps returns one.
                var last = LastFps();
                Fx.Line(g, last != null ? "Последний прогон: " + Num(last.AvgFps, 0) + " FPS · p95 кадра " + Num(last.P95Ms, 1) + " мс" : "Остальные функции работают без захвата кадров",
                    Fx.Reg(12.5f), Fx.Muted2, new RectangleF(x + 24, y + 24, w - 24 - actionW - Gap, 18), StringAlignment.Near);
                if (bad == "PresentMon не найден")
                    Button(g, "fps:pm", new RectangleF(r.Right - 24 - actionW, y, actionW, 40), "Указать PresentMon…", "folder", 1, true, PickPresentMon);
                else if (bad == "Нет прав на захват ETW")
                    Button(g, "fps:admin", new RectangleF(r.Right - 24 - actionW, y, actionW, 40), "Перезапустить от админа", null, 1, true, RestartElevated);
                return r.Bottom;
            }

            if (fpsBusy)
            {
                // While a run is busy only this button is shown, and it just sets fpsCancel.
                Button(g, "fps:cancel", new RectangleF(x, y, 260, 40), "Идёт прогон… отменить", "stop", 1, true, delegate { fpsCancel = true; });
            }
            else
            {
                float fx = x;
                foreach (int s0 in new[] { 20, 30, 60 })
                {
                    // Each chip's delegate captures its own duration, stores it in fpsSeconds and
                    // saves it under "fps.seconds" at once.
                    int s = s0;
                    float cw = ChipW(g, s + " с");
                    Chip(g, "fs:" + s, new RectangleF(fx, y + 4, cw, 32), s + " с", fpsSeconds == s,
                        delegate { fpsSeconds = s; cfg.Set("fps.seconds", s); cfg.Save(); });
                    fx += cw + 8;
                }
                // The run buttons follow the chips: A starts 12 px after them and is 120 wide, B
                // starts at +142 (10 px gap), and the result text starts at +280, 18 px after B.
                Button(g, "fps:a", new RectangleF(fx + 12, y, 120, 40), "Прогон A", "play", 1, true, delegate { StartFps("A"); });
                Button(g, "fps:b", new RectangleF(fx + 142, y, 120, 40), "Прогон B", "play", 1, true, delegate { StartFps("B"); });
                float rx = fx + 280;
                // With at least one run, both averages are shown and a dash marks the missing one;
                // otherwise fpsError, or a hint when there is none.
                string res = fpsA != null || fpsB != null
                    ? (fpsA != null ? "A: " + Num(fpsA.AvgFps, 0) + " FPS" : "A: —") + " · " + (fpsB != null ? "B: " + Num(fpsB.AvgFps, 0) + " FPS" : "B: —")
                    : (fpsError ?? "Одна сцена, те же настройки и длительность");
                Fx.Line(g, res, Fx.Semi(13), Fx.Text2, new RectangleF(rx, y, r.Right - 24 - rx, 22), StringAlignment.Near);
                if (fpsA != null && fpsB != null)
                {
                    // CanCompare returns a reason when the runs can't be compared; on null,
                    // Compare's verdicts are listed, and any verdict other than better or worse
                    // reads as no noticeable difference.
                    string why = FrameCapture.CanCompare(fpsA, fpsB);
                    Fx.Line(g, why ?? string.Join(" · ", FrameCapture.Compare(fpsA, fpsB)
                        .Select(m => m.Metric + ": " + (m.Verdict == "better" ? "лучше" : m.Verdict == "worse" ? "хуже" : "без заметной разницы")).ToArray()),
                        Fx.Reg(12.5f), Fx.Muted2, new RectangleF(rx, y + 22, r.Right - 24 - rx, 18), StringAlignment.Near);
                }
            }
            return r.Bottom;
        }

        /// <summary>
        /// Maps a page to the tab to highlight; catalog section pages count as "optimize", and
        /// other pages such as "profile" return null, leaving no tab active.
        /// </summary>
        string TabOf(string p)
        {
            if (p == "home" || p == "games") return "home";
            if (p == "optimize" || p == "ram" || p == "dns" || Array.IndexOf(Catalog.Sections, p) >= 0) return "optimize";
            if (p == "booster") return "booster";
            return null;
        }

        void DrawTopBar(Graphics g)
        {
            Brand.DrawHeaderLogo(g, 24, HeaderH, 24, Fx.Text);

            var tf = Fx.Semi(13.5f);
            float[] w = Tabs.Select(delegate(string[] t) { return Fx.Width(g, t[1], tf) + 36; }).ToArray();
            // Width is the tab widths plus 4 px padding on each side plus 4 px between tabs; for
            // tabs of 100, 120 and 90 that is 310 + 8 + 8 = 326, centred at (W − 326) / 2.
            float total = w.Sum() + 8 + 4 * (Tabs.Length - 1);
            float x0 = (W - total) / 2;
            float y0 = 10;

            var shell = new RectangleF(x0, y0, total, 40);
            using (var p = Fx.Round(shell, 20))
            {
                using (var sb = new SolidBrush(Fx.A(Fx.Ink, Fx.Light ? 0.05f : 0.06f))) g.FillPath(sb, p);
                using (var pen = new Pen(Fx.A(Fx.Ink, 0.08f), 1)) g.DrawPath(pen, p);
            }

            string act = TabOf(page);
            float tx = x0 + 4;
            var boxes = new RectangleF[Tabs.Length];
            for (int i = 0; i < Tabs.Length; i++)
            {
                boxes[i] = new RectangleF(tx, y0 + 4, w[i], 32);
                tx += w[i] + 4;
            }

            // When TabOf gives null, ai is −1, so no plate is drawn and no label uses the accent
            // text colour.
            int ai = Array.FindIndex(Tabs, delegate(string[] t) { return t[0] == act; });
            if (ai >= 0)
            {
                // The plate's X and width come from Anim with the active box as the target, not
                // from the box itself, so the plate's position is not tied to boxes[ai] on any
                // frame.
                float cx = Anim("tabplate.x", boxes[ai].X, 16), cw = Anim("tabplate.w", boxes[ai].Width, 16);
                var plate = new RectangleF(cx, boxes[ai].Y, cw, 32);
                // The shadow is inset 2 px on each side, shifted 4 px down and painted before the
                // gradient plate so the plate covers it.
                using (var sh = Fx.Round(new RectangleF(plate.X + 2, plate.Y + 4, plate.Width - 4, plate.Height), 16))
                using (var sb = new SolidBrush(Fx.A(Fx.Accent, 0.30f))) g.FillPath(sb, sh);
                using (var p = Fx.Round(plate, 16))
                using (var lb = new LinearGradientBrush(new RectangleF(plate.X, plate.Y - 1, plate.Width, plate.Height + 2),
                    Fx.Mix(Fx.Accent, Color.White, 0.14f), Fx.Accent, 90f)) g.FillPath(lb, p);
            }
            for (int i = 0; i < Tabs.Length; i++)
            {
                string id = "tab:" + Tabs[i][0];
                // The hover value blends an inactive label from Text2 to Text; the active label
                // always uses OnAccent.
                float h = Anim("h:" + id, Hot(id) ? 1f : 0f, 18);
                bool a = i == ai;
                Fx.Center(g, Tabs[i][1], tf, a ? Fx.OnAccent : Fx.Mix(Fx.Text2, Fx.Text, h), boxes[i]);
                // The id is copied so each click delegate goes to its own tab.
                string target = Tabs[i][0];
                Reg(id, boxes[i], delegate { Go(target); });
            }

            // Both window buttons span the full header height at the right edge: close is 50 wide
            // and minimize is 46 wide to its left.
            var closeR = new RectangleF(W - 50, 0, 50, HeaderH);
            var minR = new RectangleF(W - 96, 0, 46, HeaderH);
            if (Hot("min")) { using (var sb = new SolidBrush(Fx.A(Fx.Ink, 0.07f))) g.FillRectangle(sb, minR); }
            Icons.Draw(g, "min", new RectangleF(minR.X + 16, 23, 14, 14), Hot("min") ? Fx.Text : Fx.Muted2, 1.6f);
            Reg("min", minR, delegate { WindowState = FormWindowState.Minimized; });
            if (Hot("close")) { using (var sb = new SolidBrush(Color.FromArgb(232, 17, 35))) g.FillRectangle(sb, closeR); }
            Icons.Draw(g, "close", new RectangleF(closeR.X + 18, 23.5f, 13, 13), Hot("close") ? Color.White : Fx.Muted2, 1.6f);
            Reg("close", closeR, delegate { Close(); });

            var sr = new RectangleF(minR.X - 46, y0 + 2, 36, 36);
            // The settings circle is highlighted on hover and stays highlighted on the profile
            // page, where it also gets an accent border.
            float sh2 = Anim("h:topset", Hot("topset") || page == "profile" ? 1f : 0f, 18);
            using (var p = Fx.Round(sr, 18))
            {
                using (var sb = new SolidBrush(Fx.A(Fx.Ink, 0.06f + 0.05f * sh2))) g.FillPath(sb, p);
                using (var pen = new Pen(page == "profile" ? Fx.A(Fx.Accent, 0.7f) : Fx.A(Fx.Ink, 0.08f), 1)) g.DrawPath(pen, p);
            }
            Icons.Draw(g, "settings", new RectangleF(sr.X + 9, sr.Y + 9, 18, 18), Fx.Mix(Fx.Text2, Fx.Text, sh2), 1.8f);
            Reg("topset", sr, delegate { Go("profile"); });

            int d = DaysLeft();
            // No session gives local mode, offline mode gives offline check, a negative DaysLeft
            // means a perpetual key, and otherwise the days are shown with the Russian plural
            // form.
            string ls = session == null ? "Локальный режим" : (offlineMode ? "Офлайн-проверка" : (d < 0 ? "Ключ бессрочный" : d + " " + Plural(d, "день", "дня", "дней")));
            var lf = Fx.Semi(12.5f);
            float lw = Fx.Width(g, ls, lf) + 40;
            // The pill is the text width plus 40 and ends 10 px left of the settings circle, so
            // longer text grows it leftward.
            var lr = new RectangleF(sr.X - 10 - lw, y0 + 2, lw, 36);
            using (var p = Fx.Round(lr, 18))
            {
                using (var sb = new SolidBrush(Fx.A(Fx.Ink, 0.06f))) g.FillPath(sb, p);
                using (var pen = new Pen(Fx.A(Fx.Ink, 0.08f), 1)) g.DrawPath(pen, p);
            }
            Color dc = offlineMode ? Fx.Amber : Fx.SecondAccent;
            // A 10 px ring at 25% alpha with a solid 6 px dot centred inside it, offset 2 px.
            using (var sb = new SolidBrush(Fx.A(dc, 0.25f))) g.FillEllipse(sb, lr.X + 11, lr.Y + 13, 10, 10);
            using (var sb = new SolidBrush(dc)) g.FillEllipse(sb, lr.X + 13, lr.Y + 15, 6, 6);
            Fx.Line(g, ls, lf, Fx.Text2, new RectangleF(lr.X + 28, lr.Y, lr.Width - 32, lr.Height), StringAlignment.Near);
            Reg("toplic", lr, delegate { Go("profile"); });
        }

        void DrawGlassBackground(Bitmap bmp, int bw, int bh)
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Fx.Content);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The scale is set first so everything after it is drawn in logical W×H units.
                g.ScaleTransform(Sc, Sc);
                // In the light theme the glows are drawn at 45% strength.
                float lk = Fx.Light ? 0.45f : 1f;
                Glow(g, W * 0.88f, -40, 520, Fx.Accent, 0.26f * lk);
                Glow(g, -60, H * 0.92f, 480, Fx.SecondAccent, 0.12f * lk);
                Glow(g, W * 0.55f, H * 0.95f, 380, Fx.Accent, 0.07f * lk);
                float s = H * 0.66f;
                float ls = s * 54.67f / 40f;
                // The shared mark path is cloned so the transform below leaves the path from
                // MarkPath unchanged.
                using (GraphicsPath gp = (GraphicsPath)Brand.MarkPath().Clone())
                using (var m = new Matrix())
                {
                    // Matrix calls prepend by default, so the path is scaled by s/40 first and
                    // then moved; the mark becomes s tall and overflows the bottom-right corner.
                    m.Translate(W - ls * 0.86f, H - s * 0.72f);
                    m.Scale(s / 40f, s / 40f);
                    gp.Transform(m);
                    using (var sb = new SolidBrush(Fx.A(Fx.Ink, Fx.Light ? 0.03f : 0.028f))) g.FillPath(sb, gp);
                    using (var pen = new Pen(Fx.A(Fx.Ink, Fx.Light ? 0.05f : 0.045f), 1.2f)) g.DrawPath(pen, gp);
                }
                using (var lb = new LinearGradientBrush(new RectangleF(0, 0, W, H), Fx.A(Color.White, Fx.Light ? 0.1f : 0.03f), Fx.A(Color.White, 0), 35))
                {
                    // Factors 0,1,1 at 0,0.5,1 fade the white tint to transparent by the midpoint
                    // and keep the second half transparent.
                    lb.Blend = new Blend(3) { Factors = new float[] { 0, 1, 1 }, Positions = new float[] { 0, 0.5f, 1 } };
                    g.FillRectangle(lb, 0, 0, W, H);
                }
            }
        }

        /// <summary>
        /// Selects tweaks of the given section, or of all sections when sec is null, leaving out
        /// experimental and security tweaks and those TweakOffer rejects.
        /// </summary>
        List<Tweak> Recommended(string sec)
        {
            return Catalog.All.Where(delegate(Tweak t)
            {
                return (sec == null || t.Section == sec) && !t.Experimental && !t.Security && TweakOffer(t);
            }).ToList();
        }

        public void ApplyAll(string sec)
        {
            // The busy flag stops a second batch from starting while one is running.
            if (applyBusy) return;
            var list = Recommended(sec);
            if (list.Count == 0) { Toast("Здесь уже всё применено", true); return; }
            int need = list.Count(delegate(Tweak t) { return t.NeedsAdmin; });
            // If any selected tweak needs admin and the process lacks it, the user is offered an
            // elevated restart, which passes "--apply-all" and the section instead of applying
            // now.
            if (need > 0 && !TweakAdmin)
            {
                var d = new Dialog { Title = "Нужны права администратора",
                    Text = need + " из " + list.Count + " настроек — системные: Windows разрешает менять их только от имени администратора.\n\nEvraBex перезапустится с правами администратора, создаст точку восстановления и применит всё сам. Всё записывается в журнал и возвращается одной кнопкой." };
                d.Buttons.Add(Tuple.Create<string, int, Action>("Перезапустить и применить", 0, delegate { CloseModal();
                    RestartElevatedWith(sec == null ? "--apply-all" : "--apply-all " + sec); }));
                d.Buttons.Add(Tuple.Create<string, int, Action>("Отмена", 1, CloseModal));
                ShowModal(d);
                return;
            }
            // A restore point is made only when the process is elevated and not in demo mode.
            RunApply(list, FrameCapture.Elevated() && !bDemo);
        }

        void RunApply(List<Tweak> list, bool restorePoint)
        {
            // The flag is set on the UI thread before the worker starts, so a second ApplyAll call
            // returns at once.
            applyBusy = true;
            Invalidate();
            new Thread(delegate()
            {
                if (restorePoint) Restore.CreatePoint("EvraBex");
                int ok = 0, skip = 0, fail = 0;
                BeginInvoke(new Action(delegate { Toast("Применяю " + list.Count + "…", true, 14000); }));
                foreach (Tweak t in list)
                {
                    try
                    {
                        // True counts as applied, false as unchanged, and an exception as a
                        // failure; one failing tweak doesn't stop the rest.
                        if (t.Apply()) ok++; else skip++;
                    }
                    catch { fail++; }
                }
                int ok1 = ok, skip1 = skip, fail1 = fail;
                // Results go back to the UI thread; for example 3 applied, 1 unchanged and 1
                // thrown gives "Применено: 3 · без изменений: 1 · с ошибкой: 1", and only skips
                // gives the "already applied" text.
                BeginInvoke(new Action(delegate
                {
                    applyBusy = false;
                    RefreshTweaks();
                    Toast(ok1 == 0 && fail1 == 0 && skip1 > 0 ? "Всё уже было применено" : "Применено: " + ok1 + (skip1 > 0 ? " · без изменений: " + skip1 : "") + (fail1 > 0 ? " · с ошибкой: " + fail1 : ""), true);
                    Invalidate();
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Starts the same executable through the shell with the "runas" verb, passing the current
        /// process id after "--wait-pid", the given args and "--demo" in demo mode;
        /// closingConfirmed is set before Close. If the start throws, as when the elevation prompt
        /// is declined, a toast is shown and the window stays open.
        /// </summary>
        void RestartElevatedWith(string args)
        {
            try
            {
                var psi = new ProcessStartInfo(Application.ExecutablePath, "--wait-pid " + Process.GetCurrentProcess().Id + " " + args + (bDemo ? " --demo" : ""));
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                Process.Start(psi);
                closingConfirmed = true;
                Close();
            }
            catch { Toast("Запуск от администратора отменён", false); }
        }

        /// <summary>
        /// Sums the done and total counts of every catalog section; total is 0 when there are none.
        /// </summary>
        int AllDone(out int total)
        {
            int d = 0;
            total = 0;
            foreach (string s in Catalog.Sections) { int n; d += SectionDone(s, out n); total += n; }
            return d;
        }

        static void Glass(Graphics g, RectangleF r, float hover) { Fx.Card(g, r, hover); }

        void Pill(Graphics g, string id, RectangleF r0, string text, int style, bool enabled, Action act)
        {
            // Hover lifts the pill by up to 1 px, but Reg gets the unlifted r0, so the hit area
            // stays put; a disabled pill registers nothing and can't be clicked.
            float h = Anim("h:" + id, enabled && Hot(id) ? 1f : 0f, 18);
            var r = Pressed(id, new RectangleF(r0.X, r0.Y - h, r0.Width, r0.Height), enabled);
            // A radius of half the height makes a capsule.
            float rr = r.Height / 2;
            using (var p = Fx.Round(r, rr))
            {
                if (style == 0 && enabled)
                {
                    using (var sh = Fx.Round(new RectangleF(r.X + 3, r.Y + 4, r.Width - 6, r.Height), rr))
                    using (var sb = new SolidBrush(Fx.A(Fx.Accent, 0.22f + 0.15f * h))) g.FillPath(sb, sh);
                    using (var lb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Fx.Mix(Fx.Accent, Color.White, 0.16f + 0.08f * h), Fx.Mix(Fx.Accent, Color.Black, 0.05f), 90)) g.FillPath(lb, p);
                }
                else
                {
                    using (var lb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Fx.A(Fx.Ink, 0.13f + 0.06f * h), Fx.A(Fx.Ink, 0.07f + 0.05f * h), 90)) g.FillPath(lb, p);
                    using (var pen = new Pen(Fx.A(Fx.Ink, 0.10f + 0.06f * h), 1)) g.DrawPath(pen, p);
                }
            }
            if (enabled) DrawRipple(g, id, r, rr, style == 0 ? Fx.OnAccent : Fx.Ink);
            Fx.Center(g, text, Fx.Semi(13.5f), !enabled ? Fx.Muted : style == 0 ? Fx.OnAccent : Fx.Text, r);
            if (enabled) Reg(id, r0, act);
        }

        /// <summary>
        /// Items appear in a staggered way: item i starts 32 ms after item i−1 and takes 280 ms. At
        /// 200 ms item 3 gives (200 − 96) / 280 ≈ 0.37 before Ease; times before its start clamp to
        /// 0, and animating is set while any item is still in progress.
        /// </summary>
        float Appear(int i)
        {
            if (!animOn || snapshotMode) return 1;
            double dt = ((DateTime.Now - pageT0).TotalMilliseconds - i * 32) / 280.0;
            if (dt >= 1) return 1;
            animating = true;
            return Ease((float)Math.Max(0, dt));
        }
    }
}
