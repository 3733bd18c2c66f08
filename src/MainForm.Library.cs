/*
 * Paints the library screen of the main form: tiles for added apps, an "add" tile, a modal sheet
 * of discovered programs grouped by kind, a card comparing network routes, and helpers for
 * settings sections and rows. Each draw method paints a shape and then calls Reg with a string key
 * and a click action, and hover state is read back through Hot with the same key, so a key must
 * match in both places. Hover and open/close values come from Anim under string keys, and the
 * shared animating flag is set while something is still moving or pulsing. SectionStart and Row
 * share secCard and rowY, so a section must be started before its rows are drawn. Autostart status
 * is cached in static fields that a thread-pool check refreshes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
namespace EvraBex
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Draws one added app as a card. It lifts on hover, glows and shows a check badge when the
        /// app is in the route, shows a pulsing dot while the app runs, and shows a remove button
        /// on hover.
        /// </summary>
        private void DrawAppTile(Graphics g, BoostApp app, RectangleF r0)
        {
            string key = "rl:app:" + app.Id;
            bool sel = InRoute(app);
            // The hover value stays at 1 while either the tile or its remove button is hot. The
            // remove button only appears while hv > 0.05, so without this, moving the pointer onto
            // it would fade the button out from under the cursor.
            float hv = Anim("h:" + key, Hot(key) || Hot("rl:del:" + app.Id) ? 1f : 0f, 16f);
            float selT = Anim("sel:" + key, sel ? 1f : 0f, 10f);
            // The tile rises by up to 3 px at full hover. The click region at the end still uses
            // the unshifted r0, so the clickable area does not move with the animation.
            RectangleF r = new RectangleF(r0.X, r0.Y - 3f * hv, r0.Width, r0.Height);
            // Selection glow is three rounded rectangles, outermost first, each step 2 px larger
            // on every side and shifted 3 px down. Their alpha scales with selT, so the glow fades
            // in and out.
            if (selT > 0.01f)
                for (int i = 3; i >= 1; i--)
                    Fx.Fill(g, new RectangleF(r.X - i * 2, r.Y - i * 2 + 3, r.Width + i * 4, r.Height + i * 4),
                        14 + i * 2, Fx.A(Fx.Accent, 0.035f * selT));
            Fx.Fill(g, r, 14, Fx.Mix(Fx.A(Fx.Ink, 0.035f + 0.035f * hv), Fx.A(Fx.Accent, 0.13f), selT));
            Fx.Stroke(g, r, 14, Fx.Mix(Fx.A(Fx.Ink, 0.07f + 0.07f * hv), Fx.A(Fx.Accent, 0.75f), selT), 1f + 0.6f * selT);

            RectangleF icon = new RectangleF(r.X + Gap, r.Y + Gap, 44, 44);
            if (hv + selT > 0.02f)
                Fx.Fill(g, new RectangleF(icon.X - 5, icon.Y - 3, icon.Width + 10, icon.Height + 10),
                    Gap, Fx.A(Fx.Accent, 0.08f * Math.Max(hv, selT)));
            Fx.Fill(g, icon, 12, Fx.Inset);
            DrawAppIcon(g, app, icon, 12);

            // Apps with no entry in bRunning count as not running.
            bool run = bRunning.TryGetValue(app.Id, out run) ? run : false;
            if (run)
            {
                // онлайн: дышащий индикатор у иконки + зелёная строка ниже
                float bp = animOn ? (float)(0.5 + 0.5 * Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds * 3)) : 0.5f;

                using (var eb = new SolidBrush(Fx.A(Fx.SecondAccent, 0.25f * bp))) g.FillEllipse(eb, icon.Right - 9, icon.Y - 6, Gap, Gap);
                using (var ct = new SolidBrush(Fx.SecondAccent)) g.FillEllipse(ct, icon.Right - 5, icon.Y - 2, 8, 8);
                if (animOn) animating = true;
            }

            if (selT > 0.01f)
            {
                // The badge grows from 0 to 20 px with selT around a fixed centre at (Right − 22,
                // Y + 22), because X and Y subtract half of cs. The check mark is drawn only past
                // selT 0.5, so it never appears inside a very small circle.
                float cs = 20f * selT;
                RectangleF chk = new RectangleF(r.Right - 12f - cs / 2f - 10, r.Y + 12f + 10f - cs / 2f, cs, cs);

                Fx.Fill(g, chk, cs / 2f, Fx.Accent);
                if (selT > 0.5f)
                    Icons.Draw(g, "check", new RectangleF(chk.X + cs * 0.22f, chk.Y + cs * 0.22f, cs * 0.56f, cs * 0.56f), Fx.OnAccent, 2.2f);
            }

            Fx.Line(g, app.Name, Fx.Bold(14f), Fx.Text, new RectangleF(r.X + Gap, r.Bottom - 48f, r.Width - 26f, 20f), StringAlignment.Near);
            // The caption adds "running" when the app is live. Otherwise it adds the network
            // count, and only when there is at least one network.
            Fx.Line(g, app.KindText + (run ? " · запущена" : (app.Nets.Count > 0 ? " · сетей " + app.Nets.Count : "")),
                Fx.Reg(11.5f), run ? Fx.SecondAccent : Fx.Muted2, new RectangleF(r.X + Gap, r.Bottom - 28f, r.Width - 26f, 18f), StringAlignment.Near);

            Reg(key, r0, () => { SelectApp(app); });

            // кнопка убрать из библиотеки — показывается при наведении и только после остановки буста
            if (hv > 0.05f && bState == "off" && !sel)
            {
                // The remove button sits in the same top-right corner as the selection badge. The
                // !sel condition above keeps the two from being drawn together.
                RectangleF d = new RectangleF(r.Right - 30, r.Y + 8, 22, 22);
                bool delHot = Hot("rl:del:" + app.Id);
                Fx.Fill(g, d, 11, Fx.A(delHot ? Fx.FailText : Fx.Ink, (delHot ? 0.25f : 0.1f) * hv));
                Icons.Draw(g, "x", new RectangleF(d.X + 6, d.Y + 6, 10, 10), Fx.A(delHot ? Fx.FailText : Fx.Text2, hv), 1.8f);
                Reg("rl:del:" + app.Id, d, () => { RemoveApp(app); });
            }
        }

        /// <summary>
        /// Draws the dashed "add" tile. On hover it lifts and tints it, and it opens the add menu
        /// when clicked.
        /// </summary>
        private void DrawAddTile(Graphics g, RectangleF r0)
        {
            string key = "rl:add";
            float hv = Anim("h:" + key, Hot(key) ? 1f : 0f, 16f);
            RectangleF r = new RectangleF(r0.X, r0.Y - 3f * hv, r0.Width, r0.Height);
            using (GraphicsPath p = Fx.Round(r, 14))
            using (Pen pn = new Pen(Fx.A(Fx.Mix(Fx.Ink, Fx.Accent, hv), 0.18f + 0.3f * hv), 1.3f) { DashStyle = DashStyle.Dash, DashPattern = new[] { 4f, 3f } })
                g.DrawPath(pn, p);
            if (hv > 0.01f) Fx.Fill(g, r, 14, Fx.A(Fx.Accent, 0.05f * hv));

            // On hover the plus circle grows from 38 to 42 px and rises 2 px.
            float cs = 38f + 4f * hv;
            RectangleF c = new RectangleF(r.X + r.Width / 2f - cs / 2f, r.Y + 22f - 2f * hv, cs, cs);
            Fx.Fill(g, c, cs / 2f, Fx.A(Fx.Accent, 0.16f + 0.14f * hv));
            Icons.Draw(g, "plus", new RectangleF(c.X + cs / 2f - 9, c.Y + cs / 2f - 9, 18, 18), Fx.Accent, 2f);
            Fx.Center(g, "Добавить", Fx.Bold(14f), Fx.Text, new RectangleF(r.X, r.Bottom - 48f, r.Width, 20f));
            Fx.Center(g, "игру, программу, браузер", Fx.Reg(11f), Fx.Muted2, new RectangleF(r.X + 4f, r.Bottom - 28f, r.Width - 8f, 18f));
            Reg(key, r0, OpenAddMenu);
        }

        /// <summary>
        /// Draws the modal add sheet over the whole form. The sheet fades, slides and scales in
        /// from the bAddMenu flag. It lists discovered apps not yet in the library, grouped as
        /// games, browsers and programs, in a clipped area between the header and a footer that
        /// offers picking an EXE by hand.
        /// </summary>
        private void DrawAddSheet(Graphics g)
        {
            float vp = Anim("rl:sheet", bAddMenu ? 1f : 0f, 12f);
            // Once the sheet has fully faded out, nothing is drawn and no hit regions are
            // registered.
            if (vp < 0.01f) return;
            if (vp < 0.99f) animating = true;
            float e = Ease(vp);

            // The backdrop darkens up to alpha 150 as the sheet opens.
            using (var mb = new SolidBrush(Color.FromArgb((int)(150 * e), 0, 0, 0))) g.FillRectangle(mb, 0, 0, W, H);

            // This hides discovered apps whose Exe already matches a library entry, ignoring case.
            // A null bFound is treated as an empty list.
            List<BoostApp> found = (bFound ?? new List<BoostApp>()).Where(f => !bApps.Any(q => string.Equals(q.Exe, f.Exe, StringComparison.OrdinalIgnoreCase))).ToList();
            // Groups keep this fixed order and empty groups are dropped. Discovered apps whose
            // Kind is none of game, browser or app are never listed.
            var groups = new[] { Tuple.Create("Игры", "game"), Tuple.Create("Браузеры", "browser"), Tuple.Create("Программы", "app") }
                .Select(gr => Tuple.Create(gr.Item1, found.Where(f => f.Kind == gr.Item2).ToList())).Where(gr => gr.Item2.Count > 0).ToList();

            // разметка плиток
            float w = Math.Min(680f, W - HeaderH), cols = 3f, gap = 10f, tile = (w - 56f - gap * (cols - 1)) / cols;
            // Each group takes a 30 px heading plus ceil(count / 3) rows of tileH + gap. For
            // example, 4 games with tileH 70 give 30 + 2 × 80 = 190. cols is a float, so the
            // division is not truncated before Ceiling.
            float tileH = HeaderH, hTot = 0f;
            foreach (var gr in groups) hTot += 30f + (float)Math.Ceiling(gr.Item2.Count / cols) * (tileH + gap);
            // With no groups, a fixed height is reserved instead: 90 for the searching spinner and
            // 70 for the "nothing left" message.
            if (bFoundBusy && groups.Count == 0) hTot = 90f;
            else if (!bFoundBusy && groups.Count == 0) hTot = 70f;
            // The height is the 96 px header, plus the content, plus the 84 px footer, capped at H
            // − 80. Content beyond the cap is cut off by the clip set below.
            float h = Math.Min(H - 80, 96f + hTot + 84f);

            // While opening, the sheet slides up from 24 px below its final position.
            RectangleF sheet = new RectangleF((W - w) / 2f, (H - h) / 2f + (1f - e) * 24f, w, h);
            GraphicsState og = g.Save();
            // The transforms scale the sheet around its own centre from 0.96 to 1. The state saved
            // just above is restored at the end of the method.
            g.TranslateTransform(sheet.X + w / 2f, sheet.Y + h / 2f);
            g.ScaleTransform(0.96f + 0.04f * e, 0.96f + 0.04f * e);
            g.TranslateTransform(-(sheet.X + w / 2f), -(sheet.Y + h / 2f));

            for (int i = 4; i >= 1; i--)
                Fx.Fill(g, new RectangleF(sheet.X - i * 3, sheet.Y - i * 2 + 10, sheet.Width + i * 6, sheet.Height + i * 4),
                    22 + i * 3, Color.FromArgb((int)(18 * e), 0, 0, 0));
            Fx.Fill(g, sheet, 20, Fx.A(Fx.Mix(Fx.CardHi, Fx.CardC, 0.4f), e));
            Fx.Stroke(g, sheet, 20, Fx.A(Fx.Ink, 0.1f * e), 1f);
            // The sheet area gets a hit region whose action does nothing.
            Reg("rl:sheet", sheet, () => { });

            float x = sheet.X + 28f, y = sheet.Y + 24f;
            Fx.Line(g, "Добавить в библиотеку", Fx.Bold(22f), Fx.A(Fx.Text, e), new RectangleF(x, y, w - 110f, 30f), StringAlignment.Near);
            Fx.Line(g, "Нашли на этом компьютере — нажмите, чтобы добавить", Fx.Reg(13f), Fx.A(Fx.Muted2, e), new RectangleF(x, y + 32f, w - 110f, 20f), StringAlignment.Near);

            // крестик
            RectangleF xb = new RectangleF(sheet.Right - 52, sheet.Y + 20, 32, 32);
            {
                float z = Anim("h:rl:close", Hot("rl:close") ? 1f : 0f, 18f);
                Fx.Fill(g, xb, Gap, Fx.A(Fx.Ink, (0.05f + 0.07f * z) * e));
                Icons.Draw(g, "x", new RectangleF(xb.X + 10, xb.Y + 10, 12, 12), Fx.A(Fx.Text2, e), 1.8f);
                // Closing only clears bAddMenu. The sheet then fades out through vp on later
                // frames.
                Reg("rl:close", xb, () => { bAddMenu = false; });
            }
            y += 72f;

            Region oc = g.Clip;
            // The clip runs from just above the list to 84 px above the sheet bottom, so the
            // footer stays uncovered.
            g.SetClip(new RectangleF(sheet.X, y - 4, w, sheet.Bottom - 84 - (y - 4)), CombineMode.Intersect);

            if (bFoundBusy && groups.Count == 0)
            {
                Spinner(g, x, y + 20, 22f, Fx.Accent);
                Fx.Line(g, "Ищем игры Epic и Steam, браузеры и программы…", Fx.Reg(13.5f), Fx.Muted2, new RectangleF(x + 34, y + 18, w - 100, 26f), StringAlignment.Near);
                animating = true;
            }
            else if (groups.Count == 0)
            {
                Fx.Line(g, "Всё найденное уже в библиотеке. Другую программу можно выбрать вручную.",
                    Fx.Reg(13.5f), Fx.Muted2, new RectangleF(x, y + 14, w - 56, 24f), StringAlignment.Near);
            }

            // n counts tiles across all groups. Each tile gets its own Appear index from 20
            // upward.
            int n = 0;
            foreach (var gr in groups)
            {
                Fx.Line(g, gr.Item1, Fx.Semi(13f), Fx.A(Fx.Muted2, e), new RectangleF(x + 2, y, 200, 20f), StringAlignment.Near);
                y += 30f;
                for (int i = 0; i < gr.Item2.Count; i++)
                {
                    BoostApp f = gr.Item2[i];
                    float ap = Appear(20 + n);
                    // Tile i goes in column i % 3 and row i / 3. While it appears, it starts 8 px
                    // lower.
                    RectangleF r = new RectangleF(x + (i % (int)cols) * (tile + gap), y + (i / (int)cols) * (tileH + gap) + (1f - ap) * 8f, tile, tileH);
                    string key = "rl:f:" + f.Exe;
                    float hv = Anim("h:" + key, Hot(key) ? 1f : 0f, 18f);
                    Fx.Fill(g, r, 12, Fx.Mix(Fx.A(Fx.Ink, 0.04f), Fx.A(Fx.Accent, 0.12f), hv));
                    Fx.Stroke(g, r, 12, Fx.Mix(Fx.A(Fx.Ink, 0.07f), Fx.A(Fx.Accent, 0.6f), hv), 1f);
                    RectangleF ic = new RectangleF(r.X + 12f, r.Y + 12f, 36f, 36f);
                    Fx.Fill(g, ic, 10, Fx.Inset); DrawAppIcon(g, f, ic, 10);
                    Fx.Line(g, f.Name, Fx.Bold(13.5f), Fx.Text, new RectangleF(ic.Right + 12f, r.Y + 11f, r.Width - 96f, 20f), StringAlignment.Near);
                    Fx.Line(g, f.KindText, Fx.Reg(11.5f), Fx.Muted2, new RectangleF(ic.Right + 12f, r.Y + 31f, r.Width - 96f, 18f), StringAlignment.Near);
                    RectangleF pl = new RectangleF(r.Right - 36, r.Y + tileH / 2f - 12, 24, 24);
                    Fx.Fill(g, pl, 12, Fx.Mix(Fx.A(Fx.Ink, 0.08f), Fx.Accent, hv));
                    Icons.Draw(g, "plus", new RectangleF(pl.X + 6, pl.Y + 6, 12, 12), Fx.Mix(Fx.Text2, Fx.OnAccent, hv), 2f);
                    BoostApp pick = f;
                    // clickable only in the visible part of the list (the clip above)
                    Reg(key, RectangleF.Intersect(r, new RectangleF(sheet.X, sheet.Y, w, h - 84)), () => { AddApp(pick); });
                    n++;
                }
                // y moves past this group's rows so the next heading starts below them.
                y += (float)Math.Ceiling(gr.Item2.Count / cols) * (tileH + gap);
            }
            g.Clip = oc; oc.Dispose();

            // внизу — выбрать EXE вручную
            float by = sheet.Bottom - 70f;
            using (var dp = new Pen(Fx.A(Fx.Ink, 0.07f))) g.DrawLine(dp, sheet.X + 24f, by, sheet.Right - 24f, by);
            Fx.Line(g, "Нет в списке? Любая игра, программа или браузер — по EXE-файлу",
                Fx.Reg(12.5f), Fx.Muted2, new RectangleF(x, by + 14f, w - 280f, 36f), StringAlignment.Near);
            // The manual pick button sits 28 px in from the sheet's right edge, aligned with the
            // footer text.
            Button(g, "rl:exe", new RectangleF(sheet.Right - 28f - 200f, by + 12f, 200f, 42f), "Выбрать EXE…", "folder", 0, true, PickBoostExe);

            g.Restore(og);
        }

        /// <summary>
        /// Draws the route card for the selected app and returns the y just below it plus Gap, so
        /// the caller can stack the next block.
        /// </summary>
        private float DrawRoutes(Graphics g, RectangleF a)
        {
            bool auto = cfg.Get("relay.mode", "auto") == "auto";
            // Route results are shown only if they were measured for the currently selected app.
            // Results for another app, or none at all, show one placeholder row instead.
            List<RouteRow> rows = bRoutes != null && bRouteFor == (bSel == null ? null : bSel.Id) ? bRoutes : null;
            int n = rows == null ? 1 : rows.Count;
            // Card height is 92 + 56 per row + 34 if there is a note + 14. For example, three rows
            // with no note give 92 + 168 + 14 = 274.
            float rh = 56f, top = 92f, bot = 14f, h = top + n * rh + (bRouteNote != null ? 34 : 0) + bot;
            RectangleF card = new RectangleF(a.X, a.Y, a.Width, h);
            Glass(g, card, 0f);
            float x = card.X + 24f, iw = card.Width - 48f;

            // заголовок + режим
            Fx.Line(g, "Маршрут", Fx.Bold(17f), Fx.Text, new RectangleF(x, card.Y + 20, 200, 24f), StringAlignment.Near);
            Fx.Line(g, auto ? "Авто: EvraBex сам выбирает самый быстрый путь" : "Ручной: путь выбираете вы",
                Fx.Reg(12.5f), Fx.Muted2, new RectangleF(x, card.Y + 44, iw - 420, 18f), StringAlignment.Near);

            float mw = 210f;
            RectangleF mr = new RectangleF(card.Right - 24 - mw, card.Y + 22, mw, 36f);
            // Switching between auto and manual mode is saved to the config right away.
            Segmented(g, "rl:mode", mr, new[] { "Авто", "Ручной" }, auto ? 0 : 1, i =>
            {
                cfg.Set("relay.mode", i == 0 ? "auto" : "manual"); cfg.Save();
            });
            // оценки маршрутов
            if (bRouteBusy) { Spinner(g, mr.X - 34, mr.Y + 9, 18f, Fx.Muted2); animating = true; }
            else if (bSel != null && bState == "off")
            {
                float lw = Fx.Width(g, "Проверить", Fx.Semi(13f)) + 19f;
                Link(g, "rl:check", mr.X - lw - 18, mr.Y + 9, "Проверить", () => StartRouteCheck(null));
            }

            // строки путей
            float yy = card.Y + 80f;
            string[] hd = { "Путь", "До узла", "Узел → цель", "Итого" };
            // Column positions are fractions of the inner width. The first column is indented 34
            // px to leave room for the radio mark.
            float[] hx = { x + 34f, x + iw * 0.42f, x + iw * 0.58f, x + iw * 0.78f };
            for (int k = 0; k < 4; k++)
                Fx.Line(g, hd[k], Fx.Reg(11.5f), Fx.Muted, new RectangleF(hx[k], yy - 14f, 140, 14f), StringAlignment.Near);
            yy += 4f;

            if (rows == null)
            {
                Fx.Line(g, bSel == null ? "Добавьте программу в библиотеку"
                    : bRouteBusy ? "Сравниваем прямой путь и узлы WW…"
                    : "Нажмите «Проверить» или «Ускорить» — EvraBex сравнит прямой путь и узлы WW",
                    Fx.Reg(13f), Fx.Muted2, new RectangleF(x + 34, yy, iw - 40, rh), StringAlignment.Near);
                yy += rh;
            }
            else
            {
                RouteRow best = BestRoute();
                RouteRow chosen = ChosenRoute();
                // While the boost is on, the highlighted row is the active route. Otherwise it is
                // the chosen route.
                RouteRow act = bState == "on" ? bActive : chosen;
                foreach (var r in rows)
                {
                    RectangleF rr = new RectangleF(x - 10, yy, iw + 20, rh - 6f);
                    string key = "rl:r:" + r.Key;
                    bool isSel = act != null && act.Key == r.Key;
                    if (isSel) Fx.Fill(g, rr, 12, Fx.A(Fx.Ink, 0.05f));
                    else if (!auto && Hot(key) && bState == "off") Fx.Fill(g, rr, 12, Fx.A(Fx.Ink, 0.03f));

                    RectangleF radioRect = new RectangleF(x, yy + (rh - 6f) / 2f - 10, 20, 20);
                    if (isSel)
                    {
                        Fx.Fill(g, radioRect, 10, Fx.Accent);
                        Icons.Draw(g, "check", new RectangleF(radioRect.X + 4, radioRect.Y + 4, 12, 12), Fx.OnAccent, 2.2f);
                    }
                    else using (var pe = new Pen(Fx.A(Fx.Ink, 0.25f), 1.4f)) g.DrawEllipse(pe, radioRect.X + 1, radioRect.Y + 1, 18, 18);

                    string title = r.Node == null ? "Напрямую" : r.Node.Title;
                    Fx.Line(g, title, Fx.Bold(14.5f), Fx.Text, new RectangleF(hx[0], yy + 6f, hx[1] - hx[0] - 10, 20f), StringAlignment.Near);
                    // The subtitle is the provider note for the direct path. For a node it is the
                    // error text if any, then the lost-probe count out of 4, then the node label.
                    Fx.Line(g, r.Node == null ? "через вашего провайдера" : (r.Err ?? (r.Lost > 0 ? "потери " + r.Lost + " из 4" : "узел WW · AmneziaWG")),
                        Fx.Reg(11.5f), r.Err != null ? Fx.FailText : Fx.Muted2,
                        new RectangleF(hx[0], yy + 26f, hx[1] - hx[0] - 10, 16f), StringAlignment.Near);

                    // Direct rows have no "to node" leg, and NaN values show as a dash.
                    Fx.Line(g, r.Node == null ? "—" : (double.IsNaN(r.ToNode) ? "—" : Ms(r.ToNode)),
                        Fx.Semi(14f), Fx.Text2, new RectangleF(hx[1], yy, 120, rh - 6f), StringAlignment.Near);
                    Fx.Line(g, double.IsNaN(r.Leg) ? "—" : Ms(r.Leg), Fx.Semi(14f), Fx.Text2,
                        new RectangleF(hx[2], yy, 120, rh - 6f), StringAlignment.Near);
                    Fx.Stat(g, r.Ok ? Ms(r.Total) : "—", 20f, r.Ok ? PingColor(r.Total) : Fx.Muted2, Fx.Muted2,
                        new RectangleF(hx[3], yy + 6f, 110f, rh - 18f));

                    // лучший
                    if (best != null && r.Key == best.Key && r.Ok && rows.Count > 1)
                    {
                        RectangleF bd = new RectangleF(rr.Right - 92f, yy + (rh - 6f) / 2f - 10, 80f, 20f);
                        Fx.Fill(g, bd, 10, Fx.A(Fx.SecondAccent, 0.15f));
                        Fx.Center(g, "лучший", Fx.Semi(11f), Fx.SecondAccent, bd);
                    }

                    RouteRow pick = r;
                    // Rows are clickable only in manual mode with the boost off. A click saves the
                    // row key as relay.node.
                    if (!auto && bState == "off") Reg(key, rr, () => { cfg.Set("relay.node", pick.Key); cfg.Save(); });
                    yy += rh;
                }
            }

            // пояснение
            if (bRouteNote != null)
            {
                Icons.Draw(g, "info", new RectangleF(x, yy + 8, 16f, 16f), Fx.Muted2, 1.7f);
                Fx.Line(g, bRouteNote, Fx.Reg(12.5f), Fx.Text2, new RectangleF(x + 24f, yy + 4f, iw - 24f, 24f), StringAlignment.Near);
                yy += 34f;
            }

            return card.Bottom + Gap;
        }

        /// <summary>
        /// Draws a section title and a card sized for the given number of rows. It sets secCard and
        /// rowY for Row, then moves y past the card plus spacing.
        /// </summary>
        private void SectionStart(Graphics g, float x, ref float y, float w, string title, int rows)
        {
            Fx.Line(g, title, Fx.Semi(13.5f), Fx.Muted2, new RectangleF(x + 4, y, w, 20), StringAlignment.Near);
            y += 28;
            float rh = Compact ? 58 : 64;
            secCard = new RectangleF(x, y, w, rows * rh);
            Fx.Card(g, secCard, 0f);
            rowY = y;
            y += rows * rh + (Compact ? 18 : 24);
        }

        /// <summary>
        /// Draws the next row inside the current section card and advances rowY by one row height.
        /// The title width leaves room for the control plus a 16 px gap; for example, width 600 and
        /// controlW 120 give 600 − 44 − 120 − 16 = 420.
        /// </summary>
        private void Row(Graphics g, string title, string caption, Color capColor, float controlW, Action<RectangleF> control, bool last)
        {
            float rh = Compact ? 58 : 64;
            RectangleF r = new RectangleF(secCard.X, rowY, secCard.Width, rh);
            float lx = r.X + 22, tw = r.Width - 44 - controlW - (controlW > 0 ? 16 : 0);
            Fx.Line(g, title, Fx.Bold(14.5f), Fx.Text, new RectangleF(lx, r.Y + rh / 2 - 21, tw, 22), StringAlignment.Near);
            Fx.Line(g, caption, Fx.Reg(12.5f), capColor, new RectangleF(lx, r.Y + rh / 2 + 1, tw, 19), StringAlignment.Near);
            // The control gets a 36 px tall rectangle, right-aligned and centred vertically in the
            // row.
            if (control != null) control(new RectangleF(r.Right - 22 - controlW, r.Y + (rh - 36) / 2, controlW, 36));
            if (!last) using (var p = new Pen(Fx.A(Fx.Ink, 0.05f), 1)) g.DrawLine(p, r.X + 22, r.Bottom, r.Right - 22, r.Bottom);
            rowY += rh;
        }

        /// <summary>
        /// Draws a toggle bound to a boolean config key, which defaults to true when the key is
        /// missing.
        /// </summary>
        private void ToggleCtl(Graphics g, string id, RectangleF r, string key)
        {
            bool on = cfg.GetBool(key, true);
            RectangleF t = new RectangleF(r.Right - 44, r.Y + 7, 44, 22);
            Fx.Toggle(g, t, on, Hot(id));
            // The hit area reaches 200 px left of the control and 10 px above and below it, so
            // clicking the row text also toggles.
            RectangleF hit = new RectangleF(r.X - 200, r.Y - 10, r.Width + 200, r.Height + 20);
            // The click saves the opposite of the value read when this frame was drawn.
            Reg(id, hit, () => { cfg.Set(key, !on); cfg.Save(); });
        }

        // ---- Автозапуск (фоновая задача Планировщика + Run, один из способов) ----
        private static bool Autostart
        {
            // Returns the cached state at once. A refresh is queued only if the last one finished
            // more than 10 seconds ago and none is pending.
            get
            {
                // schtasks медленный — проверяем в фоне, не чаще раза в 10 секунд
                if ((DateTime.Now - autoAt).TotalSeconds > 10 && !autoBusy)
                {
                    autoBusy = true;
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        // Either a scheduled task named "EvraBex" (query exit code 0) or a
                        // Run-key value counts as autostart.
                        try { autoState = Schtasks("/query /tn \"EvraBex\"") == 0 || RunKeyHas(); }
                        catch { }
                        // The timestamp and busy flag are reset even when the check threw. A
                        // failed check keeps the previous autoState and is retried after 10
                        // seconds.
                        autoAt = DateTime.Now; autoBusy = false;
                    });
                }
                return autoState;
            }
        }

        private static bool RunKeyHas()
        {
            // Reads the current-user Run key for a value named EvraBex. Any registry error counts
            // as absent.
            try { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("EvraBex") != null; }
            catch { return false; }
        }

        // schtasks с ожиданием не дольше 15 секунд
        private static int Schtasks(string args)
        {
            // Both output streams are redirected and read to the end before waiting, and no
            // console window opens. The caller uses the process exit code as the result.
            var psi = new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd(); p.WaitForExit(15000); return p.ExitCode; }
        }

        /// <summary>
        /// Replaces XML special characters in s using SecurityElement.Escape.
        /// </summary>
        private static string XmlEscape(string s) { return System.Security.SecurityElement.Escape(s); }
    }
}
