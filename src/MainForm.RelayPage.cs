/*
 * Paints the whole boost screen into area a, top to bottom, and returns the y coordinate just
 * below the last thing drawn so the caller can size or scroll the page. It reads the shared relay
 * state (bState, bSel, bActive, bRoutes, bStats, bPing and the slot helpers) once and draws four
 * stacked parts from it. First a status card with four connection stages, then a route diagram
 * with its stats row, then the application library grid, then an optional block of routes and
 * settings. Each part sits Gap below the previous one and slides in through Appear with its own
 * index. While painting it registers click handlers (Segmented, Reg, Link), records slot
 * rectangles in bSlotScreen, and sets the shared animating flag whenever something moving was
 * drawn. The route and slot menus are painted last so they lie above everything else.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace EvraBex {
  // Главный экран ускорения: карточка состояния с этапами подключения,
  // маршрут «Вы → узел → три слота приложений», показатели и библиотека приложений.
  internal partial class MainForm : Form {
    private float DrawRelayInner(Graphics g, RectangleF a) {
      // RelayInit runs before any relay state is read below.
      RelayInit();
      float y = a.Y;
      // bState is compared as a string; the values checked in this method are "on", "starting",
      // "stopping" and "off".
      bool on = bState == "on";
      bool starting = bState == "starting";
      bool stopping = bState == "stopping";
      // viaNode separates a connection through a relay node from one that is on but goes directly,
      // where bActive has no Node.
      bool viaNode = on && bActive != null && bActive.Node != null;
      // Read once here; the stats row may later blend this value toward the direct latency just
      // after connecting.
      double ping = RelayPingNow();
      ShownRoute();

      // карточка состояния
      float cardAppear = Appear(0);
      float cardH = Compact ? 156 : 170;
      // Slide-in: cardAppear runs from 0 to 1, so the card starts 18 px low and settles. At cardAppear =
      // 0.5 it is 9 px low.
      RectangleF card = new RectangleF(a.X, y + (1f - cardAppear) * 18f, a.Width, cardH);
      Glass(g, card, 0f);
      // Both tints are animated separately and the stronger one wins. During a starting-to-on
      // change the colour flips from amber to the second accent once onT catches up with stT.
      float onT = Anim("rl:onT", on ? 1f : 0f, 6f);
      float stT = Anim("rl:stT", starting ? 1f : 0f, 6f);
      float tint = Math.Max(onT, stT);
      if (tint > 0.01f) {
        Color tintColor = onT >= stT ? Fx.SecondAccent : Fx.Amber;
        using (GraphicsPath path = Fx.Round(card, 16f))
        using (LinearGradientBrush fill = new LinearGradientBrush(new RectangleF(card.X - 1f, card.Y, card.Width + 2f, card.Height), Fx.A(tintColor, 0.16f * tint), Fx.A(tintColor, 0.025f * tint), 20f))
          g.FillPath(fill, path);
        Fx.Stroke(g, card, 16f, Fx.A(tintColor, 0.38f * tint), 1.2f);
      }

      // Both sides keep 28 px of padding, so inner is the width between them and the button's
      // right edge lines up with it.
      float left = card.X + 28f;
      float inner = card.Width - 56f;
      float btnH = Compact ? 50 : 56;
      float btnW = Compact ? 250 : 280;
      RectangleF btn = new RectangleF(card.Right - 28f - btnW, card.Y + 24f, btnW, btnH);

      string title;
      string sub;
      Color dot;
      // Branch order matters: no selected app overrides every state, and "starting" and "stopping"
      // are checked before "on".
      if (bSel == null) {
        title = "Добавьте игру";
        sub = "Игру, программу или браузер — в библиотеке ниже";
        dot = Fx.Muted;
      } else if (starting) {
        title = "Подключение…";
        sub = bRouteBusy ? "Сравниваем маршруты до " + bSel.Name : "Получаем доступ к узлу и поднимаем туннель";
        dot = Fx.Amber;
      } else if (stopping) {
        title = "Отключение…";
        sub = "Возвращаем прямой маршрут";
        dot = Fx.Amber;
      } else if (on && !viaNode) {
        title = "Подключено";
        sub = "Напрямую быстрее узлов — " + AppsText() + " через вашего провайдера";
        dot = Fx.SecondAccent;
      } else if (on) {
        title = "Подключено";
        sub = AppsText() + " через узел " + bActive.Node.Title + (RoutedNow > 0 ? " · сетей в маршруте: " + RoutedNow : "");
        dot = Fx.SecondAccent;
      } else {
        title = "Не подключено";
        // A pending bMsg, such as a connection error, replaces the hint while disconnected.
        sub = bMsg ?? (ActiveApps().Count == 0 ? "Нажмите «+» на иконке приложения справа, чтобы включить для него ускорение" : AppsText() + " — пока напрямую через провайдера");
        dot = Fx.Muted;
      }

      // Sine of the time of day mapped into 0..1. At 6 rad/s while starting the period is about
      // 1.05 s, at 3 rad/s when on about 2.1 s. It stays 0 when animation is off.
      float pulse = (on || starting) && animOn
        ? (float)(0.5 + 0.5 * Math.Sin(DateTime.Now.TimeOfDay.TotalSeconds * (starting ? 6 : 3)))
        : 0f;
      if (on || starting) {
        using (SolidBrush halo = new SolidBrush(Fx.A(dot, 0.2f * pulse)))
          g.FillEllipse(halo, left - 6f, card.Y + 41f - 12f, 24f, 24f);
        animating = true;
      }
      using (SolidBrush dotBrush = new SolidBrush(dot))
        g.FillEllipse(dotBrush, left, card.Y + 41f - 6f, 12f, 12f);
      Fx.Line(g, title, Fx.Bold(Compact ? 25 : 28), Fx.Text, new RectangleF(left + 24f, card.Y + 22f, btn.X - left - 40f, 40f), StringAlignment.Near);
      // The subtitle turns to the failure colour only for a message shown in the "off" state.
      Fx.Line(g, sub, Fx.Reg(13f), bMsg != null && bState == "off" ? Fx.FailText : Fx.Muted2, new RectangleF(left + 24f, card.Y + 62f, btn.X - left - 40f, 20f), StringAlignment.Near);
      DrawRelayButton(g, btn);

      // полоса прогресса
      float barY = card.Y + (Compact ? 92 : 100);
      using (Pen sep = new Pen(Fx.A(Fx.Ink, 0.06f), 1f))
        g.DrawLine(sep, left, barY, left + inner, barY);
      // Target fill: 1 when on, 0.33 while routes are compared, 0.72 once comparison is done and
      // the tunnel is being raised, 0 otherwise. The rate differs between filling and emptying.
      float progress = Anim("rl:prog", on ? 1f : starting ? (bRouteBusy ? 0.33f : 0.72f) : 0f, on || starting ? 3f : 8f);
      if (progress > 0.005f) {
        Color barColor = on ? Fx.A(Fx.SecondAccent, 0.4f) : Fx.Amber;
        RectangleF bar = new RectangleF(left, barY - 1f, inner * progress, 2f);
        // The brush rectangle is kept at least 2 px wide because a linear gradient brush cannot be
        // built on a zero-width rectangle.
        using (LinearGradientBrush barBrush = new LinearGradientBrush(new RectangleF(bar.X - 1f, bar.Y, Math.Max(2f, bar.Width + 2f), 2f), Fx.A(barColor, 0.25f), barColor, 0f))
          g.FillRectangle(barBrush, bar);
        if (starting && animOn) {
          // The fractional part of time×1.2 sweeps the spark across the filled bar about every
          // 0.83 s.
          float runX = (float)(DateTime.Now.TimeOfDay.TotalSeconds * 1.2 % 1d) * bar.Width;
          using (SolidBrush spark = new SolidBrush(Fx.A(Color.White, 0.55f)))
            g.FillEllipse(spark, bar.X + runX - 3f, barY - 3f, 6f, 6f);
          animating = true;
        }
      }

      // этапы подключения
      string[] stageNames = new string[] { "Маршруты", "Доступ к узлу", "Туннель", "Маршрут" };
      // States used: wait, run, ok, fail, skip, warn; they pick both the icon and the detail
      // colour below.
      string[] stageStates = new string[4];
      string[] stageDetails = new string[4];
      // Route results only count when they were measured for the currently selected app
      // (bRouteFor), so results for another app show as waiting.
      bool routesReady = bRoutes != null && bSel != null && bRouteFor == bSel.Id;
      if (bRouteBusy) {
        stageStates[0] = "run";
        stageDetails[0] = "Сравниваем пути…";
      } else if (!routesReady) {
        stageStates[0] = "wait";
        stageDetails[0] = "Ожидание";
      } else {
        RouteRow best = BestRoute();
        bool anyOk = bRoutes.Any(r => r.Ok);
        stageStates[0] = anyOk ? "ok" : "fail";
        // For example, three routes give the count, the plural form for three, and the best
        // route's total, or a dash if the best did not answer.
        stageDetails[0] = !anyOk ? "Нет ответа" : bRoutes.Count + " " + Plural(bRoutes.Count, "путь", "пути", "путей") + " · лучший " + (best != null && best.Ok ? Ms(best.Total) : "—");
      }
      // Stages 1 and 2 (node access and tunnel) are skipped when the connection is direct.
      if (on && !viaNode) {
        stageStates[1] = "skip";
        stageDetails[1] = "Не нужен";
        stageStates[2] = "skip";
        stageDetails[2] = "Напрямую";
      } else if (viaNode) {
        stageStates[1] = "ok";
        stageDetails[1] = TunnelAddress ?? bActive.Node.Host;
        if (bStats == null) {
          stageStates[2] = "run";
          stageDetails[2] = "Рукопожатие…";
        } else {
          stageStates[2] = bStats.Ok ? "ok" : "warn";
          stageDetails[2] = bStats.Ok ? "AmneziaWG · связь есть" : "Нет связи с узлом";
        }
      } else if (starting && !bRouteBusy) {
        stageStates[1] = "run";
        stageDetails[1] = "Пропуск WW…";
        stageStates[2] = "run";
        stageDetails[2] = "Поднимаем…";
      } else if (bState == "off" && bMsg != null && bMsg.StartsWith("Не подключились")) {
        stageStates[1] = "fail";
        stageDetails[1] = bMsg.Replace("Не подключились: ", "");
        stageStates[2] = "skip";
        stageDetails[2] = "—";
      } else {
        stageStates[1] = "wait";
        stageDetails[1] = "Ожидание";
        stageStates[2] = "wait";
        stageDetails[2] = "Ожидание";
      }
      stageStates[3] = on ? "ok" : "wait";
      // bTargetName takes precedence over the selected app's name.
      stageDetails[3] = bTargetName ?? (bSel != null ? bSel.Name : "—");

      float stageY = card.Bottom - (Compact ? 48 : 54);
      float stageW = inner / 4f;
      float stageX = left;
      for (int i = 0; i < 4; i++) {
        string st = stageStates[i];
        // Waiting and skipped stages share the dashed outline; warn and fail both go through
        // StageIcon.
        if (st == "wait" || st == "skip") {
          DashedCircle(g, stageX, stageY + 2f, 28f);
        } else if (st == "run") {
          DashedCircle(g, stageX, stageY + 2f, 28f);
          Spinner(g, stageX + 5f, stageY + 7f, 18f, Fx.Accent);
          animating = true;
        } else if (st == "ok") {
          StageDone(g, stageX, stageY + 2f, 28f);
        } else {
          StageIcon(g, st, stageX, stageY + 2f, 28f);
        }
        Fx.Line(g, stageNames[i], Fx.Bold(14f), Fx.Text, new RectangleF(stageX + 38f, stageY - 1f, stageW - 46f, 20f), StringAlignment.Near);
        Color detailColor = st == "fail" ? Fx.FailText : st == "ok" ? Fx.SecondAccent : st == "warn" ? Fx.Amber : Fx.Muted2;
        // While on, every stage in the ok state shows the ready label instead of its own detail.
        Fx.Line(g, st == "ok" && on ? "Готово" : stageDetails[i], Fx.Reg(12.5f), detailColor, new RectangleF(stageX + 38f, stageY + 18f, stageW - 46f, 18f), StringAlignment.Near);
        stageX += stageW;
      }

      // карточка маршрута
      y = card.Bottom + Gap;
      float routeAppear = Appear(1);
      float routeH = Compact ? 452 : 476;
      RectangleF route = new RectangleF(a.X, y + (1f - routeAppear) * 18f, a.Width, routeH);
      Glass(g, route, 0f);
      RectangleF badge = new RectangleF(left, route.Y + 22f, 40f, 40f);
      Fx.Fill(g, badge, 10f, Fx.Inset);
      Icons.Draw(g, "route", new RectangleF(badge.X + 10f, badge.Y + 10f, 20f, 20f), Fx.Text, 1.7f);
      // The mode is read from config on every paint and defaults to automatic.
      bool auto = cfg.Get("relay.mode", "auto") == "auto";
      float segW = Compact ? 210 : 230;
      RectangleF seg = new RectangleF(left + inner - segW, route.Y + 24f, segW, 36f);
      Fx.Line(g, "Маршрут", Fx.Bold(16f), Fx.Text, new RectangleF(badge.Right + 14f, badge.Y - 1f, seg.X - badge.Right - 30f, 22f), StringAlignment.Near);
      Fx.Line(g, "До 3 приложений · перетащите иконку из библиотеки, «+» включает ускорение", Fx.Reg(12.5f), Fx.Muted2, new RectangleF(badge.Right + 14f, badge.Y + 21f, seg.X - badge.Right - 30f, 19f), StringAlignment.Near);
      // Changing the mode is refused unless the relay is off. The choice is saved at once, and
      // picking manual also opens the route menu.
      Segmented(g, "rl:mode", seg, new string[] { "Авто", "Вручную" }, auto ? 0 : 1, i => {
        if (bState != "off") {
          Toast("Сначала остановите ускорение", false);
          return;
        }
        cfg.Set("relay.mode", i == 0 ? "auto" : "manual");
        cfg.Save();
        if (i == 1)
          bRouteMenu = true;
      });

      // Diagram geometry: "you" on the left, the slot column on the right, and the node hub placed
      // 44% of the way between them. With userX 100 and slotX 600, hubX is 320.
      float nodeD = Compact ? 52 : 56;
      float slotStep = Compact ? 92 : 100;
      float midY = route.Y + (Compact ? 190 : 200);
      float userX = left + nodeD / 2f + 10f;
      float slotX = left + inner - nodeD / 2f - 34f;
      float hubX = userX + (slotX - userX) * 0.44f;
      RectangleF userRect = new RectangleF(userX - nodeD / 2f, midY - nodeD / 2f, nodeD, nodeD);
      RectangleF hub = new RectangleF(hubX - 76f, midY - 50f, 152f, 100f);
      RectangleF[] slotRects = new RectangleF[3];
      for (int i = 0; i < 3; i++) {
        // Slot 0 sits on the middle line, slot 1 one step above it and slot 2 one step below.
        float offset = i == 0 ? 0f : i == 1 ? -slotStep : slotStep;
        float slotY = midY + offset;
        slotRects[i] = new RectangleF(slotX - nodeD / 2f, slotY - nodeD / 2f, nodeD, nodeD);
        // The same rectangle is stored offset vertically by regDy for use outside this paint.
        bSlotScreen[i] = new RectangleF(slotRects[i].X, slotRects[i].Y + regDy, nodeD, nodeD);
      }
      var slotIds = Slots();
      bool[] slotOn = SlotOn();
      Color flow = on ? Fx.SecondAccent : Fx.Amber;
      double now = DateTime.Now.TimeOfDay.TotalSeconds;

      // линия «Вы → узел»
      float lineFrom = userRect.Right + 6f;
      float lineTo = hub.X - 6f;
      float hubOut = hub.Right + 6f;
      // Operator precedence makes this on || (starting && !bRouteBusy), so the line draws in once
      // route comparison has finished.
      float lineProgress = Anim("rl:seg1", on || starting && !bRouteBusy ? 1f : 0f, 4f);
      using (Pen track = new Pen(Fx.A(Fx.Ink, 0.12f), 2f))
        g.DrawLine(track, lineFrom, midY, lineTo, midY);
      if (lineProgress > 0.01f)
        GlowLine(g, lineFrom, lineFrom + (lineTo - lineFrom) * lineProgress, midY, flow);

      // кривые «узел → слоты»
      PointF[][] curves = new PointF[3][];
      for (int i = 0; i < 3; i++) {
        PointF from = new PointF(hubOut, midY);
        PointF to = new PointF(slotRects[i].X - 8f, slotRects[i].Y + nodeD / 2f);
        float half = (to.X - from.X) * 0.5f;
        // Both control points sit halfway across horizontally, so each curve leaves the hub and
        // enters its slot horizontally in an S shape.
        curves[i] = new PointF[] { from, new PointF(from.X + half, from.Y), new PointF(to.X - half, to.Y), to };
        bool filled = slotIds[i] != null;
        bool active = filled && slotOn[i];
        float glow = Anim("rl:sl" + i, on && active ? 1f : 0f, 4f);
        Color curveColor = active ? Fx.A(Fx.SecondAccent, 0.4f) : filled ? Fx.A(Fx.Ink, 0.14f) : Fx.A(Fx.Ink, 0.07f);
        using (Pen pen = new Pen(curveColor, active ? 2f : 1.5f)) {
          // Empty slots get a dashed curve; filled but inactive slots a faint solid one.
          if (!filled)
            pen.DashPattern = new float[] { 3f, 3f };
          g.DrawBezier(pen, curves[i][0], curves[i][1], curves[i][2], curves[i][3]);
        }
        if (glow > 0.01f)
          GlowBezier(g, curves[i], glow, Fx.SecondAccent);
      }

      if (starting && animOn) {
        // t0 repeats from 0 to 1 about every 1.1 s, and sin(π·t0) fades each comet in and out at
        // the ends. The comet travels the user line until that line is nearly drawn in, then
        // travels the curves of the active slots.
        float t0 = (float)(now * 0.9 % 1d);
        if (lineProgress < 0.98f) {
          Comet(g, lineFrom + (lineTo - lineFrom) * t0, midY, 1, Fx.Amber, (float)Math.Sin(Math.PI * t0));
        } else {
          for (int i = 0; i < 3; i++) {
            if (slotIds[i] != null && slotOn[i]) {
              PointF p = Bez(curves[i], t0);
              Comet(g, p.X, p.Y, 1, Fx.Amber, (float)Math.Sin(Math.PI * t0));
            }
          }
        }
        animating = true;
      }
      if (on && animOn) {
        Color returnColor = Fx.Mix(Fx.SecondAccent, Color.White, 0.35f);
        // Three comets per direction, a third of a cycle apart. Outgoing ones run above the line
        // and returning ones below it in the opposite direction at a different speed.
        for (int k = 0; k < 3; k++) {
          float tOut = (float)((now * 0.75 + k / 3d) % 1d);
          Comet(g, lineFrom + (lineTo - lineFrom) * tOut, midY - 3.5f, 1, Fx.SecondAccent, (float)Math.Sin(Math.PI * tOut));
          float tIn = (float)((now * 0.55 + k / 3d + 0.2) % 1d);
          Comet(g, lineTo - (lineTo - lineFrom) * tIn, midY + 3.5f, -1, returnColor, 0.8f * (float)Math.Sin(Math.PI * tIn));
        }
        for (int i = 0; i < 3; i++) {
          if (slotIds[i] == null || !slotOn[i])
            continue;
          for (int k = 0; k < 2; k++) {
            // The i·0.23 and i·0.37 phase shifts keep the comets of different slots from moving in
            // step.
            float tOut = (float)((now * 0.7 + k / 2d + i * 0.23) % 1d);
            PointF pOut = Bez(curves[i], tOut);
            Comet(g, pOut.X, pOut.Y - 2.5f, 1, Fx.SecondAccent, (float)Math.Sin(Math.PI * tOut));
            float tIn = (float)((now * 0.5 + k / 2d + i * 0.37) % 1d);
            PointF pIn = Bez(curves[i], 1f - tIn);
            Comet(g, pIn.X, pIn.Y + 2.5f, -1, returnColor, 0.8f * (float)Math.Sin(Math.PI * tIn));
          }
        }
        for (int k = 0; k < 2; k++) {
          // Two rings half a cycle apart with a 1.8 s period, each growing from 3 to 19 px past
          // the hub while fading out.
          float wave = (float)((now / 1.8 + k * 0.5) % 1d);
          float grow = 3f + wave * 16f;
          Fx.Stroke(g, new RectangleF(hub.X - grow, hub.Y - grow, hub.Width + 2f * grow, hub.Height + 2f * grow), 16f + grow, Fx.A(Fx.SecondAccent, 0.32f * (1f - wave)), 1.4f);
        }
        animating = true;
      }

      // вспышка сразу после подключения
      double sinceOn = (DateTime.Now - bOnAt).TotalSeconds;
      if (on && sinceOn < 1.2 && animOn) {
        float flash = (float)(sinceOn / 1.2);
        Fx.Fill(g, route, 18f, Fx.A(Fx.SecondAccent, 0.07f * (1f - flash)));
        float ring = 4f + flash * 34f;
        Fx.Stroke(g, new RectangleF(hub.X - ring, hub.Y - ring, hub.Width + 2f * ring, hub.Height + 2f * ring), 16f + ring, Fx.A(Fx.SecondAccent, 0.6f * (1f - flash)), 2.2f);
        animating = true;
      }

      // «Вы»
      using (SolidBrush userFill = new SolidBrush(Fx.Inset))
        g.FillEllipse(userFill, userRect);
      using (Pen userPen = new Pen(Fx.A(Fx.Ink, 0.12f), 1.5f))
        g.DrawEllipse(userPen, userRect);
      Icons.Draw(g, "user", new RectangleF(userRect.X + nodeD * 0.3f, userRect.Y + nodeD * 0.3f, nodeD * 0.4f, nodeD * 0.4f), Fx.Text, 1.7f);
      Fx.Center(g, "Вы", Fx.Semi(14f), Fx.Text, new RectangleF(userX - 80f, userRect.Bottom + 10f, 160f, 20f));

      // узел
      bool nodeFixed;
      double nodeMs;
      string nodeNote;
      // DisplayNode also returns the latency to show and an optional note that replaces the
      // number.
      RelayNode node = DisplayNode(out nodeFixed, out nodeMs, out nodeNote);
      float hubHot = Anim("h:rl:mid", Hot("rl:mid") ? 1f : 0f, 16f);
      if (on && viaNode && animOn) {
        float breath = 0.5f + 0.5f * pulse;
        Fx.Fill(g, new RectangleF(hub.X - 4f, hub.Y - 4f, hub.Width + 8f, hub.Height + 8f), 20f, Fx.A(Fx.SecondAccent, 0.06f * breath));
      }
      Fx.Fill(g, hub, 16f, Fx.Mix(Fx.CardHi, Fx.Inset, hubHot));
      Fx.Stroke(g, hub, 16f, viaNode ? Fx.A(Fx.SecondAccent, 0.45f) : Fx.A(Fx.Ink, 0.08f + 0.08f * hubHot), 1f);
      Fx.Center(g, node.Name, Fx.Bold(15f), Fx.Text, new RectangleF(hub.X + 6f, hub.Y + 10f, hub.Width - 12f, 22f));
      DrawFlag(g, new RectangleF(hubX - 15f, hub.Y + 38f, 30f, 20f), node.Country);
      // NaN is kept out of Anim; a real value is animated and then rounded to one decimal.
      if (!double.IsNaN(nodeMs))
        nodeMs = Math.Round((double)Anim("rl:ms", (float)nodeMs, 7f), 1);
      string msText = nodeNote ?? (double.IsNaN(nodeMs) ? "—" : Ms(nodeMs));
      Color msColor = nodeNote != null ? Fx.Muted2 : double.IsNaN(nodeMs) ? Fx.Muted2 : PingColor(nodeMs);
      Fx.Center(g, msText, nodeNote != null ? Fx.Semi(11.5f) : Fx.Bold(15f), msColor, new RectangleF(hub.X + 4f, hub.Bottom - 32f, hub.Width - 8f, 22f));
      // The hub is clickable only while off. It toggles the route menu and starts a route check if
      // none has run or is running for a selected app.
      if (bState == "off") {
        Reg("rl:mid", hub, () => {
          bRouteMenu = !bRouteMenu;
          if (bRoutes == null && !bRouteBusy && bSel != null)
            StartRouteCheck(null);
        });
      }

      // слоты
      for (int i = 0; i < 3; i++) {
        var slotId = slotIds[i];
        // A slot id with no matching app in bApps yields null and is drawn as an empty slot.
        BoostApp slotApp = slotId == null ? null : bApps.FirstOrDefault(app => app.Id == slotId);
        DrawSlot(g, i, slotRects[i], slotApp, slotOn[i], pulse);
      }

      // показатели
      float statsY = route.Bottom - (Compact ? 76 : 82);
      using (Pen sep = new Pen(Fx.A(Fx.Ink, 0.06f), 1f))
        g.DrawLine(sep, left, statsY - Gap, left + inner, statsY - Gap);
      int pingCount;
      // bPing is locked because it is shared; only its count is taken here.
      lock (bPing)
        pingCount = bPing.Count;
      // The direct route is the row without a node, and it is compared only when the connection
      // actually runs via a node.
      RouteRow direct = bRoutes == null ? null : bRoutes.FirstOrDefault(r => r.Node == null);
      double directMs = viaNode && direct != null && direct.Ok ? direct.Total : double.NaN;
      double gain = double.NaN;
      if (!double.IsNaN(ping) && !double.IsNaN(directMs)) {
        // k stays 0 until 0.4 s after connecting and reaches 1 at 2.0 s. At 1.2 s the raw value is
        // 0.5 before easing. The shown ping slides from the direct latency to the measured one, so
        // the gain grows from zero.
        float k = Ease((float)Math.Max(0d, Math.Min(1d, ((DateTime.Now - bOnAt).TotalSeconds - 0.4) / 1.6)));
        if (k < 1f && animOn) {
          ping = directMs + (ping - directMs) * k;
          animating = true;
        }
        // A positive gain means the node route is faster than the direct one.
        gain = directMs - ping;
      }
      string[] statNames = new string[] { viaNode ? "IP-адрес узла" : "Узел", "Задержка", "Принято", "Отправлено" };
      string[] statValues = new string[] {
        viaNode ? bActive.Node.Host : node.Title,
        on && !double.IsNaN(ping) ? Ms(ping) : on && pingCount >= 3 ? "нет ответа" : "—",
        viaNode && bStats != null ? Mb(Math.Max(0L, bStats.Rx - bRx0)) : "0 Б",
        viaNode && bStats != null ? Mb(Math.Max(0L, bStats.Tx - bTx0)) : "0 Б"
      };
      Color[] statColors = new Color[] {
        Fx.Text,
        on && !double.IsNaN(ping) ? PingColor(ping) : statValues[1] == "нет ответа" ? Fx.Amber : Fx.Muted2,
        viaNode ? Fx.Text : Fx.Muted2,
        viaNode ? Fx.Text : Fx.Muted2
      };
      float statW = inner / 4f;
      for (int i = 0; i < 4; i++) {
        Fx.Line(g, statNames[i], Fx.Reg(12.5f), Fx.Muted2, new RectangleF(left + i * statW, statsY, statW - 10f, 18f), StringAlignment.Near);
        Fx.Line(g, statValues[i], Fx.Bold(17f), statValues[i] == "—" ? Fx.Muted2 : statColors[i], new RectangleF(left + i * statW, statsY + 20f, statW - 10f, 26f), StringAlignment.Near);
        // The gain pill needs at least 1 ms and is drawn only if it fits inside the latency column
        // with 6 px to spare.
        if (i == 1 && on && gain >= 1d) {
          string gainText = "−" + Num(gain, 0) + " мс";
          Font gainFont = Fx.Semi(12f);
          float gainX = left + i * statW + Fx.Width(g, statValues[i], Fx.Bold(17f)) + 10f;
          float gainW = Fx.Width(g, gainText, gainFont) + 16f;
          if (gainX + gainW < left + (i + 1) * statW - 6f) {
            RectangleF pill = new RectangleF(gainX, statsY + 22f, gainW, 22f);
            Fx.Fill(g, pill, 11f, Fx.A(Fx.SecondAccent, 0.16f));
            Fx.Center(g, gainText, gainFont, Fx.SecondAccent, pill);
          }
        }
      }

      // библиотека
      y = route.Bottom + Gap;
      float libAppear = Appear(2);
      float tileW = Compact ? 136 : 150;
      float tileH = Compact ? 112 : 120;
      float tileGap = 12f;
      // Tiles per row, at least one. With width 700 and 150 px tiles plus 12 px gaps:
      // (700−48+12)/162 = 4.09, giving 4.
      int perRow = Math.Max(1, (int)((a.Width - 48f + tileGap) / (tileW + tileGap)));
      // One extra tile for the add button, which always comes last.
      int tiles = (bApps == null ? 0 : bApps.Count) + 1;
      // Ceiling division: 5 tiles at 4 per row need 2 rows.
      int rows = (tiles + perRow - 1) / perRow;
      RectangleF lib = new RectangleF(a.X, y + (1f - libAppear) * 18f, a.Width, 74f + rows * (tileH + tileGap) + 12f);
      Glass(g, lib, 0f);
      Fx.Line(g, "Библиотека", Fx.Bold(17f), Fx.Text, new RectangleF(lib.X + 24f, lib.Y + 20f, 300f, 24f), StringAlignment.Near);
      Fx.Line(g, "Игры, программы и браузеры, которые ускоряет EvraBex", Fx.Reg(12.5f), Fx.Muted2, new RectangleF(lib.X + 24f, lib.Y + 44f, lib.Width - 48f, 18f), StringAlignment.Near);
      for (int i = 0; i < tiles; i++) {
        // Tile appear indices start at 3 because 0–2 are used by the three cards above.
        float appearTile = Appear(3 + i);
        // Tile index i maps to column i % perRow and row i / perRow.
        RectangleF tile = new RectangleF(lib.X + 24f + i % perRow * (tileW + tileGap), lib.Y + 74f + i / perRow * (tileH + tileGap) + (1f - appearTile) * 10f, tileW, tileH);
        if (i == tiles - 1)
          DrawAddTile(g, tile);
        else
          DrawAppTile(g, bApps[i], tile);
      }

      y = lib.Bottom + (Compact ? 18 : 22);
      string moreText = bMore ? "Скрыть маршруты и параметры" : "Все маршруты и параметры";
      Link(g, "rl:more", a.X + 4f, y, moreText, () => { bMore = !bMore; });
      y += 34f;
      if (bMore) {
        // DrawRoutes returns the new bottom, and SectionStart advances y by reference, so the
        // blocks stack in order.
        y = DrawRoutes(g, new RectangleF(a.X, y, a.Width, 0f));
        SectionStart(g, a.X, ref y, a.Width, "Параметры", 2);
        Row(g, "Учить адреса программ", "EvraBex смотрит, куда подключаются программы из библиотеки — эти сети и пойдут через узел", Fx.Muted2, 60f, r => DrawLearnSwitch(g, r), false);
        Row(g, "Как это работает", "Только сети выбранной программы идут через узел WW (AmneziaWG), остальное — напрямую. После включения перезапустите программу", Fx.Muted2, 0f, r => { }, true);
      }
      // Menus are drawn after everything else so they overlap the page; the route menu is anchored
      // to the hub.
      if (bRouteMenu)
        DrawRouteMenu(g, hub);
      if (bSlotMenu >= 0)
        DrawSlotMenu(g);
      // This y is the bottom of the link or of the expanded block, whichever was drawn last.
      return y;
    }
  }
}
