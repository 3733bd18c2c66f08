/*
 * Renders two pages of the main form, the game picker and the home dashboard, by drawing onto a
 * Graphics and returning the y where each page's content ends. DrawGames lays out one card per
 * built-in game plus a trailing "other game" card, eases a hover value per card and registers
 * click regions that either select a game and go home or open an executable picker. DrawHome draws
 * a system-info card and a ping card. The ping card shows region ping for supported games and a
 * test-host probe otherwise. Below them it draws the check card, whose rows CheckRows builds from
 * the before/after probe flow, and the list of home restore actions. HomeCheckHeight must count
 * the same rows CheckRows returns so the check card fits them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using CheckRow = System.Tuple<System.Drawing.Color, string, string, string, System.Action>;

namespace EvraBex
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Returns the y coordinate just below the footer hint line.
        /// </summary>
        float DrawGames(Graphics g, RectangleF content)
        {
            float y = content.Y + 6;
            Fx.Center(g, "Выберите игру", Fx.Bold(Compact ? 24 : 28), Fx.Text, new RectangleF(content.X, y, content.Width, 38));
            Fx.Center(g, "Для каждой игры — свои регионы, пинг до её серверов и профиль проверки", Fx.Reg(13.5f), Fx.Muted2, new RectangleF(content.X, y + 40, content.Width, 22));
            // The subtitle starts 40 px down and is 22 px tall, so 84 leaves about 22 px of space
            // before the cards.
            y += 84;
            var cards = new List<Tuple<GameDef, string>>();
            // Only fortnite and cs2 get a cover file name; other built-in games get null and are
            // drawn with the gradient and a centred logo instead.
            foreach (var d in GameDef.BuiltIn)
                cards.Add(Tuple.Create(d, d.Id == "fortnite" || d.Id == "cs2" ? "cover_" + d.Id + ".jpg" : null));
            // A null GameDef marks the trailing "other game" card, which carries its own cover
            // file name.
            cards.Add(Tuple.Create((GameDef)null, "cover_other.jpg"));
            int n = cards.Count;
            // Cards split the width equally after the gaps; e.g. width 1000 with a Gap of 20 and 4
            // cards gives (1000 - 60) / 4 = 235 each.
            float w = (content.Width - Gap * (n - 1)) / n, footH = 54;
            // Height follows the space left under y, minus the header and a 40 px margin. It is
            // clamped to at least 240 and at most 380 (300 in compact mode).
            float cardH = Math.Min(Compact ? 300f : 380f, Math.Max(240f, H - y - HeaderH - 40));
            for (int k = 0; k < n; k++)
            {
                var gd = cards[k].Item1;
                string id = "gc:" + (gd == null ? "other" : gd.Id);
                // The value is keyed per card and eases toward 1 while hovered and toward 0
                // otherwise. It scales the lift, shadow, glow, dim overlay, border and arrow.
                float hot = Anim("h:" + id, Hot(id) ? 1f : 0f, 12f);
                // The hovered card rises by up to 6 px; the hit region registered below stays
                // unlifted, so the lift does not move the target from under the pointer.
                var card = new RectangleF(content.X + k * (w + Gap), y - 6 * hot, w, cardH);
                // The shadow sits 8 px lower and 2 px narrower on each side, and its alpha grows
                // from 60 to 110 as hot goes from 0 to 1.
                using (var shadow = Fx.Round(new RectangleF(card.X + 2, card.Y + 8, card.Width - 4, card.Height), 18))
                using (var sb = new SolidBrush(Color.FromArgb((int)(60 + 50 * hot), 0, 0, 0)))
                    g.FillPath(sb, shadow);
                Fx.Card(g, card, hot);
                var art = new RectangleF(card.X, card.Y, card.Width, card.Height - footH);
                // The cover is requested at the device-scaled pixel size of the art area. With no
                // file name, or a null bitmap, the gradient branch below draws instead.
                var bmp = cards[k].Item2 == null ? null : Cover(cards[k].Item2, (int)Math.Round(art.Width * Sc), (int)Math.Round(art.Height * Sc));
                if (bmp == null)
                {
                    using (var path = TopRound(art, 18))
                    {
                        // The gradient rectangle reaches 1 px above and below the art area, so the
                        // brush's edge rows, where GDI+ gradients can wrap, fall outside the
                        // filled path.
                        using (var lg = new LinearGradientBrush(new RectangleF(art.X, art.Y - 1, art.Width, art.Height + 2), Color.FromArgb(120, 24, 26), Color.FromArgb(18, 10, 12), 90f))
                            g.FillPath(lg, path);
                        // Saving and restoring the graphics state confines the glow to the rounded
                        // art shape without leaving that clip on the rest of the page.
                        var st = g.Save();
                        g.SetClip(path, CombineMode.Intersect);
                        Glow(g, art.X + art.Width / 2, art.Y + art.Height * 0.42f, art.Width * 0.9f, Color.FromArgb(255, 80, 60), 0.35f + 0.15f * hot);
                        g.Restore(st);
                        // Idle cards are darkened by an overlay of alpha up to 50 that fades out
                        // as the card is hovered.
                        using (var dim = new SolidBrush(Color.FromArgb((int)(50 * (1 - hot)), 0, 0, 0)))
                            g.FillPath(dim, path);
                    }
                }
                else
                {
                    using (var path = TopRound(art, 18))
                    using (var tb = new TextureBrush(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height)))
                    {
                        // TileFlipXY mirrors at the bitmap edges, so samples just past the border
                        // after scaling pick up neighbouring pixels instead of the opposite side
                        // of the image.
                        tb.WrapMode = WrapMode.TileFlipXY;
                        tb.TranslateTransform(art.X, art.Y);
                        // Stretches the bitmap to exactly fill the art area without keeping its
                        // aspect ratio; e.g. a 400×300 bitmap into 200×150 art scales by 0.5 on
                        // both axes.
                        tb.ScaleTransform(art.Width / bmp.Width, art.Height / bmp.Height);
                        g.FillPath(tb, path);
                        using (var dim = new SolidBrush(Color.FromArgb((int)(70 * (1 - hot)), 0, 0, 0)))
                            g.FillPath(dim, path);
                    }
                }
                // The large centred logo appears only on built-in cards without a cover name;
                // covered cards and the "other game" card skip it.
                if (gd != null && cards[k].Item2 == null)
                {
                    // The logo side is 42% of the shorter art side, e.g. 0.42 × 200 = 84 px for
                    // 235×200 art.
                    float ls = Math.Min(art.Width, art.Height) * 0.42f;
                    DrawGameLogo(g, gd, new RectangleF(art.X + (art.Width - ls) / 2, art.Y + (art.Height - ls) / 2, ls, ls));
                }
                using (var pen = new Pen(Fx.A(Fx.Accent, 0.55f * hot), 1.5f))
                using (var border = Fx.Round(card, 16))
                    if (hot > 0.02f) g.DrawPath(pen, border);
                var foot = new RectangleF(card.X, card.Bottom - footH, card.Width, footH);
                var icon = new RectangleF(foot.X + 14, foot.Y + (footH - 28) / 2, 28, 28);
                if (gd != null) DrawGameLogo(g, gd, icon);
                else
                {
                    Fx.Fill(g, icon, 8f, Fx.Inset);
                    Icons.Draw(g, "plus", new RectangleF(icon.X + 6, icon.Y + 6, 16, 16), Fx.Text, 1.8f);
                }
                // The name box is 80 px narrower than the footer, leaving room for the icon and
                // the forward arrow.
                Fx.Line(g, gd != null ? gd.Name : "Другая игра", Fx.Semi(15f), Fx.Text, new RectangleF(icon.Right + 12, foot.Y, foot.Width - 80, footH), StringAlignment.Near);
                // The arrow slides right by up to 3 px and shifts from muted to accent colour as
                // hot rises.
                Icons.Draw(g, "forward", new RectangleF(foot.Right - 30 + 3 * hot, foot.Y + (footH - 14) / 2, 14, 14), Fx.Mix(Fx.Muted2, Fx.Accent, hot), 1.8f);
                // The "other game" card opens the executable picker; a built-in card selects its
                // game and then navigates home.
                Reg(id, new RectangleF(card.X, y, w, cardH), () =>
                {
                    if (gd == null) { PickExe(); return; }
                    SelectGame(gd);
                    Go("home");
                });
            }
            y += cardH + 24;
            Fx.Center(g, "Сменить игру можно в любой момент — кнопкой с названием игры рядом с заголовком", Fx.Reg(12.5f), Fx.Muted, new RectangleF(content.X, y, content.Width, 20));
            return y + 24;
        }

        float DrawHome(Graphics g, RectangleF content)
        {
            float y = PageTitle(g, content, "Главная", true);
            // The system card takes 58% of the width left after one gap, and the ping card takes
            // the remainder.
            float cardH = Compact ? 200 : 212, sysW = (content.Width - Gap) * 0.58f;
            var sys = new RectangleF(content.X, y, sysW, cardH);
            Fx.Card(g, sys, 0f);
            var labels = new[] { "Процессор", "Видеокарта", "ОЗУ", "Система" };
            var values = new[] { SysInfo.Cpu, SysInfo.Gpu, SysInfo.Ram, SysInfo.Windows };
            // Four equal rows share the card height minus 8 px padding at the top and bottom, and
            // separators are drawn under the first three.
            float rowH = (cardH - 16) / 4f, lw = Compact ? 104 : 118;
            for (int i = 0; i < 4; i++)
            {
                float ry = sys.Y + 8 + rowH * i;
                Fx.Line(g, labels[i], Fx.Reg(13.5f), Fx.Muted2, new RectangleF(sys.X + 24, ry, lw, rowH), StringAlignment.Near);
                Fx.Line(g, values[i], Fx.Semi(13.5f), Fx.Text, new RectangleF(sys.X + 24 + lw, ry, sys.Width - 48 - lw, rowH), StringAlignment.Near);
                if (i < 3)
                    using (var p = new Pen(Fx.A(Fx.Ink, 0.05f), 1f))
                        g.DrawLine(p, sys.X + 24, ry + rowH, sys.Right - 24, ry + rowH);
            }

            var pingCard = new RectangleF(sys.Right + Gap, y, content.Width - sysW - Gap, cardH);
            Fx.Card(g, pingCard, 0f);
            var region = HomeRegion();
            float px = pingCard.X + 24, pw = pingCard.Width - 48;
            // A run counts as live only while a network probe is busy and a live run object
            // exists.
            bool live = netBusy && liveRun != null;
            if (GamePing.Supported(game))
            {
                Fx.Line(g, region != null ? "Пинг до " + GamePing.ShortName(game, region) : "Пинг до региона " + game.Name, Fx.Semi(13.5f), Fx.Text2, new RectangleF(px, pingCard.Y + 20, pw, 22), StringAlignment.Near);
                if (region != null && region.Ok) BigPing(g, px, pingCard.Y + 46, region.Median);
                else if (regionBusy)
                {
                    Spinner(g, px, pingCard.Y + 66, 26f, Fx.SecondAccent);
                    Fx.Line(g, "Пингуем регионы…", Fx.Reg(13.5f), Fx.Muted2, new RectangleF(px + 40, pingCard.Y + 66, pw - 40, 26), StringAlignment.Near);
                }
                else
                    Fx.Line(g, regions != null && regionsFor == game.Id ? "Нет ответа" : "Замера ещё нет", Fx.Semi(22f), Fx.Muted2, new RectangleF(px, pingCard.Y + 62, pw, 34), StringAlignment.Near);
                DrawPingLine(g, new RectangleF(px, pingCard.Bottom - 62, pw, 34));
                Fx.Line(g, (game.Id == "fortnite" ? "Узел Epic" : "Точка Valve SDR") + " · обновляется каждые 30 с", Fx.Reg(11.5f), Fx.Muted, new RectangleF(px, pingCard.Bottom - 26, pw, 18), StringAlignment.Near);
                Reg("home:ping", pingCard, () => Go("booster"));
            }
            else
            {
                // While a probe is live, a copy of the in-progress run is shown; otherwise the
                // last finished run is used.
                var run = live ? liveRun.Copy() : lastRun;
                var ext = run == null ? null : run.External;
                Fx.Line(g, "Пинг до тестового хоста " + Target().Address, Fx.Semi(13.5f), Fx.Text2, new RectangleF(px, pingCard.Y + 20, pw, 22), StringAlignment.Near);
                if (ext != null && ext.Answered.Count > 0) BigPing(g, px, pingCard.Y + 46, ext.Median);
                else
                    Fx.Line(g, run != null && run.Offline ? "Нет сети" : "Замера ещё нет", Fx.Semi(22f), run != null && run.Offline ? Fx.Accent : Fx.Muted2, new RectangleF(px, pingCard.Y + 62, pw, 34), StringAlignment.Near);
                if (ext != null) DrawSpark(g, new RectangleF(px, pingCard.Bottom - 62, pw, 34), ext);
                Fx.Line(g, game == null ? "Выберите игру — для Fortnite, CS2 и Dota 2 покажем пинг до региона" : "Для своего EXE регионов игры нет — это не игровой пинг", Fx.Reg(11.5f), Fx.Muted, new RectangleF(px, pingCard.Bottom - 26, pw, 18), StringAlignment.Near);
            }

            float cy = y + cardH + Gap;
            var check = new RectangleF(content.X, cy, content.Width, HomeCheckHeight());
            DrawCheckCard(g, check);
            float ay = check.Bottom + Gap + 4;
            Fx.Line(g, "Восстановление системы", Fx.Semi(13.5f), Fx.Muted2, new RectangleF(content.X + 4, ay, content.Width, 20), StringAlignment.Near);
            ay += 28;
            // Only catalog actions in the "home" section are listed, one RowH(null)-tall row each.
            // The last row is flagged.
            var actions = Catalog.Actions.Where(q => q.Section == "home").ToList();
            var list = new RectangleF(content.X, ay, content.Width, actions.Count * RowH(null));
            Fx.Card(g, list, 0f);
            for (int i = 0; i < actions.Count; i++)
                ActionRow(g, actions[i], new RectangleF(list.X, list.Y + i * RowH(null), list.Width, RowH(null)), i == actions.Count - 1);
            return list.Bottom;
        }

        /// <summary>
        /// Colour thresholds: under 60 ms uses the second accent, under 120 ms amber, and otherwise
        /// the accent. Values under 1 ms print as "&lt;1".
        /// </summary>
        void BigPing(Graphics g, float x, float y, double ms)
        {
            Color c = ms < 60 ? Fx.SecondAccent : ms < 120 ? Fx.Amber : Fx.Accent;
            string text = ms < 1 ? "<1" : Num(ms, 0);
            var big = Fx.Bold(Compact ? 46 : 52);
            var unit = Fx.Semi(18f);
            Fx.Str(g, text, big, c, x - 2, y);
            // Shifting the unit down by the difference in font ascents puts both strings on the
            // same baseline.
            Fx.Str(g, "мс", unit, Fx.Muted2, x + Fx.Width(g, text, big) + 6, y + Fx.Ascent(big) - Fx.Ascent(unit));
        }

        void DrawPingLine(Graphics g, RectangleF r)
        {
            using (var p = new Pen(Fx.A(Fx.Ink, 0.05f), 1f))
                g.DrawLine(p, r.X, r.Bottom, r.Right, r.Bottom);
            // With fewer than two samples there is no line to plot, so a flat bar near the bottom
            // is drawn instead.
            if (pingHist.Count < 2)
            {
                using (var p = new Pen(Fx.A(Fx.SecondAccent, 0.8f), 2f))
                    g.DrawLine(p, r.X, r.Bottom - 2, r.Right, r.Bottom - 2);
                return;
            }
            // The range pads the samples by 30% above and below. E.g. samples 40 and 60 give hi 78
            // and lo 28, so 40 sits 12/50 = 0.24 and 60 sits 0.64 of the usable height above the
            // bottom.
            double hi = Math.Max(10, pingHist.Max() * 1.3);
            double lo = Math.Max(0, pingHist.Min() * 0.7);
            var pts = new List<PointF>();
            for (int i = 0; i < pingHist.Count; i++)
                pts.Add(new PointF(r.X + r.Width * i / (pingHist.Count - 1), r.Bottom - 2 - (float)((pingHist[i] - lo) / Math.Max(1, hi - lo)) * (r.Height - 4)));
            using (var p = new Pen(Fx.SecondAccent, 2f) { LineJoin = LineJoin.Round })
                g.DrawLines(p, pts.ToArray());
        }

        /// <summary>
        /// Uses 190 while a home-started probe runs and 150 when idle or without a baseline run.
        /// Otherwise it allows 104 plus 50 px per row (44 compact) plus 8; e.g. three rows give 104
        /// + 150 + 8 = 262.
        /// </summary>
        float HomeCheckHeight()
        {
            if (netBusy && netOrigin == "home") return 190;
            if (flow == "idle" || flowBefore == null) return 150;
            return 104 + CheckRows().Count * (Compact ? 44 : 50) + 8;
        }

        /// <summary>
        /// Each row is colour, title, detail, button label and click action. The list is empty when
        /// there is no baseline run.
        /// </summary>
        List<CheckRow> CheckRows()
        {
            var rows = new List<CheckRow>();
            if (flowBefore == null) return rows;
            // After a comparison, the verdict and network row describe the later run.
            var run = flow == "compared" && flowAfter != null ? flowAfter : flowBefore;
            var verdict = NetVerdict(run);
            var ext = run.External;
            if (flow == "compared" && flowAfter != null)
            {
                // CanCompare returns null when the two runs are comparable; otherwise its text
                // becomes the amber row's detail.
                string why = NetProbe.CanCompare(flowBefore, flowAfter);
                if (why == null)
                {
                    var deltas = NetProbe.Compare(flowBefore, flowAfter);
                    string sum = NetProbe.Summary(deltas);
                    Color sc = sum == "Стало лучше" ? Fx.SecondAccent : sum == "Стало хуже" ? Fx.Accent : Fx.Text2;
                    // The detail reads deltas 0, 1 and 3 as median, p95 and unanswered percent,
                    // each as before → after.
                    rows.Add(new CheckRow(sc, "После изменений: " + sum.ToLower(),
                        "медиана " + Ms(deltas[0].A) + " → " + Ms(deltas[0].B) + " · p95 " + Ms(deltas[1].A) + " → " + Ms(deltas[1].B) + " · без ответа " + Num(deltas[3].A, 0) + " → " + Num(deltas[3].B, 0) + " %",
                        "Подробнее", () =>
                        {
                            // Preselects both runs as the comparison pair and the picked list
                            // before opening the ping page with details shown.
                            compareA = flowBefore.Id;
                            compareB = flowAfter.Id;
                            picked = new List<string> { flowBefore.Id, flowAfter.Id };
                            Go("ping");
                            netDetails = true;
                        }));
                }
                else rows.Add(new CheckRow(Fx.Amber, "Сравнить нельзя", why, "Пинг", () => Go("ping")));
            }
            rows.Add(new CheckRow(verdict.C, "Сеть: " + verdict.Text.ToLower(),
                ext == null || ext.Answered.Count == 0 ? (run.Offline ? "Нет подключения к сети" : "Нет ответа от тестового хоста")
                    : Ms(ext.Median) + " до тестового хоста " + ext.Address + " · без ответа " + Num(ext.LossPct, 0) + " % · прямое подключение",
                "Подробнее", () => Go("ping")));

            int changes = Journal.Load().Count;
            // && binds tighter than ||, so this holds for "applied", or for "compared" when the
            // journal has entries.
            if (flow == "applied" || flow == "compared" && changes > 0)
            {
                // Falls back to the journal entry count when lastApplied is empty.
                rows.Add(new CheckRow(Fx.SecondAccent, "Применено: " + (lastApplied.Count > 0 ? string.Join(", ", lastApplied.ToArray()) : changes + " изм."),
                    flow == "applied" ? "Повторите проверку, чтобы сравнить с результатом до изменений" : "Временные настройки вернутся после игры",
                    changes > 0 ? "Вернуть" : "FPS Boost", () =>
                    {
                        // The journal is reloaded at click time. If entries were restored since
                        // drawing, the button opens FPS Boost instead.
                        if (Journal.Load().Count > 0) { RestoreAllAsync(); return; }
                        Go("fps");
                    }));
            }
            else
            {
                int closable = Closable().Count;
                var offers = Catalog.All.Where(tw => TweakOffer(tw)).ToList();
                // While process data is still being collected and none exists yet, a placeholder
                // row stands in for the PC result.
                if (procs == null && procBusy)
                    rows.Add(new CheckRow(Fx.Muted2, "ПК: собираем нагрузку…", "Процессы за 1 секунду", "FPS Boost", () => Go("fps")));
                else if (closable + offers.Count > 0)
                {
                    var parts = new List<string>();
                    foreach (var sec in Catalog.Sections)
                    {
                        int m = offers.Count(t => t.Section == sec);
                        // Catalog.Sections and Catalog.SectionNames are read as parallel arrays,
                        // so a section's display name sits at the same index.
                        if (m > 0) parts.Add(Catalog.SectionNames[Array.IndexOf(Catalog.Sections, sec)] + ": " + m);
                    }
                    if (closable > 0) parts.Add(closable + " " + Plural(closable, "приложение", "приложения", "приложений") + " с нагрузкой");
                    // The button opens the section of the first offered tweak, or "fps" when only
                    // closable apps are counted.
                    string target = offers.Count > 0 ? offers[0].Section : "fps";
                    rows.Add(new CheckRow(Fx.Amber, "ПК: можно оптимизировать", string.Join(" · ", parts.ToArray()), "Открыть", () => Go(target)));
                }
                else
                    rows.Add(new CheckRow(Fx.SecondAccent, "ПК: готов к игре", "Заметной фоновой нагрузки нет, настройки уже в нужном состоянии", "FPS Boost", () => Go("fps")));
            }

            var fps = LastFps();
            // The status wording depends on whether a game process id is known.
            string status = FrameCapture.ShortStatus(gamePid != 0);
            rows.Add(new CheckRow(fps != null ? Fx.SecondAccent : Fx.Muted2,
                fps != null ? "Кадры: " + Num(fps.AvgFps, 0) + " FPS" : "Кадры: не замерялись",
                fps != null ? "p95 кадра " + Num(fps.P95Ms, 1) + " мс · прогон " + fps.Label + " · " + fps.Time.ToString("dd.MM HH:mm")
                    : (status ?? "Готово к замеру") + " — остальное работает без замера кадров",
                "FPS Boost", () => Go("fps")));
            return rows;
        }
    }
}
