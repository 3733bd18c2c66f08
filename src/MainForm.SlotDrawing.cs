/*
 * Draws the boost slots of the main window, the menu that fills an empty slot, the relay node
 * shown on the route, country flags and app icons. DrawSlot paints one slot per call and registers
 * its click zones through Reg, so later clicks call ToggleSlot, ClearSlot or PutInSlot, or set
 * bSlotMenu. DrawSlotMenu then reads bSlotMenu together with the slot rectangles in bSlotScreen.
 * App icons go through DrawIconCached, which asks RoundIcon for a pre-rounded bitmap held in
 * roundIcons. Animated amounts come from Anim under string keys that include the slot index.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace EvraBex
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Paints slot i in r. A null app means an empty socket. enabled chooses the colour or gray
        /// icon, and pulse drives the breathing ring while the boost is on. Hit zones are
        /// registered again on every call.
        /// </summary>
        void DrawSlot(Graphics g, int i, RectangleF r, BoostApp app, bool enabled, float pulse)
        {
            bool engaged = bState == "on";
            bool hot = false;
            if (bDragging)
            {
                // While something is dragged, the slot counts as a drop target if the mouse is
                // inside its screen rectangle grown by 16 px on each side, so a drop just outside
                // the edge still lands.
                var area = bSlotScreen[i];
                area.Inflate(16, 16);
                hot = area.Contains(mouse);
            }
            // drop eases toward 1 while the slot is a target and back toward 0 otherwise. It
            // blends colours toward the accent and fades the drop ring.
            float drop = Anim("rl:drop" + i, hot ? 1f : 0f, 18f);
            string zone = "rl:slot:" + i;
            // Hovering the slot or either corner button keeps ha up, so the remove button does not
            // fade while the cursor moves onto it.
            float ha = Anim("h:" + zone, Hot(zone) || Hot("rl:tog:" + i) || Hot("rl:clr:" + i) ? 1f : 0f, 16f);

            if (app == null)
            {   // ── свободный сокет ──
                // The fill alpha runs from 0.03 at rest to 0.07 when hovered, and up to 0.17 with
                // hover and drop both at 1.
                Fx.Fill(g, r, 15, Fx.A(Fx.Mix(Fx.Ink, Fx.Accent, drop), 0.03f + 0.04f * ha + 0.1f * drop));
                // The border follows whichever of hover and drop is stronger, with alpha from 0.2
                // up to 0.5.
                using (var pen = new Pen(Fx.A(Fx.Mix(Fx.Ink, Fx.Accent, Math.Max(ha, drop)), 0.2f + 0.3f * Math.Max(ha, drop)), 1.4f))
                {
                    pen.DashStyle = DashStyle.Dash; pen.DashPattern = new float[] { 3.5f, 3f };
                    using (var path = Fx.Round(r, 15)) g.DrawPath(pen, path);
                }
                Icons.Draw(g, "plus", new RectangleF(r.X + r.Width / 2 - 9, r.Y + r.Height / 2 - 9, 18, 18),
                           Fx.A(Fx.Mix(Fx.Muted2, Fx.Accent, Math.Max(ha, drop)), 1f), 2f);
                Fx.Center(g, hot ? "Отпустите" : "Свободно", Fx.Reg(11.5f), hot ? Fx.Accent : Fx.Muted,
                          new RectangleF(r.X - 50, r.Bottom + 6, r.Width + 100, Gap));
                // i is copied for the closure. Clicking an empty slot opens its menu, and a second
                // click on the same slot closes it again (-1). The return skips all app drawing.
                int idx = i; Reg(zone, r, () => { bSlotMenu = bSlotMenu == idx ? -1 : idx; });
                return;
            }

            // включённый — зелёное свечение (дыхание при работе)
            if (engaged && enabled)
                Fx.Stroke(g, new RectangleF(r.X - 4, r.Y - 4, r.Width + 8, r.Height + 8), 18,
                          Fx.A(Fx.SecondAccent, 0.3f + 0.25f * pulse), 2f);
            // The drop ring sits one pixel outside the green engaged ring, so both stay visible
            // together.
            if (drop > 0.01f)
                Fx.Stroke(g, new RectangleF(r.X - 5, r.Y - 5, r.Width + 10, r.Height + 10), 19, Fx.A(Fx.Accent, 0.8f * drop), 2f);

            // иконка: серая ⇄ цветная
            float colT = Anim("rl:en" + i, enabled ? 1f : 0f, 7f);
            // щелчок при включении: лёгкий пружинный отскок + всплеск свечения
            double dt = (DateTime.Now - bSlotFxAt[i]).TotalSeconds;
            // dt is seconds since the time stored for this slot. pop is a damped sine, so at dt 0
            // the scale is 1, near dt 0.09 it dips to about 0.91, and it settles back within 0.8
            // s.
            float pop = 1f;
            if (dt < 0.8 && animOn)
            {
                pop = 1f - 0.16f * (float)(Math.Exp(-6 * dt) * Math.Sin(dt * 17));
                // Setting animating keeps frames coming while the bounce runs.
                animating = true;
            }
            if (dt < 0.6 && enabled && animOn)
            {
                // Over 0.6 s k goes from 0 to 1, so the ring grows from 2 to 20 px out while its
                // alpha falls from 0.55 to 0. It shows only while the slot is enabled.
                float k = (float)(dt / 0.6), spread = 2 + k * 18;
                Fx.Stroke(g, new RectangleF(r.X - spread, r.Y - spread, r.Width + 2 * spread, r.Height + 2 * spread), 15 + spread,
                          Fx.A(Fx.SecondAccent, 0.55f * (1 - k)), 2f);
            }
            // The bounce scales about the slot centre. Save/Restore keeps the label and buttons
            // drawn after it at normal size.
            var state = g.Save();
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            g.TranslateTransform(cx, cy); g.ScaleTransform(pop, pop); g.TranslateTransform(-cx, -cy);
            Fx.Fill(g, r, 15, Fx.Inset);
            // During the crossfade both layers are drawn with complementary alphas, and a layer is
            // skipped once the other is almost fully shown.
            if (colT < 0.995f) DrawAppIconGray(g, app, r, 15, 1f - colT);
            if (colT > 0.005f) DrawAppIconColor(g, app, r, 15, colT);
            g.Restore(state);

            // Slot 0 shows bTargetName instead of the app name when it holds the selected app
            // bSel.
            string nm = (i == 0 && bTargetName != null && app == bSel) ? bTargetName : app.Name;
            Fx.Center(g, nm, Fx.Semi(12f), enabled ? Fx.Text : Fx.Muted2,
                      new RectangleF(r.X - 60, r.Bottom + 6, r.Width + 120, Gap));

            // клик по иконке — вкл/выкл
            int slot = i;
            Reg(zone, r, () => ToggleSlot(slot));

            // статус-точка включения
            var tog = new RectangleF(r.Right - 13, r.Y - 7, 20, 20);
            bool togH = Hot("rl:tog:" + i);
            // An enabled slot shows a dash button tinted toward the fail colour, with more tint on
            // hover. A disabled slot shows a plus on the second accent.
            Color togC = enabled ? Fx.Mix(Fx.CardHi, Fx.FailText, togH ? .5f : .25f)
                                 : Fx.Mix(Fx.SecondAccent, Color.White, togH ? .15f : 0f);
            // A slightly larger pad in card colour separates the button from the icon under it.
            Fx.Fill(g, new RectangleF(tog.X - 2, tog.Y - 2, tog.Width + 4, tog.Height + 4), 12, Fx.CardC);
            Fx.Fill(g, tog, 10, togC);
            Icons.Draw(g, enabled ? "dash" : "plus", new RectangleF(tog.X + 4, tog.Y + 4, 12, 12),
                       enabled ? Fx.Text : Color.White, 2.4f);
            Reg("rl:tog:" + i, tog, () => ToggleSlot(slot));

            // «убрать из сокета» — только когда выключено
            if (!enabled && ha > 0.05f)
            {
                var rm = new RectangleF(r.X - 7, r.Y - 7, 20, 20);
                bool rmh = Hot("rl:clr:" + i);
                Fx.Fill(g, new RectangleF(rm.X - 2, rm.Y - 2, rm.Width + 4, rm.Height + 4), 12, Fx.A(Fx.CardC, ha));
                Fx.Fill(g, rm, 10, Fx.A(rmh ? Fx.FailText : Fx.CardHi, ha));
                Icons.Draw(g, "x", new RectangleF(rm.X + 5, rm.Y + 5, 10, 10), Fx.A(Fx.Text, ha), 2f);
                Reg("rl:clr:" + i, rm, () => ClearSlot(slot));
            }
        }

        // ── меню сокета: что можно присоединить ──
        void DrawSlotMenu(Graphics g)
        {
            // bSlotMenu holds the slot whose menu is open, and -1 means no menu.
            if (bSlotMenu < 0) return;
            var sr = bSlotScreen[bSlotMenu];
            // The stored slot rectangle is moved up by regDy before the menu is placed under it.
            var r = new RectangleF(sr.X, sr.Y - regDy, sr.Width, sr.Height);
            // Lists up to 8 apps that are not already in the route.
            var opts = bApps.Where(q => !InRoute(q)).Take(8).ToList();
            // Height is 12 of padding, one row per option, 9 for the separator when there are
            // options, and the add row. With 3 options that is 12 + 120 + 9 + 40 = 181.
            float rowH = 40, w = 280, mh = 12 + opts.Count * rowH + (opts.Count > 0 ? 9 : 0) + rowH;
            // The menu aligns its right edge with the slot and sits 10 px below it, but its left
            // edge never goes past 20.
            var box = new RectangleF(Math.Max(20, r.Right - w), r.Bottom + 10, w, mh);
            // The shadow is the same rounded box moved 8 px down and is darker in the dark theme
            // (alpha 120 against 30).
            using (var sh = new SolidBrush(Color.FromArgb(Fx.Light ? 30 : 120, 0, 0, 0)))
            using (var path = Fx.Round(new RectangleF(box.X, box.Y + 8, box.Width, box.Height), 14))
                g.FillPath(sh, path);
            Fx.Fill(g, box, 14, Fx.CardHi);
            Fx.Stroke(g, box, 14, Fx.A(Fx.Ink, .1f), 1f);
            // slot is captured now, so each row's handler fills the slot the menu was drawn for.
            float y = box.Y + 6; int slot = bSlotMenu;
            foreach (var app in opts)
            {
                var row = new RectangleF(box.X + 6, y, box.Width - 12, rowH);
                string z = "sm:" + app.Id;
                if (Hot(z)) Fx.Fill(g, row, 9, Fx.A(Fx.Ink, .06f));
                var badge = new RectangleF(row.X + 8, row.Y + 7, 26, 26);
                Fx.Fill(g, badge, 7, Fx.Inset); DrawAppIcon(g, app, badge, 7);
                Fx.Line(g, app.Name, Fx.Semi(13.5f), Fx.Text, new RectangleF(row.X + 44, row.Y, row.Width - 120, rowH));
                Fx.Line(g, app.KindText, Fx.Reg(12f), Fx.Muted2, new RectangleF(row.Right - 86, row.Y, 76, rowH),
                        StringAlignment.Far);
                BoostApp pick = app;
                // The menu is closed before PutInSlot runs.
                Reg(z, row, () => { bSlotMenu = -1; PutInSlot(pick, slot); });
                y += rowH;
            }
            // The separator is drawn only when there are rows above the add row.
            if (opts.Count > 0)
            {
                using (var pen = new Pen(Fx.A(Fx.Ink, .07f))) g.DrawLine(pen, box.X + 14, y + 4, box.Right - 14, y + 4);
                y += 9;
            }
            var addRow = new RectangleF(box.X + 6, y, box.Width - 12, rowH);
            if (Hot("sm:add")) Fx.Fill(g, addRow, 9, Fx.A(Fx.Ink, .06f));
            Icons.Draw(g, "plus", new RectangleF(addRow.X + 13, addRow.Y + 11, 18, 18), Fx.Accent, 2f);
            Fx.Line(g, "Добавить в библиотеку…", Fx.Semi(13.5f), Fx.Text,
                    new RectangleF(addRow.X + 44, addRow.Y, addRow.Width - 60, rowH));
            // The add row is always present, so even a menu with no free apps offers one action.
            Reg("sm:add", addRow, () => { bSlotMenu = -1; OpenAddMenu(); });
        }

        // ════════════════════════════════════════════════ узел маршрута
        // Какой узел показывать: пока работает — активный, иначе — выбранный (auto — быстрейший из проверенных),
        // иначе — демо или первый из последнего билета, иначе — запланированный (ждём сервер).
        RelayNode DisplayNode(out bool planned, out double ms, out string note)
        {
            planned = false; ms = Double.NaN; note = null;
            // While running through a relay, the live ping is shown, and the route's Total is used
            // when RelayPingNow returns NaN.
            if (bState == "on" && bActive != null && bActive.Node != null)
            {
                double n = RelayPingNow();
                ms = Double.IsNaN(n) ? bActive.Total : n;
                return bActive.Node;
            }
            RouteRow pick = null;
            if (bRoutes != null)
            {
                // Only rows that have a node count. In manual mode the row whose Key equals
                // relay.node wins. If none matches, or in auto mode, the fastest Ok row by Total
                // is used, else the first row.
                var have = bRoutes.Where(r => r.Node != null).ToList();
                if (cfg.Get("relay.mode", "auto") != "auto")
                    pick = have.FirstOrDefault(r => r.Key == cfg.Get("relay.node", ""));
                if (pick == null)
                    pick = have.Where(r => r.Ok).OrderBy(r => r.Total).FirstOrDefault() ?? have.FirstOrDefault();
            }
            if (pick != null)
            {
                ms = pick.Total;
                // Running with no node in the active route means a direct connection was chosen,
                // and the note says so.
                if (bState == "on" && bActive != null && bActive.Node == null) note = "напрямую быстрее";
                else if (!pick.Ok) note = pick.Err ?? "нет ответа";
                return pick.Node;
            }
            if (bDemo) { note = bRouteBusy ? "проверка…" : null; return DemoNode(); }
            var tk = Relay.LastTicket;
            // The first node of the last ticket is shown with ms left as NaN and no note.
            if (tk != null && tk.Nodes.Count > 0) return tk.Nodes[0];
            planned = true; note = "ждёт сервер";
            // The planned node comes from config as name|country. The country is empty when there
            // is no separator.
            var pl = cfg.Get("relay.planned", "Франкфурт|DE").Split('|');
            return new RelayNode { Id = "fra1", Name = pl[0], Country = pl.Length > 1 ? pl[1] : "" };
        }

        // ════════════════════════════════════════════════ кругляшки: флаги
        static void DrawFlag(Graphics g, RectangleF r, string cc)
        {
            // null becomes an empty code, and case is ignored.
            cc = (cc ?? "").ToUpperInvariant();
            var state = g.Save();
            // Bands are clipped to a rounded rectangle on top of any clip already set, and that
            // clip is restored before the border is stroked.
            using (var clip = Fx.Round(r, 3f)) g.SetClip(clip, CombineMode.Intersect);
            // Band limits are fractions of the height (vband: width). The extra 0.5 px overlaps
            // neighbours so no seam shows between bands.
            Action<Color, float, float> band = (c, y0, y1) =>
            {
                using (var b = new SolidBrush(c)) g.FillRectangle(b, r.X, r.Y + r.Height * y0, r.Width, r.Height * (y1 - y0) + .5f);
            };
            Action<Color, float, float> vband = (c, x0, x1) =>
            {
                using (var b = new SolidBrush(c)) g.FillRectangle(b, r.X + r.Width * x0, r.Y, r.Width * (x1 - x0) + .5f, r.Height);
            };
            var white = Color.FromArgb(245, 245, 245);
            switch (cc)
            {
                case "DE": band(Color.FromArgb(20, 20, 20), 0, .33333334f); band(Color.FromArgb(221, 0, 0), .33333334f, .6666667f); band(Color.FromArgb(255, 206, 0), .6666667f, 1); break;
                case "PL": band(white, 0, .5f); band(Color.FromArgb(220, 20, 60), .5f, 1); break;
                case "NL": band(Color.FromArgb(174, 28, 40), 0, .33333334f); band(white, .33333334f, .6666667f); band(Color.FromArgb(33, 70, 139), .6666667f, 1); break;
                case "FR": vband(Color.FromArgb(0, 35, 149), 0, .33333334f); vband(white, .33333334f, .6666667f); vband(Color.FromArgb(237, 41, 57), .6666667f, 1); break;
                // The cross flags draw a horizontal bar and then a vertical bar set left of
                // centre.
                case "FI": band(white, 0, 1); band(Color.FromArgb(0, 53, 128), .38f, .62f); vband(Color.FromArgb(0, 53, 128), .28f, .44f); break;
                case "SE": band(Color.FromArgb(0, 106, 167), 0, 1); band(Color.FromArgb(254, 204, 0), .4f, .6f); vband(Color.FromArgb(254, 204, 0), .31f, .44f); break;
                case "RU": band(white, 0, .33333334f); band(Color.FromArgb(0, 57, 166), .33333334f, .6666667f); band(Color.FromArgb(213, 43, 30), .6666667f, 1); break;
                case "AT": band(Color.FromArgb(237, 41, 57), 0, .33333334f); band(white, .33333334f, .6666667f); band(Color.FromArgb(237, 41, 57), .6666667f, 1); break;
                case "GB":
                    band(Color.FromArgb(1, 33, 105), 0, 1);
                    band(white, .36f, .64f); vband(white, .4f, .6f);
                    band(Color.FromArgb(200, 16, 46), .42f, .58f); vband(Color.FromArgb(200, 16, 46), .45f, .55f);
                    break;
                // Unknown codes get a plain inset fill.
                default: band(Fx.Inset, 0, 1); break;
            }
            g.Restore(state);
            Fx.Stroke(g, r, 3f, Fx.A(Fx.Ink, .15f), 1f);
            // Codes outside the list have their letters printed over the plain fill.
            if (cc.Length > 0 && "DE PL NL FR FI SE RU AT GB".IndexOf(cc) < 0)
                Fx.Center(g, cc, Fx.Bold(9f), Fx.Text2, r);
        }

        // ════════════════════════════════════════════════ геометрия/хелперы
        static PointF Bez(PointF[] p, float t)
        {
            // Cubic Bezier in Bernstein form. t 0 gives p[0] and t 1 gives p[3], and t 0.5 gives
            // (p0 + 3·p1 + 3·p2 + p3) / 8.
            float u = 1 - t;
            return new PointF(u * u * u * p[0].X + 3 * u * u * t * p[1].X + 3 * u * t * t * p[2].X + t * t * t * p[3].X,
                              u * u * u * p[0].Y + 3 * u * u * t * p[1].Y + 3 * u * t * t * p[2].Y + t * t * t * p[3].Y);
        }
        // ядро с мягким ореолом
        static void GlowBezier(Graphics g, PointF[] p, float upTo, Color c)
        {
            // Draws the curve only from t 0 to upTo as a polyline. Segments scale with upTo with
            // at least 2, so upTo 0.5 gives 12 segments and 13 points.
            int n = Math.Max(2, (int)(24 * upTo));
            var pts = new PointF[n + 1];
            for (int i = 0; i <= n; i++) pts[i] = Bez(p, upTo * i / n);
            // A wide translucent halo is drawn first and the thin core goes over the same points.
            using (var glow = new Pen(Fx.A(c, .16f), 7f))
            { glow.StartCap = glow.EndCap = LineCap.Round; glow.LineJoin = LineJoin.Round; g.DrawLines(glow, pts); }
            using (var core = new Pen(Fx.A(c, .9f), 2f)) { core.LineJoin = LineJoin.Round; g.DrawLines(core, pts); }
        }
        // логотип встроенной игры, иначе — иконка файла
        static Bitmap AppBitmap(BoostApp app, out string key)
        {
            key = null;
            if (app == null) return null;
            var gameDef = app.GameId == null ? null : GameDef.BuiltIn.FirstOrDefault(q => q.Id == app.GameId);
            // key is set only when a built-in game logo loads. A null key tells RoundIcon the
            // image is a file icon, and key is cleared again when the logo asset fails.
            if (gameDef != null && gameDef.Logo != null) { key = gameDef.Logo; var b = Fx.Asset(gameDef.Logo); if (b != null) return b; }
            key = null;
            return BoostLib.Icon(app.Exe);
        }
        void DrawAppIconGray(Graphics g, BoostApp app, RectangleF r, float rad, float alpha)
        {
            DrawIconCached(g, app, r, rad, true, alpha);       // готовый кружок из кэша, целиком в сером
        }
        void DrawAppIconColor(Graphics g, BoostApp app, RectangleF r, float rad, float alpha)
        {
            DrawIconCached(g, app, r, rad, false, alpha);
        }
        // Кружок с картинкой — собираем один раз на размер/цвет и храним как готовый Bitmap.
        static Bitmap RoundIcon(BoostApp app, RectangleF r, float rad, bool gray)
        {
            string key;
            var src = AppBitmap(app, out key);
            if (src == null) return null;
            // The bitmap is built in device pixels, at least 1, so it stays sharp when Fx.Scale is
            // above 1.
            int w = Math.Max(1, (int)Math.Round(r.Width * Fx.Scale));
            int h = Math.Max(1, (int)Math.Round(r.Height * Fx.Scale));
            // The cache key also holds radius, gray or colour, and the inset colour, because file
            // icons are drawn on an inset background.
            string ck = (key ?? app.Exe) + "|" + w + "x" + h + "|" + rad + "|" + (gray ? "g" : "c") + "|" + Fx.Inset.ToArgb();
            Bitmap hit;
            if (roundIcons.TryGetValue(ck, out hit)) return hit;
            // Past 240 entries every cached bitmap is disposed and the cache emptied, and entries
            // are rebuilt as they are asked for.
            if (roundIcons.Count > 240)
            {
                foreach (var v in roundIcons.Values) v.Dispose();
                roundIcons.Clear();          // кэш переполнен — пересоберём по требованию
            }
            // k is pixels per layout unit and scales the glyph size and the corner radius.
            float k = w / r.Width;
            var res = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var inner = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                using (var gg = Graphics.FromImage(inner))
                using (var ia = new System.Drawing.Imaging.ImageAttributes())
                {
                    gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    gg.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    gg.SmoothingMode = SmoothingMode.AntiAlias;
                    var dest = new RectangleF(0f, 0f, w, h);
                    // File icons are centred at the smaller of 40 units and two thirds of the
                    // width over an inset fill, while logos fill the whole square. For r 64 wide
                    // and Scale 1.5: w 96, k 1.5, m = min(60, 63.4) = 60.
                    if (key == null)
                    {      // глиф вместо картинки — аккуратно в центр
                        gg.Clear(Fx.Inset);
                        float m = Math.Min(40 * k, w * .66f);
                        dest = new RectangleF((w - m) / 2, (h - m) / 2, m, m);
                    }
                    // The gray matrix puts the weighted sum .3 R + .59 G + .11 B into every
                    // channel and leaves alpha as it is.
                    if (gray)
                        ia.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[] {
                            new[] { .3f, .3f, .3f, 0f, 0f }, new[] { .59f, .59f, .59f, 0f, 0f },
                            new[] { .11f, .11f, .11f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f }, new[] { 0f, 0f, 0f, 0f, 1f } }));
                    // The three-point DrawImage overload is used because it accepts the
                    // ImageAttributes.
                    gg.DrawImage(src,
                        new[] { dest.Location, new PointF(dest.Right, dest.Y), new PointF(dest.X, dest.Bottom) },
                        new RectangleF(0, 0, src.Width, src.Height), GraphicsUnit.Pixel, ia);
                }
                // The texture brush on a rounded path cuts the corners. The path is in pixels, so
                // the radius is scaled by k.
                using (var gr = Graphics.FromImage(res))
                using (var path = Fx.Round(new RectangleF(0f, 0f, w, h), rad * k))
                using (var br = new TextureBrush(inner))
                { gr.SmoothingMode = SmoothingMode.AntiAlias; gr.FillPath(br, path); }
            }
            // The cache owns the bitmap, and callers draw it without disposing it.
            roundIcons[ck] = res;
            return res;
        }
        void DrawIconCached(Graphics g, BoostApp app, RectangleF r, float rad, bool gray, float alpha)
        {
            // Layers that are almost invisible are skipped, which also saves a RoundIcon lookup.
            if (alpha <= .005f) return;
            // With no app a target glyph is drawn, and with no bitmap a globe glyph for browsers
            // or an apps glyph otherwise.
            if (app == null)
            { Icons.Draw(g, "target", new RectangleF(r.X + r.Width * .28f, r.Y + r.Height * .28f, r.Width * .44f, r.Height * .44f), Fx.A(Fx.Muted2, alpha), 1.7f); return; }
            var bmp = RoundIcon(app, r, rad, gray);
            // серое рисуем чуть приглушённым
            float drawAlpha = gray ? alpha * .62f : alpha;
            if (bmp == null)
            { Icons.Draw(g, app.Kind == "browser" ? "globe" : "apps", new RectangleF(r.X + r.Width * .3f, r.Y + r.Height * .3f, r.Width * .4f, r.Height * .4f), Fx.A(gray ? Fx.Muted2 : Fx.Text2, alpha), 1.7f); return; }
            // bmp сам размером r*Scale — вписывается в ту же плоскость
            var q = g.InterpolationMode; var pq = g.PixelOffsetMode;
            g.InterpolationMode = InterpolationMode.Bilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // At full opacity the bitmap is drawn directly. Otherwise Matrix33 scales its alpha.
            if (drawAlpha >= .999f) g.DrawImage(bmp, r);
            else
                using (var ia = new System.Drawing.Imaging.ImageAttributes())
                {
                    ia.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = drawAlpha });
                    g.DrawImage(bmp, new[] { r.Location, new PointF(r.Right, r.Y), new PointF(r.X, r.Bottom) },
                                new RectangleF(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel, ia);
                }
            // The caller's interpolation and pixel offset modes are put back.
            g.InterpolationMode = q; g.PixelOffsetMode = pq;
        }
        string AppsText()
        {
            // No active apps gives a fixed caption, one gives its name with a singular verb, and
            // several are joined with commas with a plural verb.
            var names = ActiveApps().Select(q => q.Name).ToList();
            return names.Count == 0 ? "Приложения" : (names.Count == 1 ? names[0] + " идёт" : string.Join(", ", names.ToArray()) + " идут");
        }
        static string Mb(long bytes)
        {
            // 1 MiB and above is shown in МБ with one decimal and smaller sizes in КБ with none,
            // so 1572864 bytes gives 1.5 and 512000 bytes gives 500.
            if (bytes >= 1048576) return Num(bytes / 1048576.0, 1) + " МБ";
            return Num(bytes / 1024.0, 0) + " КБ";
        }
    }
}
