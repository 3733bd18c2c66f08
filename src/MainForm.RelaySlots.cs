/*
 * Draws the relay controls: the start/stop button with its route picker, the route drop-down, a
 * sparkline, neon accents and the ghost tile that follows a dragged app. It also keeps the
 * three-slot app rail. Slot contents and on/off flags live only in the cfg keys "relay.slots" and
 * "relay.slotson" as pipe-joined strings. Every read parses them again, and every change goes
 * through SaveSlots, which also picks bSel again through UpdatePrimary. Drawing methods pass click
 * delegates to Reg along with the rectangles they paint. While the relay is on, slot edits go on
 * to OnSlotsChanged, which can stop the relay or queue prefixes for the active node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace EvraBex {
  internal partial class MainForm {
    // ===== фирменный кадр: тёмное стекло с бегущим неоном =====
    static void GlowLine(Graphics g, float xa, float xb, float y, Color c) {
      // A wide faint round-capped stroke is drawn first as the glow, then a thin strong core on
      // top of it.
      using (var p = new Pen(Fx.A(c, 0.16f), 7f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(p, xa, y, xb, y);
      using (var p = new Pen(Fx.A(c, 0.9f), 2f)) g.DrawLine(p, xa, y, xb, y);
    }
    static void Comet(Graphics g, float x, float y, int dir, Color c, float alpha) {
      // Nearly transparent comets are skipped entirely.
      if (alpha <= 0.02f) return;
      for (int i = 5; i >= 1; i--) {
        // Five trail dots sit behind the head, opposite to dir, and shrink and fade with distance.
        // For i=5 the dot is 16 px back with radius 0.95 and alpha×0.1. For i=1 it is 3.2 px back
        // with radius 2.75 and alpha×0.42.
        float xx = x - dir * i * 3.2f, rr = 3.2f - i * 0.45f;
        using (var br = new SolidBrush(Fx.A(c, alpha * (0.5f - i * 0.08f))))
          g.FillEllipse(br, xx - rr, y - rr, 2 * rr, 2 * rr);
      }
      using (var br = new SolidBrush(Fx.A(c, alpha * 0.25f))) g.FillEllipse(br, x - 6f, y - 6f, 12f, 12f);
      using (var br = new SolidBrush(Fx.A(c, alpha))) g.FillEllipse(br, x - 3.2f, y - 3.2f, 6.4f, 6.4f);
    }
    static void SparkArea(Graphics g, RectangleF r, List<double> s, Color c) {
      // NaN — «нет данных»: линия с разрывом, без ложных провалов до нуля
      var vals = s.Where(v => !double.IsNaN(v)).ToList();
      if (vals.Count < 2) return;
      // Scale pads 25% above the largest value and uses 70% of the smallest, clamped at 0.
      // Example: values 40..80 give a range of 28..100.
      double max = vals.Max() * 1.25, min = Math.Max(0, vals.Min() * 0.7);
      // A span of at least 5 avoids dividing by zero on a flat series. All zeros give min 0, max
      // 5.
      if (max - min < 5) max = min + 5;
      var pts = new List<PointF>();
      for (int i = 0; i < s.Count; i++) {
        if (double.IsNaN(s[i])) continue;
        // X comes from the index in the full series, NaN entries included, so skipped samples
        // still take up horizontal space.
        pts.Add(new PointF(r.X + r.Width * i / Math.Max(1, s.Count - 1), r.Bottom - (float)((s[i] - min) / (max - min)) * r.Height));
      }
      if (pts.Count < 2) return;
      using (var path = new GraphicsPath()) {
        path.AddLines(pts.ToArray());
        // The area is closed by dropping from the last point to the bottom edge, then running back
        // under the first point.
        path.AddLine(pts[pts.Count - 1], new PointF(pts[pts.Count - 1].X, r.Bottom));
        path.AddLine(new PointF(pts[pts.Count - 1].X, r.Bottom), new PointF(pts[0].X, r.Bottom));
        path.CloseFigure();
        // A vertical gradient fades from 22% alpha at the top to transparent, over a rectangle
        // grown by 1 px so the edges are covered.
        using (var br = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Fx.A(c, 0.22f), Fx.A(c, 0f), 90f)) g.FillPath(br, path);
      }
      using (var p = new Pen(c, 1.8f) { LineJoin = LineJoin.Round }) g.DrawLines(p, pts.ToArray());
      var end = pts[pts.Count - 1];
      // A dot marks the newest value.
      using (var br = new SolidBrush(c)) g.FillEllipse(br, end.X - 3, end.Y - 3, 6, 6);
    }

    // ===== кадр: плитка =====
    void DrawAppIcon(Graphics g, BoostApp app, RectangleF r, float rad) {
      DrawIconCached(g, app, r, rad, false, 1f);
    }
    // ===== кадр: кнопка запуска и выбор маршрута =====
    void DrawRelayButton(Graphics g, RectangleF r) {
      // bState is a string. "starting" and "stopping" count as busy, and any other value besides
      // "on" is drawn as idle.
      bool on = bState == "on", busy = bState == "starting" || bState == "stopping";
      // The right 96 px of the button is the route picker. The rest is the start/stop part.
      float sideW = 96f;
      var main = new RectangleF(r.X, r.Y, r.Width - sideW, r.Height);
      var side = new RectangleF(r.Right - sideW, r.Y, sideW, r.Height);
      bool prim = !on && !busy;
      Color red = Fx.Light ? Color.FromArgb(214, 48, 49) : Color.FromArgb(255, 99, 99);
      Color bg = prim ? Fx.SecondAccent : (on ? Fx.Mix(Fx.CardC, red, 0.2f) : Fx.Inset);
      // On the accent fill, the text turns near-black when the accent's luma is above 0.62,
      // otherwise white.
      Color fgc = prim ? (Fx.Luma(Fx.SecondAccent) > 0.62f ? Color.FromArgb(16, 16, 18) : Color.White) : (on ? red : Fx.Text);
      // Hover fades are kept separately for the main part and the side part.
      float mh = Anim("h:rl:go", Hot("rl:go") ? 1f : 0f, 18);
      float sh = Anim("h:rl:side", Hot("rl:side") ? 1f : 0f, 18);
      // The press effect applies only when not busy and an app is selected.
      var rr = Pressed("rl:go", r, !busy && bSel != null);
      // мягкое зелёное «дыхание» у основной кнопки, когда она не нажата
      if (prim) for (int i = 3; i >= 1; i--)
        using (var haloPath = Fx.Round(new RectangleF(rr.X - i * 3, rr.Y - i * 2 + 4, rr.Width + i * 6, rr.Height + i * 4), 16 + i * 3))
          using (var br = new SolidBrush(Fx.A(Fx.SecondAccent, 0.05f + 0.03f * mh))) g.FillPath(br, haloPath);
      // When idle with no app selected, the accent fill is dimmed to 40%.
      Fx.Fill(g, rr, 14, bSel == null && prim ? Fx.A(Fx.SecondAccent, 0.4f) : bg);
      if (on) Fx.Stroke(g, rr, 14, Fx.A(red, 0.28f), 1f);
      // The hover highlight on the main part stops sideW short, so it does not spill onto the
      // picker.
      if (mh > 0.01f) using (var path = Fx.Round(new RectangleF(rr.X, rr.Y, rr.Width - sideW, rr.Height), 14f))
        using (var br = new SolidBrush(Fx.A(prim ? Color.White : Fx.Ink, 0.08f * mh)))
          g.FillPath(br, path);
      if (sh > 0.01f) using (var br = new SolidBrush(Fx.A(prim ? Color.White : Fx.Ink, 0.08f * sh)))
        g.FillRectangle(br, side.X, rr.Y, side.Width - 8f, rr.Height);
      DrawRipple(g, "rl:go", rr, 14f, fgc);
      using (var sep = new Pen(Fx.A(fgc, 0.22f), 1f)) g.DrawLine(sep, side.X, rr.Y + 12, side.X, rr.Bottom - 12);

      string text = on ? "Остановить" : bState == "starting" ? "Подключение…" : bState == "stopping" ? "Отключение…" : "Запустить";
      var f = Fx.Semi(Gap);
      // 28 px is added for the 18 px icon plus spacing, so icon and text are centred together in
      // the main part.
      float tw = Fx.Width(g, text, f) + 28f;
      float tx = main.X + (main.Width - tw) / 2f;
      // The spinner replaces the icon while busy, and the frame is marked as animating.
      if (busy) { Spinner(g, tx, rr.Y + rr.Height / 2f - 9f, 18f, fgc); animating = true; }
      else if (on) Fx.Fill(g, new RectangleF(tx + 2.5f, rr.Y + rr.Height / 2f - 6.5f, 13, 13), 3, fgc);
      else Icons.Draw(g, "play", new RectangleF(tx, rr.Y + rr.Height / 2f - 9f, 18, 18), fgc, 2f);
      Fx.Line(g, text, f, fgc, new RectangleF(tx + 28f, rr.Y, main.Right - tx - 28f, rr.Height), StringAlignment.Near);
      // on and busy are captured as they were when drawn. A click stops when on, starts when idle
      // with an app, and does nothing while busy.
      Reg("rl:go", main, delegate { if (on) RelayStop(); else if (!busy && bSel != null) RelayStart(); });

      // «Авто» — сразу, не дожидаясь проверки
      var shown = ShownRoute();
      // "АВТО" shows only while the relay is off in auto mode. Otherwise the code of the shown
      // route's node appears, or a dash if there is none.
      string sideLabel = cfg.Get("relay.mode", "auto") == "auto" && bState == "off" ? "АВТО" : shown == null ? "—" : NodeCode(shown.Node);
      Fx.Line(g, sideLabel, Fx.Bold(14f), fgc, new RectangleF(side.X + Gap, rr.Y, side.Width - 40, rr.Height), StringAlignment.Near);
      Icons.Draw(g, "chevdown", new RectangleF(side.Right - 28f, rr.Y + rr.Height / 2f - 6f, 12f, 12f), fgc, 1.8f);
      // The picker can be clicked only while off with an app selected. Opening it starts a route
      // check if no routes are cached and none is running.
      if (bState == "off" && bSel != null) Reg("rl:side", side, delegate {
        bRouteMenu = !bRouteMenu;
        if (bRoutes == null && !bRouteBusy) StartRouteCheck(null);
      });
    }

    void DrawRouteMenu(Graphics g, RectangleF anchor) {
      // The menu closes itself once the relay leaves the off state.
      if (bState != "off") { bRouteMenu = false; return; } // выбор действует со следующего запуска
      var list = new List<RouteRow>();
      // Cached routes are listed only if they were measured for the current app.
      if (bRoutes != null && bSel != null && bRouteFor == bSel.Id) list.AddRange(bRoutes);
      float rh = 40f, rw = 320f;
      // Height is 12 px of padding, the Auto row, one loading row or one row per route, and 9 px
      // for the separator. Three routes give 12+40+120+9 = 181.
      float h = 12f + rh + (list.Count == 0 ? rh : list.Count * rh) + 9f;  // «Авто» + разделитель + варианты/загрузка
      // The menu is centred under the anchor, 8 px below it.
      var m = new RectangleF(anchor.X + anchor.Width / 2f - rw / 2f, anchor.Bottom + 8, rw, h);
      using (var shadowPath = Fx.Round(new RectangleF(m.X, m.Y + 8, m.Width, m.Height), 14f)) using (var sh = new SolidBrush(Color.FromArgb(Fx.Light ? 30 : 120, 0, 0, 0))) g.FillPath(sh, shadowPath);
      Fx.Fill(g, m, 14, Fx.CardHi); Fx.Stroke(g, m, 14, Fx.A(Fx.Ink, 0.1f), 1f);
      bool auto = cfg.Get("relay.mode", "auto") == "auto"; string chosen = cfg.Get("relay.node", "");

      // «Авто» — сразу; результат проверки только дорисовывается названием
      float y = m.Y + 6;
      var rAuto = new RectangleF(m.X + 6, y, m.Width - 12, rh);
      if (Hot("rm:auto")) Fx.Fill(g, rAuto, 9f, Fx.A(Fx.Ink, 0.06f));
      if (auto) Icons.Draw(g, "check", new RectangleF(rAuto.X + 10, rAuto.Y + 12, 16, 16), Fx.SecondAccent, 2f);
      Fx.Line(g, "Авто — самый быстрый", Fx.Semi(13.5f), Fx.Text, new RectangleF(rAuto.X + 34, rAuto.Y, rAuto.Width - 110, rh), StringAlignment.Near);
      var best = BestRoute();
      Fx.Line(g, best != null ? (best.Node == null ? "напрямую" : best.Node.Name) : "", Fx.Reg(12f), Fx.Muted2, new RectangleF(rAuto.Right - 100, rAuto.Y, 90, rh), StringAlignment.Far);
      // Picking Auto keeps the stored relay.node, so an earlier manual choice is not erased.
      Reg("rm:auto", rAuto, delegate { cfg.Set("relay.mode", "auto"); cfg.Save(); bRouteMenu = false; });
      y += rh;
      using (var pen = new Pen(Fx.A(Fx.Ink, 0.07f), 1f)) g.DrawLine(pen, m.X + 14, y + 4, m.Right - 14, y + 4);
      y += 9;

      // With no rows, a spinner and status text fill one row. That row can be clicked to start a
      // check only when none is running.
      if (list.Count == 0) { Spinner(g, m.X + 18, y + 11, 18f, Fx.Muted2); animating = true; Fx.Line(g, bRouteBusy ? "Сравниваем пути…" : "Нажмите, чтобы проверить", Fx.Reg(13f), Fx.Muted2, new RectangleF(m.X + 46, y, rw - 60, rh), StringAlignment.Near);
        if (!bRouteBusy) Reg("rm:check", new RectangleF(m.X + 6, y, m.Width - 12, rh), delegate { StartRouteCheck(null); }); }

      foreach (var row in list) {
        var r = new RectangleF(m.X + 6, y, m.Width - 12, rh);
        string key = "rm:" + row.Key;
        if (Hot(key)) Fx.Fill(g, r, 9f, Fx.A(Fx.Ink, 0.06f));
        // A check mark on a route appears only in manual mode, on the row whose key matches
        // relay.node.
        if (!auto && chosen == row.Key) Icons.Draw(g, "check", new RectangleF(r.X + 10, r.Y + 12, 16, 16), Fx.SecondAccent, 2f);
        Fx.Line(g, row.Node == null ? "Напрямую" : row.Node.Title, Fx.Semi(13.5f), Fx.Text, new RectangleF(r.X + 34, r.Y, r.Width - 150, rh), StringAlignment.Near);
        Fx.Line(g, NodeCode(row.Node), Fx.Reg(12f), Fx.Muted2, new RectangleF(r.Right - 112, r.Y, 46, rh), StringAlignment.Near);
        // Rows whose measurement failed show a dash instead of a time.
        Fx.Line(g, row.Ok ? Ms(row.Total) : "—", Fx.Semi(13f), row.Ok ? PingColor(row.Total) : Fx.Muted2, new RectangleF(r.Right - 66, r.Y, 56, rh), StringAlignment.Far);
        var pick = row;
        // A manual choice stores the row key under relay.node and closes the menu.
        Reg(key, r, delegate { cfg.Set("relay.mode", "manual"); cfg.Set("relay.node", pick.Key); cfg.Save(); bRouteMenu = false; });
        y += rh;
      }
    }

    // ===== рельса: 3 слота для перетаскивания приложений (как выключатели VPN-приложений) =====
    public void GhostReset() { bGhostT = DateTime.MinValue; }
    /// <summary>
    /// Always returns three entries. An empty id, one not found in bApps, or a null bApps becomes
    /// null. Example: "a||b" with both apps known gives [a, null, b].
    /// </summary>
    string[] Slots() {
      var parts = cfg.Get("relay.slots", "").Split('|'); var s = new string[3];
      for (int i = 0; i < 3; i++) s[i] = i < parts.Length && parts[i].Length > 0 && bApps != null && bApps.Any(q => q.Id == parts[i]) ? parts[i] : null;
      return s;
    }
    bool[] SlotOn() {
      var f = cfg.Get("relay.slotson", "").Split('|'); var s = Slots(); var o = new bool[3];
      // A flag counts only if its slot holds an app and the flag is "1". Missing flags read as
      // off.
      for (int i = 0; i < 3; i++) o[i] = s[i] != null && i < f.Length && f[i] == "1";
      return o;
    }
    void SaveSlots(string[] ids, bool[] on) {
      // Null slots are saved as empty strings, keeping each id in its position.
      cfg.Set("relay.slots", string.Join("|", ids.Select(q => q ?? "").ToArray()));
      cfg.Set("relay.slotson", string.Join("|", Enumerable.Range(0, 3).Select(i => on[i] ? "1" : "0").ToArray()));
      cfg.Save(); UpdatePrimary(); Invalidate();
    }
    List<BoostApp> ActiveApps() {
      var s = Slots(); var o = SlotOn(); var r = new List<BoostApp>();
      // Apps are collected in slot order.
      for (int i = 0; i < 3; i++) if (s[i] != null && o[i]) { var a = bApps.FirstOrDefault(q => q.Id == s[i]); if (a != null) r.Add(a); }
      return r;
    }
    bool InRoute(BoostApp a) { return a != null && Slots().Contains(a.Id); }
    void UpdatePrimary() {
      // «приложение» (bSel) = первое активное в рельсе (по порядку слотов); если ни одного — первое из рельсы
      var act = ActiveApps(); var s = Slots();
      // The first enabled app is preferred. Otherwise the first filled slot whose app resolves is
      // used.
      var pick = act.FirstOrDefault() ?? s.Where(q => q != null).Select(q => bApps.FirstOrDefault(z => z.Id == q)).FirstOrDefault(q => q != null);
      if (pick != bSel) {
        bSel = pick;
        if (bSel != null) { cfg.Set("relay.app", bSel.Id); cfg.Save(); }
        // Switching to an app the routes were not measured for drops the cached routes and target.
        if (bSel == null || bRouteFor != bSel.Id) { bRoutes = null; bTarget = null; bTargetName = null; }
      }
    }
    void PutInSlot(BoostApp app, int slot) {
      var s = Slots(); var on = SlotOn(); int was = Array.IndexOf(s, app.Id);
      // A negative slot means automatic placement: the app's current slot if it has one, else the
      // first empty slot.
      if (slot < 0) slot = was >= 0 ? was : Array.IndexOf(s, (string)null);
      if (slot < 0) { Toast("Все 3 места заняты — уберите приложение из маршрута", false); return; }
      // Moving an app within the rail swaps it with the occupant. For example, an app in slot 0
      // dropped on slot 2 that holds B sends B and its flag to slot 0.
      if (was >= 0 && was != slot) { s[was] = s[slot]; on[was] = on[slot]; }
      // A placed app is always switched on.
      s[slot] = app.Id; on[slot] = true;
      bSlotFxAt[slot] = DateTime.Now;  // вход в рельсу: рябь обводки и пена
      SaveSlots(s, on); OnSlotsChanged(app, true);
      Toast(app.Name + " — в маршруте", true);
    }
    void ToggleSlot(int i) {
      // Toggling an empty slot does nothing.
      var s = Slots(); var on = SlotOn(); if (s[i] == null) return; on[i] = !on[i];
      bSlotFxAt[i] = DateTime.Now;
      SaveSlots(s, on);
      var a = bApps.FirstOrDefault(q => q.Id == s[i]); OnSlotsChanged(a, on[i]);
    }
    void ClearSlot(int i) {
      var s = Slots(); var on = SlotOn(); var a = s[i] == null ? null : bApps.FirstOrDefault(q => q.Id == s[i]);
      s[i] = null; on[i] = false; SaveSlots(s, on);
      if (a != null) OnSlotsChanged(a, false);
    }
    void OnSlotsChanged(BoostApp app, bool enabled) {
      if (bState != "on") return;
      // Turning off the last enabled app stops the relay.
      if (ActiveApps().Count == 0) { RelayStop(); Toast("Ни одно приложение не выбрано — ускорение выключено", false); return; }
      bLearnAt = DateTime.MinValue;  // включённое обучится при ближайшей сверке
      if (bDemo) {
        if (enabled) { dNets += 4; }
        return;
      }
      // Only enabling an app while a real node is active sends prefixes. The preset plus
      // TopNets(256) are gathered on the thread pool, and TopNets is read under a lock on the app.
      if (enabled && app != null && bActive != null && bActive.Node != null) ThreadPool.QueueUserWorkItem(delegate {
        var list = new List<string>(BoostLib.Preset(app));
        lock (app) { list.AddRange(app.TopNets(256)); }
        Relay.AddPrefixes(list);
      });
    }
    public void RelayDrop(PointF p) {
      var app = bApps == null ? null : bApps.FirstOrDefault(q => q.Id == bDragApp); if (app == null) return;
      // Slot hit areas are grown by Gap on each side, and the first slot that matches wins.
      for (int i = 0; i < 3; i++) { var rr = bSlotScreen[i]; rr.Inflate(Gap, Gap); if (rr.Contains(p)) { PutInSlot(app, i); return; } }
    }
    public void DrawDragGhost(Graphics g) {
      var ap = bApps == null ? null : bApps.FirstOrDefault(q => q.Id == bDragApp); if (ap == null) return;
      var now = DateTime.Now;
      // The first frame after GhostReset snaps the ghost to the mouse and starts the grow timer.
      if (bGhostT == DateTime.MinValue) { bGhost = mouse; bGhostT = now; bGhostAt = now; }
      // dt is capped at 0.05 s so a stalled frame cannot overshoot.
      float dt = (float)Math.Min(0.05, (now - bGhostT).TotalSeconds); bGhostT = now;
      // Exponential follow: at dt 0.016 s, k≈0.30; at the 0.05 s cap, k≈0.67 of the remaining
      // distance.
      float k = 1 - (float)Math.Exp(-dt * 22f);
      bGhost = new PointF(bGhost.X + (mouse.X - bGhost.X) * k, bGhost.Y + (mouse.Y - bGhost.Y) * k);
      // The ghost grows over 0.18 s with easing.
      float grow = Ease((float)Math.Min(1, (now - bGhostAt).TotalSeconds / 0.18));  // привстаёт из плитки
      float tilt = mouse.X - bGhost.X;
      // Tilt is 0.35° per pixel of lag behind the mouse, clamped to ±8°. Scale rises from 0.85 to
      // 1.05 as it grows.
      var save = g.Save(); g.TranslateTransform(bGhost.X, bGhost.Y); g.RotateTransform(Math.Max(-8f, Math.Min(8f, tilt * 0.35f))); g.ScaleTransform(0.85f + 0.2f * grow, 0.85f + 0.2f * grow);
      var r = new RectangleF(-28, -28, 56, 56);
      // Three shadow layers darken as the ghost grows, up to alpha 30.
      for (int i = 3; i >= 1; i--) Fx.Fill(g, new RectangleF(r.X - i * 3, r.Y - i * 2 + 8, r.Width + i * 6, r.Height + i * 4), 16 + i * 3, Color.FromArgb((int)(30 * grow), 0, 0, 0));
      Fx.Fill(g, r, 14, Fx.CardHi); Fx.Stroke(g, r, 14, Fx.A(Fx.Accent, 0.8f * grow), 1.5f);
      DrawAppIconColor(g, ap, new RectangleF(r.X + 6, r.Y + 6, 44, 44), 11f, 0.6f + 0.4f * grow);
      // The saved transform is restored so later drawing is not rotated or scaled.
      g.Restore(save);
      animating = true;
    }
  }
}
