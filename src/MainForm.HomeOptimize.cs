/*
 * Draws the home, optimization and per-section category pages of the main window, and creates the
 * tray icon. Each page is repainted from scratch: it draws with GDI+ on the given Graphics,
 * registers clickable areas with callbacks through Reg, and returns the Y where its content ends
 * so the caller can lay out below it. All pages read the same shared state: tweakNow holds the
 * current Windows values, Journal records what was changed, and the applyBusy, restoreBusy and
 * actionBusy flags mark operations in progress. Hover and progress values are eased through Anim,
 * which is keyed by string ids.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;

namespace EvraBex
{
    // ---------- Главное окно ----------
    internal partial class MainForm : Form
    {
        // ----- Главная: состояние компьютера, кнопка применения и возврата -----
        float DrawHomePage(Graphics g, RectangleF a)
        {
            // Starts reading the current tweak values only when none are loaded yet. The
            // tweaksBusy guard stops every repaint during the read from starting another one;
            // until values arrive, the texts below show the checking state.
            if (tweakNow.Count == 0 && !tweaksBusy) RefreshTweaks();
            // AllDone returns the applied count and gives the total through out. These two numbers
            // feed both the subtitle and the progress ring.
            int total; int done = AllDone(out total);
            // Here the count is taken with null, while DrawCategory passes a section name. It
            // decides the heading, the apply button's label and whether that button is enabled.
            int rec = Recommended(null).Count;
            bool compact = Compact;
            float cardH = compact ? 270f : 300f;
            var status = new RectangleF(a.X, a.Y, a.Width, cardH);
            Glass(g, status, 0f);
            GamePicker(g, status.X + 32, status.Y + 30f);
            float x0 = status.X + 34;
            // The ready heading also requires loaded values, so the page never claims readiness
            // while tweakNow is still empty.
            string head = rec == 0 && tweakNow.Count > 0 ? "Всё готово к игре" : "Ускорим ПК перед игрой";
            Fx.Line(g, head, Fx.Bold(compact ? 28 : 33), Fx.Text,
                new RectangleF(x0, status.Y + 82f, status.Width - 320f, 46f));
            // Picks one of three subtitles: still checking, nothing left to recommend, or the
            // number still recommended.
            string sub = tweakNow.Count == 0 ? "Проверяем настройки Windows…"
                : rec == 0 ? "Применено " + done + " из " + total + " настроек. Всё записано в журнал — вернуть можно в любой момент."
                : "Применено " + done + " из " + total + ". Ещё " + rec + " — одной кнопкой, и всё можно вернуть.";
            Fx.Line(g, sub, Fx.Reg(14.5f), Fx.Muted2,
                new RectangleF(x0, status.Y + 132f, status.Width - 320f, 22f));
            // Places the buttons 94 px above the card bottom. With cardH 300 they start at Y+206
            // and, being 52 high, end at Y+258, leaving 42 px below.
            float by = status.Y + cardH - 94f;
            float aw = compact ? 250f : 280f;
            var applyR = new RectangleF(x0, by, aw, 52f);
            // While applying, the same id is drawn with no action and disabled, and a spinner sits
            // inside its right edge.
            if (applyBusy)
            {
                Button(g, "home:all", applyR, "Применяем…", null, 0, false, null);
                Spinner(g, applyR.Right - 38f, applyR.Y + 17f, 18f, Fx.Muted);
            }
            else Button(g, "home:all", applyR, rec > 0 ? ("Оптимизировать всё · " + rec) : "Всё оптимизировано",
                             rec > 0 ? "bolt" : "check", 0, rec > 0, () => ApplyAll(null));
            // The journal is loaded on every repaint. Its entry count both enables the restore
            // button and fills the footer text.
            int nRest = Journal.Load().Count;
            Button(g, "home:back", new RectangleF(applyR.Right + 12, by, 170f, 52f),
                restoreBusy ? "Возвращаем…" : "Вернуть всё", restoreBusy ? null : "restore", 1,
                nRest > 0 && !restoreBusy, () => RestoreAllAsync());
            float ring = compact ? 168f : 196f;
            // Centres the ring vertically and keeps it 48 px from the right edge. For example,
            // ring 196 in a 300 high card gives a top offset of (300-196)/2 = 52.
            var ringR = new RectangleF(status.Right - 48f - ring, status.Y + (cardH - ring) / 2f, ring, ring);
            // Eases toward done/total. The total == 0 check avoids dividing 0 by 0, and 6 of 8
            // applied targets 0.75, which shows as 75%.
            float p = Anim("ring:all", total == 0 ? 0f : (float)done / total, 6f);
            // Insets by half the pen width because a pen stroke is centred on the path; this keeps
            // the 14 px stroke inside ringR (196 becomes 182).
            float th = 14f; var rr = new RectangleF(ringR.X + th / 2f, ringR.Y + th / 2f, ringR.Width - th, ringR.Height - th);
            using (var track = new Pen(Fx.A(Fx.Ink, 0.08f), th)) g.DrawEllipse(track, rr);
            Color ringColor = done >= total && total > 0 ? Fx.SecondAccent : Fx.Accent;
            // Draws no arc until progress passes 0.003, so at zero only the track shows. Math.Min
            // clamps the sweep to a full circle.
            if (p > 0.003f)
                using (var arc = new Pen(ringColor, th) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(arc, rr, -90f, 360f * Math.Min(1f, p));
            // The percentage is rounded from the animated value, so the number moves together with
            // the arc rather than jumping to the target.
            Fx.Center(g, ((int)Math.Round(p * 100f)) + "%", Fx.Bold(compact ? 34 : 40), Fx.Text,
                new RectangleF(ringR.X, ringR.Y + ring / 2f - 34f, ring, 48f));
            Fx.Center(g, "оптимизировано", Fx.Reg(13f), Fx.Muted2,
                new RectangleF(ringR.X, ringR.Y + ring / 2f + 14f, ring, 20f));
            // Three tiles share the width left after two gaps.
            float sy = status.Bottom + Gap, tw = (a.Width - 2 * Gap) / 3f;
            float tileH = compact ? 132f : 150f;
            var hTest = HomeRegion();
            // Shows the median ping only for a successful test. A supported game shows an ellipsis
            // while regions are being tested and a dash otherwise.
            string pv = hTest != null && hTest.Ok ? Ms(hTest.Median) : GamePing.Supported(game) ? (regionBusy ? "…" : "—") : "—";
            string pName = hTest != null ? (GamePing.ShortName(game, hTest) + (monOn ? " · проверка идёт" : " · обновляется каждые 30 с")) : (GamePing.Supported(game) ? "Пингуем регионы игры…" : "Пинг есть для Fortnite, CS2 и Dota 2");
            string fv = FrameCapture.ShortStatus(gamePid != 0);
            Color pc = hTest != null && hTest.Ok ? PingColor(hTest.Median) : Fx.Text;
            string cpuText = ShortCpu(SysInfo.Cpu); string gpuText = ShortGpu(SysInfo.Gpu);
            // Demo mode replaces ping, place and hardware texts with fixed values, so the tiles do
            // not depend on live measurements.
            if (bDemo) { pv = Ms(DemoDirectMs); pc = PingColor(DemoDirectMs); pName = DemoPlace(game.Name) + (monOn ? " · проверка идёт" : " · обновляется каждые 30 с"); cpuText = "Ryzen 5 5600"; gpuText = "RTX 3060 Ti"; }
            StatusCard(g, new RectangleF(a.X, sy, tw, tileH), "home:c1", "net",
                "Пинг", pv, pc, pName, () => Go("booster"));
            StatusCard(g, new RectangleF(a.X + tw + Gap, sy, tw, tileH), "home:c2", "pc",
                "Компьютер", cpuText, Fx.Text, gpuText + " · " + SysInfo.Ram, null);
            // A null status from FrameCapture is treated as ready to measure, and the fixed
            // subtitle is used. Any other status becomes the subtitle under the no-measurement
            // value.
            StatusCard(g, new RectangleF(a.X + 2 * (tw + Gap), sy, tw, tileH), "home:c3", "fps",
                "Кадры", fv == null ? "Готово к замеру" : "Нет замера",
                Fx.Text, fv ?? "PresentMon найден — замер в FPS Boost", () => Go("fps"));
            float fy = sy + tileH + 22f;
            // The footer text switches on the same journal count that enables the restore button.
            Fx.Line(g, nRest > 0 ? ("Изменено настроек: " + nRest + " · всё записано в журнал и возвращается одной кнопкой") : "Перед изменениями EvraBex сохраняет исходные значения в журнал",
                Fx.Reg(12.5f), Fx.Muted, new RectangleF(a.X + 4f, fy, a.Width - 260f, 20f));
            // The restore-point link appears only if the catalog holds an action with this id.
            // While that action runs, a spinner replaces the link.
            QuickAction rp = Catalog.Actions.FirstOrDefault(q => q.Id == "home.restorepoint");
            if (rp != null)
            {
                // Measures the link text plus 19 px so the link can be right-aligned against
                // a.Right.
                float rw = Fx.Width(g, "Создать точку восстановления", Fx.Semi(13f)) + 19f;
                if (actionBusy == rp.Id)
                    Spinner(g, a.Right - 20f, fy + 1f, Gap, Fx.Muted2);
                else Link(g, "home:rp", a.Right - rw, fy + 1f, "Создать точку восстановления", () => RunAction(rp));
            }
            // Returns the bottom of the footer row plus spacing, for the caller's layout.
            return fy + 30f;
        }
        /// <summary>
        /// Keeps the part before the first '·', then removes vendor and marketing tokens in list
        /// order. "Intel(R) " is removed before "(R)", so the vendor name goes with its mark. For
        /// example, "AMD X 8-Core Processor" becomes "X 8-core".
        /// </summary>
        static string ShortCpu(string s)
        {
            if (string.IsNullOrEmpty(s)) return "—";
            s = s.Split('·')[0].Trim();
            foreach (string p in new[] { "AMD ", "Intel(R) ", "Intel ", "(R)", "(TM)", " Processor", "-Core", " CPU" })
                s = s.Replace(p, p == "-Core" ? "-core" : "");
            return s.Trim();
        }
        /// <summary>
        /// Keeps the part before the first '·' and removes the listed vendor prefixes. "Radeon(TM)
        /// " is rewritten as "Radeon " so the product family stays.
        /// </summary>
        static string ShortGpu(string s)
        {
            if (string.IsNullOrEmpty(s)) return "—";
            s = s.Split('·')[0].Trim();
            return s.Replace("NVIDIA ", "").Replace("GeForce ", "").Replace("AMD ", "")
                    .Replace("Radeon(TM) ", "Radeon ").Trim();
        }
        void StatusCard(Graphics g, RectangleF r0, string id, string icon, string label, string value, Color vc, string sub, Action act)
        {
            // Only cards with an action react to hover. The card lifts by up to 2 px, and its
            // chevron slides the same amount.
            float h = act != null ? Anim("h:" + id, Hot(id) ? 1f : 0f, 14f) : 0f;
            var r = new RectangleF(r0.X, r0.Y - 2f * h, r0.Width, r0.Height);
            Glass(g, r, h);
            var tile = new RectangleF(r.X + 22f, r.Y + 22f, 38f, 38f);
            using (GraphicsPath tp = Fx.Round(tile, 11f))
            {
                using (var tb = new SolidBrush(Fx.A(Fx.Ink, 0.07f))) g.FillPath(tb, tp);
                using (var tpen = new Pen(Fx.A(Fx.Ink, 0.09f))) g.DrawPath(tpen, tp);
            }
            Icons.Draw(g, icon, new RectangleF(tile.X + 10f, tile.Y + 10f, 18f, 18f), Fx.Text, 1.8f);
            Fx.Line(g, label, Fx.Semi(13.5f), Fx.Muted2, new RectangleF(tile.Right + 12f, tile.Y, r.Width - 110f, tile.Height));
            if (act != null) Icons.Draw(g, "chevright", new RectangleF(r.Right - 34f + 2f * h, r.Y + 34f, 14f, 14f), Fx.Mix(Fx.Muted, Fx.Accent, h), 1.8f);
            Fx.Stat(g, value, Compact ? 26 : 30, vc, Fx.Muted2,
                new RectangleF(r.X + 22f, r.Y + (Compact ? 64f : 72f), r.Width - 44f, 40f));
            Fx.Line(g, sub, Fx.Reg(12.5f), Fx.Muted2,
                new RectangleF(r.X + 22f, r.Y + (Compact ? 102f : 112f), r.Width - 44f, 20f));
            // Registers the unlifted rectangle r0, so the click area does not move while the card
            // is lifting.
            if (act != null) Reg(id, r0, act);
        }

        // ----- Оптимизация: тайлы разделов -----
        float DrawOptimize(Graphics g, RectangleF a)
        {
            if (tweakNow.Count == 0 && !tweaksBusy) RefreshTweaks();
            Fx.Line(g, "Оптимизация", Fx.Bold(Compact ? 26 : 30), Fx.Text, new RectangleF(a.X, a.Y, a.Width - 300f, 40f));
            Fx.Line(g, "Выберите раздел — или примените всё рекомендуемое одной кнопкой", Fx.Reg(14f), Fx.Muted2,
                new RectangleF(a.X, a.Y + 42f, a.Width - 300f, 22f));

            // The count covers the whole catalog, like the home page, so both "apply all" buttons
            // show the same number.
            int rec = Recommended(null).Count;
            var applyR = new RectangleF(a.Right - 250f, a.Y + 6f, 250f, 50f);
            if (applyBusy)
            {
                Button(g, "opt:all", applyR, "Применяем…", null, 0, false, null);
                Spinner(g, applyR.Right - 36f, applyR.Y + 16f, 18f, Fx.Muted);
            }
            else Button(g, "opt:all", applyR, rec > 0 ? ("Применить всё · " + rec) : "Всё применено",
                             rec > 0 ? "bolt" : "check", 0, rec > 0, () => ApplyAll(null));

            // Section tiles sit in a grid of three columns. The tools row below is placed after
            // exactly two rows of tiles.
            float gy = a.Y + 90f, gw = (a.Width - 2 * Gap) / 3f, gh = Compact ? 210f : 236f;
            for (int i = 0; i < Catalog.Sections.Length; i++)
            {
                string sec = Catalog.Sections[i];
                // A section counts as done only if it has at least one tweak and all of them are
                // applied. An empty section is never shown as ready.
                int tot, don; don = SectionDone(sec, out tot); bool done = tot > 0 && don >= tot;
                string hk = "sec:" + sec;
                float h = Anim("h:" + hk, Hot(hk) ? 1f : 0f, 14f);
                // Appear gives each tile a staggered entrance: until app reaches 1, the tile sits
                // up to 18 px lower.
                float app = Appear(i);
                // Column is i % 3 and row is i / 3. For example, i = 4 lands in column 1, row 1;
                // hover lifts the tile by up to 3 px.
                var r = new RectangleF(a.X + (i % 3) * (gw + Gap), gy + (i / 3) * (gh + Gap) - 3f * h + (1f - app) * 18f, gw, gh);
                Glass(g, r, h);
                var tile = new RectangleF(r.X + 24f, r.Y + 24f, 52f, 52f);
                Color ac = done ? Fx.SecondAccent : Fx.Accent;
                Fx.Tile(g, tile, 15f, ac);
                Icons.Draw(g, SectionIcons[i], new RectangleF(tile.X + 14f, tile.Y + 14f, 24f, 24f), Fx.Mix(ac, Color.White, Fx.Light ? 0f : 0.15f), 2f);
                Icons.Draw(g, "chevright", new RectangleF(r.Right - 38f + 3f * h, r.Y + 30f, 16f, 16f), Fx.Mix(Fx.Muted, Fx.Accent, h), 1.8f);
                Fx.Line(g, Catalog.SectionNames[i], Fx.Bold(20f), Fx.Text, new RectangleF(r.X + 24f, r.Y + (Compact ? 92f : 100f), r.Width - 48f, 28f));
                Fx.Line(g, SectionLines[i], Fx.Reg(13f), Fx.Muted2, new RectangleF(r.X + 24f, r.Y + (Compact ? 122f : 132f), r.Width - 48f, 20f));
                var bar = new RectangleF(r.X + 24f, r.Bottom - 50f, r.Width - 48f, 6f);
                Fx.Fill(g, bar, 3f, Fx.A(Fx.Ink, 0.08f));
                float pp = Anim("secfr:" + sec, tot == 0 ? 0f : (float)don / tot, 8f);
                // The filled part is at least 6 px wide so its 3 px corner radius still draws as a
                // rounded end.
                if (pp > 0.01f) Fx.Fill(g, new RectangleF(bar.X, bar.Y, Math.Max(6f, bar.Width * pp), 6f), 3f, ac);
                Fx.Line(g, tweakNow.Count == 0 ? "Проверяем…" : (done ? "Готово"
                    : (don + " из " + tot + " применено")), Fx.Semi(12.5f), done ? Fx.SecondAccent : Fx.Text2,
                    new RectangleF(r.X + 24f, r.Bottom - 38f, r.Width - 48f, 20f));
                string target = sec;
                // The click area uses the grid position without the hover lift and entry offset,
                // so it stays fixed while the tile animates.
                Reg(hk, new RectangleF(a.X + (i % 3) * (gw + Gap), gy + (i / 3) * (gh + Gap), gw, gh),
                    () => Go(target));
            }
            return DrawToolsRow(g, a, gy + 2f * (gh + Gap) + 8f);
        }

        // ----- Категория: карточки с переключателями + блок пинга / кадров -----
        float DrawCategory(Graphics g, RectangleF a, string sec)
        {
            // idx indexes SectionIcons and Catalog.SectionNames, which are read in the same order
            // as Catalog.Sections.
            int idx = Array.IndexOf(Catalog.Sections, sec);
            if (tweakNow.Count == 0 && !tweaksBusy) RefreshTweaks();
            Font cf = Fx.Semi(13f);
            // The breadcrumb is sized to its text plus room for the back icon and padding.
            float crumbW = Fx.Width(g, "Оптимизация", cf) + 48f;
            var back = new RectangleF(a.X, a.Y - 4f, crumbW, 34f);
            float bh = Anim("h:catback", Hot("catback") ? 1f : 0f, 18f);
            using (GraphicsPath bp = Fx.Round(back, 17f))
            {
                using (var bb = new SolidBrush(Fx.A(Fx.Ink, 0.06f + 0.04f * bh))) g.FillPath(bb, bp);
                using (var bpen = new Pen(Fx.A(Fx.Ink, 0.08f))) g.DrawPath(bpen, bp);
            }
            Icons.Draw(g, "back", new RectangleF(back.X + 12f - 2f * bh, back.Y + 9f, 16f, 16f), Fx.Text2, 1.8f);
            Fx.Line(g, "Оптимизация", cf, Fx.Text2, new RectangleF(back.X + 34f, back.Y, crumbW - 36f, back.Height));
            Reg("catback", back, () => Go("optimize"));

            float titleY = back.Bottom + 18f;
            var tile = new RectangleF(a.X, titleY, 52f, 52f);
            Fx.Tile(g, tile, 15f, Fx.Accent);
            Icons.Draw(g, SectionIcons[idx], new RectangleF(tile.X + 14f, tile.Y + 14f, 24f, 24f), Fx.Mix(Fx.Accent, Color.White, Fx.Light ? 0f : 0.15f), 2f);
            Fx.Line(g, Catalog.SectionNames[idx], Fx.Bold(Compact ? 24 : 28), Fx.Text, new RectangleF(tile.Right + 16f, titleY - 4f, a.Width - 400f, 36f));

            // Tweak rows are listed first and one-off actions after them; the loop below splits on
            // tweaks.Count.
            var tweaks = Catalog.All.Where(t => t.Section == sec).ToList();
            var actions = Catalog.Actions.Where(q => q.Section == sec).ToList();
            int tot, don; don = SectionDone(sec, out tot);
            // The admin banner appears only without admin rights, and only when at least one
            // offered tweak of this section needs admin.
            bool needAdmin = !TweakAdmin && tweaks.Any(t => t.NeedsAdmin && TweakOffer(t));
            string subText = tweakNow.Count == 0 ? "Проверяем текущие значения…"
                : (don + " из " + tot + " применено · всё возвращается одной кнопкой");
            Fx.Line(g, subText, Fx.Reg(13.5f), Fx.Muted2, new RectangleF(tile.Right + 16f, titleY + 32f, a.Width - 420f, 20f));
            int rec = Recommended(sec).Count;
            string allText = rec > 0 ? ("Применить всё · " + rec) : "Всё применено";
            // The button width follows its text plus 70 px for the icon and padding, so the label
            // never clips.
            float allW = Fx.Width(g, allText, Fx.Semi(15.5f)) + 70f;
            var allR = new RectangleF(a.Right - allW, titleY + 2f, allW, 48f);
            if (applyBusy)
            {
                Button(g, "cat:all", allR, "Применяем…", null, 0, false, null);
                Spinner(g, allR.Right - 34f, allR.Y + 15f, 18f, Fx.Muted);
            }
            else Button(g, "cat:all", allR, allText, rec > 0 ? "bolt" : "check", 0, rec > 0,
                             () => ApplyAll(sec));
            float y = titleY + 72f;
            // When the banner is shown, it pushes the list down by its 44 px height plus a 14 px
            // gap.
            if (needAdmin)
            {
                var nr = new RectangleF(a.X, y, a.Width, 44f);
                using (GraphicsPath np = Fx.Round(nr, 14f))
                {
                    using (var nb = new SolidBrush(Fx.A(Fx.Amber, 0.09f))) g.FillPath(nb, np);
                    using (var npen = new Pen(Fx.A(Fx.Amber, 0.22f))) g.DrawPath(npen, np);
                }
                Icons.Draw(g, "info", new RectangleF(nr.X + 16f, nr.Y + 13f, 18f, 18f), Fx.Amber, 1.7f);
                Fx.Line(g, "Системные настройки Windows меняет только администратор", Fx.Reg(13f), Fx.Text2,
                    new RectangleF(nr.X + 44f, nr.Y, nr.Width - 260f, nr.Height));
                float rw = Fx.Width(g, "Перезапустить от админа", Fx.Semi(13f)) + 19f;
                Link(g, "cat:admin", nr.Right - rw - 14f, nr.Y + 13f, "Перезапустить от админа", RestartElevated);
                y += 58f;
            }
            float rowH = Compact ? 56f : 60f;
            int rows = tweaks.Count + actions.Count;
            // The card height holds all rows plus 6 px padding above and below. For example, 5
            // rows of 60 px give 312.
            var list = new RectangleF(a.X, y, a.Width, rows * rowH + 12f);
            Glass(g, list, 0f);
            float ly = list.Y + 6f;
            for (int ri = 0; ri < rows; ri++)
            {
                // The stagger starts at index 2, so rows enter after the header elements.
                float k = Appear(ri + 2);
                // Saves and restores the graphics state around each row, so the entry offset moves
                // only that row.
                GraphicsState gs = g.Save(); g.TranslateTransform(0f, (1f - k) * 14f);
                var rowR = new RectangleF(list.X, ly, list.Width, rowH);
                if (ri < tweaks.Count) ListRow(g, tweaks[ri], rowR, ri == rows - 1);
                else ActionListRow(g, actions[ri - tweaks.Count], rowR, ri == rows - 1);
                g.Restore(gs);
                ly += rowH;
            }
            y = list.Bottom + Gap;
            // The ping and fps sections append extra cards. Each is given zero height and returns
            // its own bottom.
            if (sec == "ping") y = NetTestCard(g, new RectangleF(a.X, y, a.Width, 0f)) + Gap;
            if (sec == "fps")
            {
                y = AppsCard(g, new RectangleF(a.X, y, a.Width, 0f)) + Gap;
                y = FrameCard(g, new RectangleF(a.X, y, a.Width, 0f)) + Gap;
            }
            // Removes the trailing gap before returning the bottom of the content.
            return y - Gap;
        }

        // ----- Строка настройки внутри карточки: заголовок, метка, описание, переключатель/кнопка -----
        void ListRow(Graphics g, Tweak t, RectangleF r, bool last)
        {
            // v stays null while the value of this tweak has not been read.
            string v; tweakNow.TryGetValue(t.Id, out v);
            string unav = TweakUnavailable(t);
            bool applied = Journal.IsApplied(t.Id);
            bool offer = TweakOffer(t);
            // done means Windows already holds the target value with no journal entry. It requires
            // a read value and no unavailability reason.
            bool done = !applied && v != null && unav == null && IsDone(t, v);
            // partial is never shown in demo mode or for an applied tweak; it offers a one-click
            // apply instead of a switch.
            bool partial = !applied && offer && v != null && !bDemo && t.Partial(v);
            bool on = applied || done;
            string rowKey = "lrow:" + t.Id;
            // The info click area leaves out the right 160 px, so clicks on the switch or pill do
            // not also open the description.
            Reg(rowKey, new RectangleF(r.X, r.Y, r.Width - 160f, r.Height), () => ShowTweakInfo(t));
            // The row highlights when either the row or its switch is hovered.
            float h = Anim("h:" + rowKey, (Hot(rowKey) || Hot("lsw:" + t.Id)) ? 1f : 0f, 16f);
            if (h > 0.01f) Fx.Fill(g, new RectangleF(r.X + 8f, r.Y + 3f, r.Width - 16f, r.Height - 6f), 12f, Fx.A(Fx.Ink, 0.035f * h));

            float tx = r.X + 24f;
            Font tf = Fx.Bold(15f);
            // The title width is capped at row width minus 360 px, leaving room for the tag and
            // the control on the right.
            float titleW = Math.Min(r.Width - 360f, Fx.Width(g, t.Title, tf));
            Fx.Line(g, t.Title, tf, Fx.Text, new RectangleF(tx, r.Y + 9f, titleW + 6f, 22f));
            float tagX = tx + titleW + 12f;
            // A security tweak always gets the reduces-protection tag. Otherwise Tag is used, or
            // the experimental label if Tag is null.
            string ctag = !t.Security ? (t.Tag ?? (t.Experimental ? "эксперимент" : null)) : "снижает защиту";
            if (ctag != null)
            {
                float cw = Fx.Width(g, ctag, Fx.Semi(11f)) + 16f;
                var cr = new RectangleF(tagX, r.Y + 11f, cw, 19f);
                Fx.Fill(g, cr, 9.5f, Fx.A(Fx.Amber, 0.15f));
                Fx.Center(g, ctag, Fx.Semi(11f), Fx.Amber, cr);
            }
            // The unavailability reason replaces the description only for tweaks that are not
            // applied; applied rows keep their description.
            string ds = unav != null && !applied ? unav : t.Desc;
            Fx.Line(g, ds, Fx.Reg(12.5f), (unav != null && !applied) ? Fx.Muted : Fx.Muted2,
                new RectangleF(tx, r.Y + 32f, r.Width - 230f, 19f));

            float sy = r.Y + r.Height / 2f;
            // Order of precedence: busy spinner first, then partial pill, then switch. A row with
            // no value and no reason gets a small spinner, and an unavailable row gets no control.
            if (TweakBusy(t.Id))
            {
                Spinner(g, r.Right - 24f - 34f, sy - 9f, 18f, Fx.SecondAccent);
                Fx.Line(g, applied ? "Возвращаем…" : "Применяем…", Fx.Reg(12.5f), Fx.Muted2,
                    new RectangleF(r.Right - 260f, r.Y, 170f, r.Height), StringAlignment.Far);
                // Sets animating while the row is busy, so the spinner keeps being redrawn.
                animating = true;
            }
            else if (partial)
            {
                var pr = new RectangleF(r.Right - 24f - 120f, sy - 17f, 120f, 34f);
                Pill(g, "lsw:" + t.Id, pr, "Применить", 1, true, () => ApplyOne(t));
            }
            else if (applied || offer || done)
            {
                // Переключатель: внутри Windows уже наше значение, но записи об этом нет —
                // ставим метку, значения не меняем (иначе инструмент молча бы затёр чужое).
                var sw = new RectangleF(r.Right - 24f - 48f, sy - 13f, 48f, 26f);
                // Both the switch position and its hover ease separately, under their own keys.
                float onAnim = Anim("tg:" + t.Id, on ? 1f : 0f, 14f);
                float hoverAnim = Anim("th:" + t.Id, Hot("lsw:" + t.Id) ? 1f : 0f, 18f);
                Fx.Toggle(g, sw, onAnim, hoverAnim);
                // A click on the switch picks its action by state: an applied tweak is restored,
                // an offered one is applied, and a done one only shows a message.
                if (applied) Reg("lsw:" + t.Id, new RectangleF(sw.X - 10f, r.Y, sw.Width + 20f, r.Height), () => RestoreOne(t));
                else if (offer) Reg("lsw:" + t.Id, new RectangleF(sw.X - 10f, r.Y, sw.Width + 20f, r.Height), () => ApplyOne(t));
                else
                    Reg("lsw:" + t.Id, new RectangleF(sw.X - 10f, r.Y, sw.Width + 20f, r.Height), () =>
                        Toast("«" + t.Title + "» уже настроено в Windows — EvraBex ничего не менял", true));
                // A note is shown only for applied tweaks, in the space left of the switch.
                if (applied && t.Note != null)
                    Fx.Line(g, t.Note, Fx.Reg(12f), Fx.Muted, new RectangleF(r.Right - 260f, r.Y, 170f, r.Height), StringAlignment.Far);
            }
            else if (unav == null)
                Spinner(g, r.Right - 44f, sy - 8f, 16f, Fx.Muted2);

            if (!last) using (var pen = new Pen(Fx.A(Fx.Ink, 0.05f))) g.DrawLine(pen, r.X + 24f, r.Bottom, r.Right - 24f, r.Bottom);
        }

        // ----- Строка действия в категории: бейдж, заголовок, описание, кнопка -----
        void ActionListRow(Graphics g, QuickAction qa, RectangleF r, bool last)
        {
            float tx = r.X + 24f;
            Fx.Line(g, qa.Title, Fx.Bold(15f), Fx.Text, new RectangleF(tx, r.Y + 9f, r.Width - 230f, 22f));
            Fx.Line(g, qa.Desc + " · разовое действие", Fx.Reg(12.5f), Fx.Muted2, new RectangleF(tx, r.Y + 32f, r.Width - 230f, 19f));
            var bt = new RectangleF(r.Right - 24f - 120f, r.Y + r.Height / 2f - 17f, 120f, 34f);
            // The action that is running shows a spinner. Every other action's pill is disabled
            // until actionBusy returns to null.
            if (actionBusy == qa.Id)
                Spinner(g, bt.X + 52f, bt.Y + 9f, 16f, Fx.Accent);
            else Pill(g, "qa:" + qa.Id, bt, qa.Button, 1, actionBusy == null, () => RunAction(qa));
            if (!last) using (var pen = new Pen(Fx.A(Fx.Ink, 0.05f))) g.DrawLine(pen, r.X + 24f, r.Bottom, r.Right - 24f, r.Bottom);
        }

        // ----- Трей: иконка в области уведомлений, чтобы утилита работала в фоне.
        void InitTray()
        {
            // Returns at once in snapshot mode, or when the icon already exists, so repeated calls
            // never create a second tray icon.
            if (snapshotMode || tray != null) return;
            tray = new NotifyIcon { Icon = Brand.AppIcon(), Text = "EvraBex", Visible = true };
            // A left click brings the window back from the tray, and a right click opens the tray
            // menu.
            tray.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Left) ShowFromTray();
                else if (e.Button == MouseButtons.Right) ShowTrayMenu();
            };
        }
    }
}
