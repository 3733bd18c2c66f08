/*
 * Handles closing the main window, the custom modal dialog with its optional text box, and the
 * painting of every frame. Closing first tries to hide to the tray, then offers to roll back
 * journaled changes, and otherwise stops the background work. OnPaint times Render and, if it
 * throws, logs the error and draws a plain error screen. Render builds a new hit list each frame:
 * it draws the page scrolled and clipped to the viewport, then the chrome and overlays, and
 * publishes the list to lastHits at the end. The drawing helpers pass each clickable rectangle and
 * its action to Reg, and use Hot and Anim for hover and eased transitions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace EvraBex
{
    partial class MainForm
    {
        // ===================================================================
        //  Закрытие и сворачивание
        // ===================================================================

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The window hides to the tray only when the user clicked close, a tray exists, no
            // exit was requested or confirmed, it is not snapshot mode, and the "tray.close"
            // setting is on (true by default).
            if (!reallyExit && !closingConfirmed && !snapshotMode && tray != null
                && e.CloseReason == CloseReason.UserClosing && cfg.GetBool("tray.close", true))
            {
                e.Cancel = true;                            // крестик — в трей, не наружу
                HideToTray();
                return;
            }

            // Both dialog buttons set closingConfirmed before calling Close again, so the second
            // pass skips the tray and rollback prompts and falls through to the cleanup below.
            if (!closingConfirmed && !snapshotMode && !bDemo && e.CloseReason == CloseReason.UserClosing
                && Journal.Load().Count > 0)
            {
                e.Cancel = true;
                ShowModal(new Dialog
                {
                    Title = "Вернуть изменения перед выходом?",
                    Text = "EvraBex изменил настройки Windows: "
                        + string.Join(", ", Journal.Load().Select(j => j.Title).ToArray())
                        + ". Если оставить, EvraBex предложит вернуть их при следующем запуске.",
                    Buttons =
                    {
                        Tuple.Create("Вернуть и выйти", 0, new Action(() => { Journal.RestoreAll(); closingConfirmed = true; Close(); })),
                        Tuple.Create("Выйти без отката", 1, new Action(() => { closingConfirmed = true; Close(); }))
                    }
                });
                return;
            }

            // These stop flags, the guard and the sound are shut down on every path that reaches
            // here, even if a FormClosing handler cancels the close.
            netCancel = true;
            fpsCancel = true;
            if (guard != null) guard.Dispose();
            Sounds.Stop();
            if (!e.Cancel) StopPacer();                     // при отмене (откат идёт) гейтинг процессов нужен до конца
            base.OnFormClosing(e);
            // base.OnFormClosing raises the FormClosing event, and its handlers can set Cancel, so
            // Cancel is checked again before the tray and relay are torn down.
            if (!e.Cancel)
            {
                DisposeTray();
                if (!snapshotMode) RelayShutdown();
            }
        }

        // ===================================================================
        //  Диалоги и надписи
        // ===================================================================

        public void ShowModal(Dialog m)
        {
            // A new dialog replaces any open one. The text box is created once, on the first
            // dialog that has an input, and is reused after that.
            dlg = m;
            if (m.Input != null)
            {
                if (input == null)
                {
                    input = new TextBox { BorderStyle = BorderStyle.None, BackColor = Fx.Inset, ForeColor = Fx.Text };
                    Controls.Add(input);
                }
                // The font made by the last call is disposed; the form's own font is not ours.
                Font old = input.Font;
                // The font is sized in pixels and scaled by Sc, so it matches the scaled drawing.
                input.Font = new Font("Segoe UI", 15 * Sc, GraphicsUnit.Pixel);
                if (old != Font) old.Dispose();
                input.Text = m.Input;
                input.Visible = true;
                // PlaceInput returns early for a hidden box, so it runs only after Visible is set.
                PlaceInput();
                input.Focus();
                input.SelectAll();
            }
            // A dialog without a field hides the box left by the one it replaces.
            else if (input != null) input.Visible = false;
            Invalidate();
        }

        public void CloseModal()
        {
            dlg = null;
            if (input != null) input.Visible = false;
            Invalidate();
        }

        /// <summary>
        /// The value is trimmed, and it is empty when no text box was ever created.
        /// </summary>
        public string InputText { get { return input != null ? input.Text.Trim() : ""; } }

        void PlaceInput()
        {
            if (input == null || !input.Visible) return;
            // inputRect is in layout units and is scaled to pixels here. For example, with X=100,
            // Y=200, width 300 and Sc=1.5, the box lands at (171, 318) and is 408 by 33 pixels.
            input.Bounds = new Rectangle(
                (int)((inputRect.X + 14) * Sc), (int)((inputRect.Y + 12) * Sc),
                (int)((inputRect.Width - 28) * Sc), (int)(22 * Sc));
        }

        public void AskTarget()
        {
            ShowModal(new Dialog
            {
                Title = "Свой тестовый хост",
                Text = "IPv4-адрес или имя хоста. Задержка до него подписывается как задержка до тестового хоста, а не как игровой пинг.",
                Input = cfg.Get("net.target", "1.1.1.1"),
                Buttons =
                {
                    Tuple.Create("Сохранить", 0, new Action(() =>
                    {
                        string t = InputText;
                        // A value shorter than 3 characters or one containing a space only shows a
                        // warning toast, and the dialog stays open so the user can edit it.
                        if (t.Length < 3 || t.Contains(" ")) { Toast("Введите адрес, например 1.1.1.1", false); return; }
                        cfg.Set("net.target", t);
                        cfg.Save();
                        CloseModal();
                    })),
                    Tuple.Create("Отмена", 1, new Action(CloseModal))
                }
            });
        }

        // ===================================================================
        //  Рисование корпуса
        // ===================================================================

        protected override void OnPaint(PaintEventArgs e)
        {
            // The state is saved so that a Render that fails partway can have its transform and
            // clip undone before the error screen is drawn.
            GraphicsState st = e.Graphics.Save();
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                Render(e.Graphics);
                // This is an exponential moving average with a 15% weight on the new frame. A
                // previous value of 10 ms and a 20 ms frame give 8.5 + 3 = 11.5 ms.
                paintMs = paintMs * 0.85f + (float)sw.Elapsed.TotalMilliseconds * 0.15f;
                EndFrame();
            }
            catch (Exception ex)
            {
                e.Graphics.Restore(st);
                // The full exception text, stack trace included, is compared. An error repeating
                // every frame is logged once, but two errors that alternate would each be logged
                // every time.
                if (ex.ToString() != lastPaintError)           // в журнал — один раз на тип ошибки
                {
                    lastPaintError = ex.ToString();
                    Program.LogCrash("paint", ex);
                }
                // The graphics state has been restored to its unscaled form, so the font size and
                // the text position are multiplied by Sc by hand.
                e.Graphics.Clear(Color.FromArgb(14, 14, 16));
                using (Font f = new Font("Segoe UI", 10 * Sc, GraphicsUnit.Pixel))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(200, 200, 208)))
                    e.Graphics.DrawString("Ошибка отрисовки. Подробности в " + Store.P("crash.log"),
                        f, b, Gap * Sc, Gap * Sc);
            }
        }

        /// <summary>Вся отрисовка кадра. Общая для экрана и моментального снимка.</summary>
        public void Render(Graphics g)
        {
            // Every Reg call this frame adds to this fresh list. The list replaces lastHits only
            // at the end of Render.
            hits = new List<Hit>();
            // From here on, all coordinates, including W and H, are in layout units.
            g.ScaleTransform(Sc, Sc);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.Clear(Fx.Content);

            // The activation view is drawn first, and the header band is painted over its top so
            // the header and its buttons stay visible.
            if (!licensed)                              // без ключа — только окно активации
            {
                BeginFrame();
                DrawActivation(g);
                using (SolidBrush sb = new SolidBrush(Fx.Nav)) g.FillRectangle(sb, 0, 0, W, HeaderH);
                DrawHeaderBar(g);
                if (ToastVisible) DrawToast(g);
                // Clearing the list before the modal drops every region registered so far, so
                // while a dialog is open only its own regions respond.
                if (dlg != null) { hits.Clear(); DrawModal(g); }
                lastHits = hits;
                return;
            }
            if (keyBox != null && keyBox.Visible) keyBox.Visible = false;

            DrawAmbient(g);

            float x = NavW + PadX;

            float contentTop = 80;
            viewport = new RectangleF(NavW, HeaderH, W - NavW, H - HeaderH);
            // contentH still holds the height measured in the previous frame. For example, with
            // contentH 900 and H 700, the visible height is 700-80-24 = 596 and maxScroll is 304.
            float maxScroll = Math.Max(0, contentH - (H - contentTop - 24));
            scrollY = Math.Max(0, Math.Min(scrollY, maxScroll));
            RectangleF a = new RectangleF(x, contentTop, W - x - PadX, H - contentTop - 24);

            BeginFrame();
            float pageA = Anim("page", 1f, 9);
            // As the page animation eases from 0 to 1, the content slides up from 18 units below
            // its place to its final position.
            float slide = (1 - Ease(pageA)) * 18;
            GraphicsState pageState = g.Save();
            g.SetClip(viewport);
            // The same offset and the viewport clip are recorded in regDy and regClip, with
            // regClipOn set, for the regions registered while the page draws.
            g.TranslateTransform(0, -scrollY + slide);
            regDy = -scrollY + slide;
            regClip = viewport;
            regClipOn = true;
            if (crashBanner) a = DrawBanner(g, a);

            float end;
            // Home without a selected game shows the game list. The ping and fps sub-views fill
            // the whole area and report its bottom. Any other page id falls through to
            // DrawCategory as a section id.
            if (page == "games" || (page == "home" && game == null)) end = DrawGames(g, a);
            else if (page == "home") end = DrawHomePage(g, a);
            else if (page == "optimize") end = DrawOptimize(g, a);
            else if (page == "ram") end = DrawRam(g, a);
            else if (page == "dns") end = DrawDns(g, a);
            else if (page == "booster") end = DrawRelay(g, a);
            else if (page == "ping" && netDetails) { DrawNetDetails(g, a); end = a.Bottom; }
            else if (page == "fps" && fpsApps) { DrawFpsApps(g, a); end = a.Bottom; }
            else if (page == "profile") end = DrawProfile(g, a);
            else                       end = DrawCategory(g, a, page);
            // These are reset before the state is restored, so the chrome and overlays register
            // without the scroll shift or clip.
            regDy = 0; regClipOn = false;
            g.Restore(pageState);
            if (pageA < 0.999f)                                // затенение при входе в страницу, не в конце
                using (SolidBrush sb = new SolidBrush(Fx.A(Fx.Content, (1f - Ease(pageA)) * 0.95f)))
                    g.FillRectangle(sb, viewport);
            // end is in unscrolled page coordinates, so contentH is the full content height from
            // contentTop. The next frame uses it for the clamp.
            contentH = end - contentTop;

            // полоса прокрутки
            if (contentH > H - contentTop - 24 + 1)
            {
                float trackH = H - HeaderH;
                // For example, with trackH 640 and contentH 900, barH = 640*640/946 ≈ 433. At half
                // of maxScroll, barY is HeaderH + 103.5. Math.Max(1, maxScroll) guards against
                // dividing by zero.
                float barH = Math.Max(40, trackH * trackH / (contentH + 46));
                float barY = HeaderH + (trackH - barH) * (scrollY / Math.Max(1, maxScroll));
                Fx.Fill(g, new RectangleF(W - 8, barY + 4, 4, barH - 8), 2, Fx.A(Fx.Ink, 0.14f));
            }

            // The top bar is drawn after the page so it covers any content scrolled under it.
            DrawChrome(g);

            // The overlays are drawn in this order, so the toast and then the modal end up on top.
            if (page == "booster") DrawAddSheet(g);
            if (page == "booster" && bDragging) DrawDragGhost(g);
            if (gameMenu) DrawGameMenu(g);
            if (ToastVisible) DrawToast(g);
            if (dlg != null) { hits.Clear(); DrawModal(g); }
            lastHits = hits;
        }

        // ===================================================================

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // The wheel does nothing while a dialog or the game menu is open, or when the pointer
            // is outside the page viewport.
            if (dlg != null || gameMenu) return;
            if (!viewport.Contains(ToLayout(e))) return;
            // One notch (delta 120) moves the page by 56 units. Scrolling down gives a negative
            // delta and raises scrollY, and the next Render clamps it to the valid range.
            scrollY -= e.Delta / 120f * 56;
            Invalidate();
        }

        /// <summary>Сколько твиков раздела применено + всего.</summary>
        public int SectionDone(string sec, out int total)
        {
            // Any change to Journal.Version clears both caches, so counts never outlive a change
            // to the journal.
            if (memoVer != Journal.Version) { memoVer = Journal.Version; offerMemo.Clear(); doneMemo.Clear(); }
            KeyValuePair<DateTime, int[]> c;
            // A cached pair younger than 400 ms is returned as it is. The array holds done at
            // index 0 and total at index 1.
            if (doneMemo.TryGetValue(sec, out c) && (DateTime.Now - c.Key).TotalMilliseconds < 400)
            { total = c.Value[1]; return c.Value[0]; }
            int done = SectionDoneNow(sec, out total);
            doneMemo[sec] = new KeyValuePair<DateTime, int[]>(DateTime.Now, new[] { done, total });
            return done;
        }
        int SectionDoneNow(string sec, out int total)
        {
            // журнал сообщает, что состояние было изменено программой, даже если реестр уже стал желаемым
            var items = Catalog.All.Where(t => t.Section == sec).ToList();
            total = items.Count;
            int n = 0;
            string cur;
            foreach (Tweak t in items)
            {
                // TryGetValue sets cur to null on a miss, so no value carries over from the
                // previous tweak.
                tweakNow.TryGetValue(t.Id, out cur);
                if (Journal.IsApplied(t.Id) || (cur != null && IsDone(t, cur))) n++;
            }
            return n;
        }
        public bool IsDone(Tweak t, string cur)
        {
            // демо-вид только рисует готовый результат;
            // на чужой машине он не должен обещать выполненные изменения
            return !bDemo && cur != null && t.AlreadyDone(cur);
        }

        // ===================================================================
        //  Навигация и шапка
        // ===================================================================

        RectangleF NavRect(string id)
        {
            // The row height drops to 40 when the window is shorter than 660. For example, with
            // h=44, a section at index 2 sits below the two fixed items and a 30-unit gap: y = 72
            // + 96 + 30 + 2*48 = 294.
            float h = H < 660 ? 40 : 44, y = 72;
            int ix;
            if (id == "home") ix = 0;
            else if (id == "booster") ix = 1;
            else
            {
                ix = Array.IndexOf(Catalog.Sections, id);
                // An id that is neither a fixed item nor a section gets an empty rectangle.
                if (ix < 0) return RectangleF.Empty;
                y += 2 * (h + 4) + 30;
            }
            return new RectangleF(12, y + ix * (h + 4), NavW - 24, h);
        }

        void NavItem(Graphics g, ref float y, string id, string name, string icon, string badge, Color badgeC)
        {
            // The height and spacing here must match NavRect, which computes item positions
            // without drawing them.
            float h = H < 660 ? 40 : 44;
            RectangleF r = new RectangleF(12, y, NavW - 24, h);
            bool on = page == id;
            // The hover fade (speed 18) and the selection fade (speed 14) blend both the icon and
            // text colours. When selected, the icon and text also shift 2 units right.
            float ha = Anim("h:nav:" + id, Hot("nav:" + id) ? 1 : 0, 18);
            float sa = Anim("s:nav:" + id, on ? 1 : 0, 14);
            if (ha > 0.01f && !on) Fx.Fill(g, r, 12, Fx.A(Fx.Ink, 0.035f * ha));
            Icons.Draw(g, icon, new RectangleF(r.X + 14 + 2 * sa, r.Y + (h - 20) / 2f, 20, 20), Fx.Mix(Fx.Mix(Fx.Muted2, Fx.Text2, ha), Fx.Accent, sa), 1.8f);
            // The badge width is the text width plus Gap, and that width is taken from the space
            // left for the name.
            float bw = badge == null ? 0 : Fx.Width(g, badge, Fx.Semi(11.5f)) + Gap;
            Fx.Line(g, name, Fx.Semi(14f), Fx.Mix(Fx.Mix(Fx.Muted2, Fx.Text2, ha), Fx.Text, sa), new RectangleF(r.X + 46 + 2 * sa, r.Y, r.Width - 58 - bw, r.Height), StringAlignment.Near);
            if (badge != null)
            {
                RectangleF br = new RectangleF(r.Right - 8 - bw, r.Y + (h - 20) / 2f, bw, 20);
                // The badge is tinted only when its colour is exactly Fx.SecondAccent.
                bool pos = badgeC == Fx.SecondAccent;
                Fx.Fill(g, br, 10, pos ? Fx.A(Fx.SecondAccent, 0.14f) : Fx.A(Fx.Ink, 0.05f));
                Fx.Center(g, badge, Fx.Semi(11.5f), pos ? Fx.SecondAccent : Fx.Muted2, br);
            }
            Reg("nav:" + id, r, () => Go(id));
            y += h + 4;
        }

        void DrawHeaderBar(Graphics g)
        {
            Brand.DrawHeaderLogo(g, 24, HeaderH, 26, Fx.Text);

            // Close takes the rightmost 46 units of the header and minimize takes the 46 units to
            // its left.
            RectangleF cl = new RectangleF(W - 46, 0, 46, HeaderH), mn = new RectangleF(W - 92, 0, 46, HeaderH);
            bool h;

            h = Hot("min");
            if (h) using (SolidBrush sb = new SolidBrush(Fx.A(Fx.Ink, 0.07f))) g.FillRectangle(sb, mn);
            Icons.Draw(g, "min", new RectangleF(mn.X + 17, mn.Y + 14, 12, 12), h ? Fx.Text : Fx.Muted2, 1.4f);
            Reg("min", mn, () => WindowState = FormWindowState.Minimized);

            h = Hot("close");
            if (h) using (SolidBrush sb = new SolidBrush(Color.FromArgb(232, 17, 35))) g.FillRectangle(sb, cl);
            Icons.Draw(g, "close", new RectangleF(cl.X + 18, cl.Y + 15, 10, 10), h ? Color.White : Fx.Muted2, 1.4f);
            Reg("close", cl, () => Close());
        }

        void DrawChrome(Graphics g)
        {
            DrawTopBar(g);
        }

        // ===================================================================
        //  Компоненты страниц
        // ===================================================================

        public float PageTitle(Graphics g, RectangleF a, string title, bool picker)
        {
            string[] m;
            // The icon tile and subtitle are shown only when the page has a PageMeta entry and no
            // sub-view is open. m[0] is the icon and m[1] is the subtitle.
            if (!PageMeta.TryGetValue(page, out m) || netDetails || fpsApps) m = null;
            float ico = Compact ? 44 : 50;
            float tx = a.X;
            if (m != null)
            {
                RectangleF box = new RectangleF(a.X, a.Y, ico, ico);
                Fx.Tile(g, box, 14, Fx.Accent, 1f);
                float s = Compact ? 22 : 24;
                Icons.Draw(g, m[0], new RectangleF(box.X + (ico - s) / 2, box.Y + (ico - s) / 2, s, s), Fx.Mix(Fx.Accent, Color.White, Fx.Light ? 0 : 0.12f), 2f);
                tx += ico + Gap;
            }
            Font tf = Fx.Bold(Compact ? 22 : 25);
            float yT = m != null ? a.Y - 3 : a.Y;
            Fx.Line(g, title, tf, Fx.Text, new RectangleF(tx, yT, a.Right - tx, 34), StringAlignment.Near);
            if (m != null)
                Fx.Line(g, m[1], Fx.Reg(13), Fx.Muted2, new RectangleF(tx, a.Y + (Compact ? 28 : 32), a.Right - tx - 300, 20), StringAlignment.Near);
            if (picker)
            {
                float tw = Fx.Width(g, title, tf);
                GamePicker(g, tx + tw + Gap, yT);
            }
            // This returns the y where content can start. For a non-compact page with meta, that
            // is a.Y + 50 + 24. Without meta, it is a.Y + 38 + 24.
            return a.Y + (m != null ? ico : 38) + (Compact ? 18 : 24);
        }

        public void ProgressRing(Graphics g, RectangleF r, int done, int total, string key)
        {
            // The arc eases toward done/total, and a total of 0 gives an empty ring. The centre
            // text shows the exact counts, not the animated value.
            float v = Anim("ring:" + key, total == 0 ? 0 : done / (float)total, 8);
            Color c = done >= total && total > 0 ? Fx.SecondAccent : Fx.Accent;
            float w = 4;
            // The rectangle is inset by half the pen width so the stroke stays inside r. The arc
            // starts at the top (-90°) and runs clockwise.
            RectangleF b = new RectangleF(r.X + w / 2, r.Y + w / 2, r.Width - w, r.Height - w);
            using (Pen p = new Pen(Fx.A(Fx.Ink, 0.08f), w)) g.DrawEllipse(p, b);
            if (v > 0.002f)
                using (Pen p = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(p, b, -90, 360 * Math.Min(1, v));
            Fx.Center(g, done + "/" + total, Fx.Semi(12), Fx.Text, r);
        }

        public void GamePicker(Graphics g, float x, float y)
        {
            string label = game == null ? "Выберите игру" : game.Name;
            // The width is the label plus room for the logo and chevron, capped at 240. A 100-unit
            // label gives 174.
            float w = Math.Min(240, 40 + Fx.Width(g, label, Fx.Semi(13.5f)) + 34);
            RectangleF r = new RectangleF(x, y, w, 34);
            bool h = Hot("gamebtn") || gameMenu;
            Fx.Fill(g, r, 17, h ? Fx.CardHi : Fx.CardC);
            DrawGameLogo(g, game, new RectangleF(r.X + 5, r.Y + 5, 24, 24));
            Fx.Line(g, label, Fx.Semi(13.5f), Fx.Text, new RectangleF(r.X + 38, r.Y, r.Width - 38 - 26, r.Height), StringAlignment.Near);
            Icons.Draw(g, "chevdown", new RectangleF(r.Right - 24, r.Y + 11.5f, 11, 11), h ? Fx.Text : Fx.Muted2, 1.6f);
            // gameAnchor is stored so DrawGameMenu, which draws later in the same frame, can open
            // beneath this button.
            gameAnchor = r;
            Reg("gamebtn", r, () => gameMenu = !gameMenu);
        }

        public void DrawGameLogo(Graphics g, GameDef gd, RectangleF r)
        {
            Bitmap b = gd != null && gd.Logo != null ? Fx.Asset(gd.Logo) : null;
            // Without a logo image, the fallback is a profile icon when there is no game, or
            // otherwise the capitalised first letter of the name ("?" if the name is empty).
            if (b != null) { Fx.ImageRound(g, b, gd.Logo, r, r.Width / 2); return; }
            Fx.Fill(g, r, r.Width / 2, Fx.Inset);
            if (gd == null) Icons.Draw(g, "profile", new RectangleF(r.X + r.Width * 0.18f, r.Y + r.Height * 0.18f, r.Width * 0.64f, r.Height * 0.64f), Fx.Text2, 1.5f);
            else Fx.Center(g, string.IsNullOrEmpty(gd.Name) ? "?" : gd.Name.Substring(0, 1).ToUpper(), Fx.Bold(r.Height * 0.46f), Fx.Text, r);
        }

        void DrawGameMenu(Graphics g)
        {
            List<GameDef> list = AllGames().ToList();
            float rowH = 44, w = 280;
            // The height covers the top padding, one row per game, the divider, and two action
            // rows. Three games give 12 + 132 + 9 + 88 = 241.
            RectangleF m = new RectangleF(gameAnchor.X, gameAnchor.Bottom + 6, w, 12 + rowH * list.Count + 9 + rowH * 2);
            // A menu that would run past the bottom edge is moved up, but never above y = 64.
            if (m.Bottom > H - 8) m.Y = Math.Max(64, H - 8 - m.Height);
            using (System.Drawing.Drawing2D.GraphicsPath path = Fx.Round(new RectangleF(m.X, m.Y + 6, m.Width, m.Height), 14))
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) g.FillPath(sh, path);
            Fx.Fill(g, m, 14, Fx.CardHi);
            Reg("gm:bg", m, null);

            float rowY = m.Y + 6;
            foreach (GameDef gd in list)
            {
                RectangleF r = new RectangleF(m.X + 6, rowY, m.Width - 12, rowH);
                string id = "gm:" + gd.Id;
                if (Hot(id)) Fx.Fill(g, r, 10, Fx.A(Fx.Ink, 0.06f));
                DrawGameLogo(g, gd, new RectangleF(r.X + 10, r.Y + 10, 24, 24));
                Fx.Line(g, gd.Name, Fx.Semi(13.5f), Fx.Text, new RectangleF(r.X + 46, r.Y, r.Width - 80, rowH), StringAlignment.Near);
                if (game != null && game.Id == gd.Id) Icons.Draw(g, "check", new RectangleF(r.Right - 28, r.Y + 15, 14, 14), Fx.Accent, 1.8f);
                // Each row's lambda captures its own game.
                GameDef pick = gd;
                Reg(id, r, () => SelectGame(pick));
                rowY += rowH;
            }
            using (Pen p = new Pen(Fx.A(Fx.Ink, 0.07f), 1)) g.DrawLine(p, m.X + 14, rowY + 4, m.Right - 14, rowY + 4);
            rowY += 9;
            RectangleF add = new RectangleF(m.X + 6, rowY, m.Width - 12, rowH);
            if (Hot("gm:exe")) Fx.Fill(g, add, 10, Fx.A(Fx.Ink, 0.06f));
            Icons.Draw(g, "plus", new RectangleF(add.X + 12, add.Y + 12, 20, 20), Fx.Text2, 1.7f);
            Fx.Line(g, "Добавить игру", Fx.Semi(13.5f), Fx.Text, new RectangleF(add.X + 46, add.Y, add.Width - 50, rowH), StringAlignment.Near);
            Reg("gm:exe", add, PickExe);
            RectangleF all = new RectangleF(m.X + 6, rowY + rowH, m.Width - 12, rowH);
            if (Hot("gm:all")) Fx.Fill(g, all, 10, Fx.A(Fx.Ink, 0.06f));
            Icons.Draw(g, "apps", new RectangleF(all.X + 12, all.Y + 12, 20, 20), Fx.Text2, 1.7f);
            Fx.Line(g, "Все игры", Fx.Semi(13.5f), Fx.Text, new RectangleF(all.X + 46, all.Y, all.Width - 50, rowH), StringAlignment.Near);
            Reg("gm:all", all, () => { gameMenu = false; Go("games"); });
        }

        RectangleF DrawBanner(Graphics g, RectangleF a)
        {
            RectangleF r = new RectangleF(a.X, a.Y, a.Width, 52);
            Fx.Fill(g, r, 14, Fx.WarnBg);
            Icons.Draw(g, "warn", new RectangleF(r.X + Gap, r.Y + Gap, 20, 20), Fx.Amber, 1.7f);
            List<JournalEntry> left = Journal.Load();
            // The text lists the titles of every journal entry, and is prefixed with a crash
            // notice when the previous session ended abnormally.
            string what = (Journal.PreviousSessionCrashed ? "Прошлая сессия завершилась аварийно. " : "") + "Не возвращено: " + string.Join(", ", left.Select(j => j.Title).ToArray());

            float restoreW = 132, laterW = 76;                                // ОБЕ — от правого края, рядом: иначе справа пустота, а разметка всё тесная
            Fx.Line(g, what, Fx.Reg(13), Fx.Text, new RectangleF(r.X + 48, r.Y, r.Width - 48 - restoreW - laterW - 24, r.Height), StringAlignment.Near);
            Button(g, "banner:restore", new RectangleF(r.Right - restoreW - laterW - 14, r.Y + 8, restoreW, 36), "Вернуть всё", "restore", 0, true, () => RestoreAllAsync());
            Button(g, "banner:later", new RectangleF(r.Right - laterW - 8, r.Y + 8, laterW, 36), "Позже", null, 2, true, () => crashBanner = false);

            // The rest of the page starts 52 + 14 = 66 units lower, and its height shrinks by the
            // same amount.
            return new RectangleF(a.X, a.Y + r.Height + 14, a.Width, a.Height - r.Height - 14);
        }

        // ===================================================================
        //  Уведомление
        // ===================================================================

        void DrawToast(Graphics g)
        {
            float cx = NavW + (W - NavW) / 2;                // по центру колонки содержимого
            // The toast is the text width plus 58 for the dot and padding, capped at the content
            // column's width less 40, and sits 62 units above the bottom.
            float w = Math.Min(W - NavW - 40, Fx.Width(g, toastText, Fx.Reg(13)) + 58);
            RectangleF r = new RectangleF(cx - w / 2, H - 62, w, 40);
            using (System.Drawing.Drawing2D.GraphicsPath p = Fx.Round(new RectangleF(r.X, r.Y + 4, r.Width, r.Height), 20))
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(90, 0, 0, 0))) g.FillPath(sh, p);
            Fx.Fill(g, r, 20, Fx.CardHi);
            using (SolidBrush dot = new SolidBrush(toastGood ? Fx.SecondAccent : Fx.Amber)) g.FillEllipse(dot, r.X + 18, r.Y + Gap, 8, 8);
            Fx.Line(g, toastText, Fx.Reg(13), Fx.Text, new RectangleF(r.X + 34, r.Y, r.Width - 46, r.Height), StringAlignment.Near);
        }
    }
}
