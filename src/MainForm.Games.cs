/*
 * Holds MainForm's state for the chosen game, region pings and the ping monitor, the network test
 * and PC load. It also draws the region list, the region drop-down, the background-program picker,
 * key/value sections and a hint dialog. Each draw call paints and hands rectangles with click
 * handlers to Reg under string ids; Hot(id) decides hover shading. Handlers change fields or cfg.
 * A region pick is written to cfg as "region.<game id>" and saved at once. Volatile fields are
 * written by worker threads and read while painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace EvraBex
{
    partial class MainForm
    {
        // ---------- Игра ----------
        List<GameDef> customGames = new List<GameDef>();
        bool autoGameDone, autoProgDone, gameMenu;
        RectangleF gameAnchor;

        // ---------- Регионы игры и монитор пинга ----------
        List<GameRegion> regions;              // последний замер, для игры regionsFor
        /// <summary>
        /// Id of the game that regions was measured for; DrawRegionMenu refuses to open when this
        /// differs from the current game.
        /// </summary>
        string regionsFor;
        DateTime regionsAt, lastHomePing, monT0;
        bool regionBusy, regMenu, bstMore, monOn, monPending;
        /// <summary>
        /// Volatile, so progress written by the measuring thread is seen by the painting thread
        /// without locking.
        /// </summary>
        volatile int regionDone, regionTotal;  // пишет поток замера
        GameRegion monReg;
        string monIp, monError;
        volatile bool monStop;
        volatile int monGen;
        int monCount;                          // замеров монитора всего: буфер monSamples держит лишь 120

        // ---------- Сетевой тест ----------
        NetRun lastRun, flowBefore, flowAfter;
        volatile NetRun liveRun;               // пишет поток теста
        bool netBusy;
        volatile bool netCancel;
        string viewRunId, compareA, compareB;

        // ---------- Нагрузка ПК ----------
        List<ProcInfo> procs;
        bool procBusy;
        DateTime procTime;

        /// <summary>
        /// Cached link info and the time it was read, used by NetLink.
        /// </summary>
        NetProbe.LinkInfo netLink; DateTime netLinkAt;
        /// <summary>The adapter and gateway as NetProbe.Link sees them, re-read at most every 5 s (called several times a frame).</summary>
        NetProbe.LinkInfo NetLink()
        {
            // Re-reads on first use or when the cache is over 5 s old. If read at t = 0, calls at
            // 3 s reuse it and a call at 5.1 s reads again.
            if (netLink == null || (DateTime.Now - netLinkAt).TotalSeconds > 5) { netLink = NetProbe.Link(); netLinkAt = DateTime.Now; }
            return netLink;
        }

        /// <summary>All regions of the game with their pings; a click makes one the manual pick.</summary>
        float DrawRegionList(Graphics g, float x, float y, float w)
        {
            // regions must be non-null here. SectionStart advances y by reference past the header.
            SectionStart(g, x, ref y, w, "Все регионы", regions.Count);
            string pref = cfg.Get("region." + game.Id, "");
            // Measured regions sort by median ascending, and failed ones go last through
            // double.MaxValue. OrderBy is stable, so failures keep their order: 35 ms, failed, 20
            // ms becomes 20, 35, failed.
            var list = regions.OrderBy(q => q.Ok ? q.Median : double.MaxValue).ToList();
            foreach (var r in list)
                Row(g, NodeTitle(r) + " · " + NodeCode(r), r.Host, Fx.Muted2, 120, delegate (RectangleF c)
                {
                    Fx.Line(g, r.Ok ? Ms(r.Median) : (r.Error ?? "—"), Fx.Semi(13f), r.Ok ? PingColor(r.Median) : Fx.Muted2, c, StringAlignment.Far);
                    // The tick marks the saved manual choice, not the fastest row.
                    if (r.Id == pref) Icons.Draw(g, "check", new RectangleF(c.X, c.Y + c.Height / 2 - 8, 16, 16), Fx.SecondAccent, 2f);
                    var pick = r;
                    // While the monitor runs no click area is registered, so the saved region
                    // can't be changed from this list.
                    if (!monOn) Reg("rm:" + r.Id, c, delegate { cfg.Set("region." + game.Id, pick.Id); cfg.Save(); });
                }, r == list[list.Count - 1]);
            return y;
        }

        /// <summary>Drop-down of regions under the anchor; a pick is saved as region.&lt;game&gt; and used from the next start.</summary>
        void DrawRegionMenu(Graphics g, RectangleF anchor)
        {
            // With the monitor on, no regions, no game, or regions from another game, the menu
            // closes itself and draws nothing.
            if (monOn || regions == null || game == null || regionsFor != game.Id) { regMenu = false; return; }
            float rh = 40f, rw = 320f;
            // A 320-wide panel is centred under the anchor, 8 below it, 12 + 40 per region tall; 5
            // regions give 212.
            var m = new RectangleF(anchor.X + anchor.Width / 2f - rw / 2f, anchor.Bottom + 8, rw, 12f + rh * regions.Count);
            // The shadow is the same rounded shape shifted 8 down. It is painted before the card,
            // with alpha 30 in the light theme and 120 otherwise.
            using (var sh = Fx.Round(new RectangleF(m.X, m.Y + 8, m.Width, m.Height), 14f)) using (var b = new SolidBrush(Color.FromArgb(Fx.Light ? 30 : 120, 0, 0, 0))) g.FillPath(b, sh);
            Fx.Fill(g, m, 14, Fx.CardHi); Fx.Stroke(g, m, 14, Fx.A(Fx.Ink, 0.1f), 1f);
            // Here the tick follows RouteRegion() rather than the saved setting that
            // DrawRegionList marks.
            var cur = RouteRegion();
            float y = m.Y + 6;
            foreach (var reg in regions)
            {
                var r = new RectangleF(m.X + 6, y, m.Width - 12, rh);
                string key = "rm:" + reg.Id;
                if (Hot(key)) Fx.Fill(g, r, 9f, Fx.A(Fx.Ink, 0.06f));
                if (cur != null && cur.Id == reg.Id) Icons.Draw(g, "check", new RectangleF(r.X + 10, r.Y + 12, 16, 16), Fx.SecondAccent, 2f);
                Fx.Line(g, NodeTitle(reg), Fx.Semi(13.5f), Fx.Text, new RectangleF(r.X + 34, r.Y, r.Width - 150, rh), StringAlignment.Near);
                Fx.Line(g, NodeCode(reg), Fx.Reg(12f), Fx.Muted2, new RectangleF(r.Right - 112, r.Y, 46, rh), StringAlignment.Near);
                Fx.Line(g, reg.Ok ? Ms(reg.Median) : "—", Fx.Semi(13f), reg.Ok ? PingColor(reg.Median) : Fx.Muted2, new RectangleF(r.Right - 66, r.Y, 56, rh), StringAlignment.Far);
                var pick = reg;
                // Picking saves the region and closes the menu in the same click.
                Reg(key, r, delegate { cfg.Set("region." + game.Id, pick.Id); cfg.Save(); regMenu = false; });
                y += rh;
            }
        }

        /// <summary>
        /// Picker of programs to close ("Выбрать" on the background-programs card): every process
        /// with noticeable load; only those Closable() allows get a box, ticking fills procPicked.
        /// </summary>
        void DrawFpsApps(Graphics g, RectangleF a)
        {
            float y = PageTitle(g, a, "Фоновые приложения", false);
            float backW = Fx.Width(g, "Назад", Fx.Semi(13f)) + 52;
            Button(g, "apps:back", new RectangleF(a.Right - backW, a.Y + 2, backW, 34f), "Назад", "back", 1, true, delegate { fpsApps = false; scrollY = 0; });
            // While a sample runs the button is disabled and reads "Замер…".
            Button(g, "apps:refresh", new RectangleF(a.Right - backW - 150, a.Y + 2, 140, 34f), procBusy ? "Замер…" : "Обновить", null, 1, !procBusy, StartProcSample);
            var closable = Closable();
            var heavy = Heavy();
            // Height is 64 plus 44 per row, with at least one row, so the "no load" line fits when
            // the list is empty.
            var card = new RectangleF(a.X, y, a.Width, 64 + 44 * Math.Max(1, heavy.Count));
            Fx.Card(g, card, 0);
            Fx.Line(g, procs == null ? "Собираем нагрузку ПК…" : "Закрываются штатно: программа сама предложит сохранить работу", Fx.Reg(12.5f), Fx.Muted2,
                new RectangleF(card.X + 24, card.Y + 16, card.Width - 48, 20), StringAlignment.Near);
            float ry = card.Y + 48;
            if (procs != null && heavy.Count == 0) Fx.Line(g, "Заметной фоновой нагрузки нет", Fx.Semi(13.5f), Fx.Text, new RectangleF(card.X + 24, ry, card.Width - 48, 44), StringAlignment.Near);
            foreach (var p in heavy)
            {
                var rr = new RectangleF(card.X + 16, ry, card.Width - 32, 44);
                // Picks are kept by process name, so grouped processes (Count > 1) share one tick.
                bool can = closable.Contains(p), on = procPicked.Contains(p.Name);
                string key = "app:" + p.Name;
                // Only closable rows get hover shading and a click area; the others show a
                // disabled box.
                if (can && Hot(key)) Fx.Fill(g, rr, 10f, Fx.A(Fx.Ink, .03f));
                Fx.Check(g, new RectangleF(rr.X + 8, rr.Y + 13, 18, 18), on, Hot(key), can);
                Fx.Line(g, Pretty(p) + (p.Count > 1 ? " ×" + p.Count : ""), Fx.Semi(13.5f), Fx.Text, new RectangleF(rr.X + 40, rr.Y, rr.Width * 0.4f, 44), StringAlignment.Near);
                // CPU and GPU parts are left out when their value is NaN; RAM is always shown.
                string load = (double.IsNaN(p.Cpu) ? "" : "CPU " + Num(p.Cpu, 1) + " % · ") + Num(p.RamMb, 0) + " МБ" + (double.IsNaN(p.Gpu) ? "" : " · GPU " + Num(p.Gpu, 0) + " %");
                // A non-null Keep replaces the load text entirely; a process without a window gets
                // " · без окна" appended.
                Fx.Line(g, p.Keep ?? (p.HasWindow ? load : load + " · без окна"), Fx.Reg(12.5f), Fx.Muted2, new RectangleF(rr.X + 40 + rr.Width * 0.4f, rr.Y, rr.Width * 0.6f - 48, 44), StringAlignment.Far);
                string name = p.Name;
                // Remove returns false when the name is absent, and the name is then added, so
                // each click toggles it.
                if (can) Reg(key, rr, delegate { if (!procPicked.Remove(name)) procPicked.Add(name); });
                ry += 44;
            }
        }

        /// <summary>A titled card of key/value rows; a row with an action is clickable (ids "kv:&lt;n&gt;").</summary>
        float KvSection(Graphics g, float x, float y, float w, string title, List<Tuple<string, string, Action>> rows)
        {
            SectionStart(g, x, ref y, w, title, rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                // The row rectangle is taken from rowY before Row runs. It is 58 high in Compact
                // mode and 64 otherwise.
                var r = new RectangleF(secCard.X, rowY, secCard.Width, Compact ? 58 : 64);
                if (rows[i].Item3 != null && Hot("kv:" + i)) Fx.Fill(g, r, 10f, Fx.A(Fx.Ink, .03f));
                Row(g, rows[i].Item1, rows[i].Item2, Fx.Muted2, 0, null, i == rows.Count - 1);
                // Rows without an action get neither hover shading nor a click id.
                if (rows[i].Item3 != null) Reg("kv:" + i, r, rows[i].Item3);
            }
            return y;
        }

        /// <summary>«Через узел WW» on the direct-route page: the route through a node lives on the booster page.</summary>
        void ShowNodeRouteHint()
        {
            var d = new Dialog { Title = "Маршрут через узел WW", Text = "Здесь пинг проверяется напрямую до региона игры. Маршрут через узел WW включается на странице «Буст»: там видно, быстрее ли он прямого." };
            // "Открыть" closes the dialog first and then switches to the booster page.
            d.Buttons.Add(Tuple.Create("Открыть", 0, (Action)(() => { CloseModal(); Go("booster"); })));
            d.Buttons.Add(Tuple.Create("Позже", 2, (Action)CloseModal));
            ShowModal(d);
        }
    }
}
