/*
 * Draws the tweak-section pages of the main form with GDI+ and wires their click handlers.
 * DrawTweakPage works down a section: it draws the title, the restore-all and apply-all buttons, a
 * progress ring, an admin banner, the power-scheme line and a grid of tweak and action tiles. It
 * adds a network test card for "ping" and the apps and frame cards for "fps". TweakRow and
 * ActionRow draw list rows whose state comes from tweakNow, the Journal and TweakOffer.
 * NetTestCard shows either the running test or the last saved run. AppsCard and CloseSelectedNow
 * manage the picked background processes. Handlers are registered while drawing and run later on
 * click, mostly ending with RefreshTweaks and a Toast.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.Threading;

namespace EvraBex {
  internal partial class MainForm : Form {

    // --- общий ряд настройки: информер + воздействие + состояние ------------

    void TweakRow(Graphics g, Tweak t, RectangleF r, bool last) {
      // now stays null when tweakNow has no entry for this tweak; every later state check treats
      // null as "value not read yet".
      string now;
      tweakNow.TryGetValue(t.Id, out now);
      string unavail = TweakUnavailable(t);
      bool applied = Journal.IsApplied(t.Id);
      bool offer = TweakOffer(t);
      // done means the current value already meets the target without a journal entry; it needs a
      // known value and no unavailability reason, and is forced false once the tweak is journaled.
      bool done = !applied && now != null && unavail == null && IsDone(t, now);
      // Partial is also false when applied or in bDemo, so at most one of applied, done and
      // partial drives the row's tone and controls.
      bool partial = !applied && offer && now != null && !bDemo && t.Partial(now);

      string id = "trow:" + t.Id;
      Reg(id, r, null);
      // The highlight targets 1 while the row or any of its own controls (apply, restore, info) is
      // hot, so hovering a button keeps the row highlighted.
      float hh = Anim("h:" + id, Hot(id) || Hot("ta:" + t.Id) || Hot("tr:" + t.Id)
      || Hot("ti:" + t.Id) ? 1 : 0, Gap);
      // Below 0.01 the fading highlight is skipped rather than drawn almost invisibly.
      if (hh > 0.01f)
        Fx.Fill(g, new RectangleF(r.X + 8, r.Y + 4, r.Width - Gap, r.Height - 8),
        12, Fx.A(Fx.Ink, 0.03f * hh));

      const float size = 38;
      // The icon is centred in the first 66 px of the row, not the whole height: at height 90 the
      // offset is (66 - 38) / 2 = 14, so tall rows keep the icon beside the title.
      var box = new RectangleF(r.X + 20, r.Y + (Math.Min(r.Height, 66f) - size) / 2f,
      size, size);
      // The icon tile is filled only for applied, done or partial; otherwise an inset box with a
      // faint outline is drawn and the icon uses Text2.
      Color tone = applied || done ? Fx.SecondAccent : partial ? Fx.Amber : Fx.Accent;
      if (applied || done || partial) Fx.Tile(g, box, 11, tone, 1);
      else {
        Fx.Fill(g, box, 11, Fx.Inset);
        using (var pen = new Pen(Fx.A(Fx.Ink, 0.06f))) using (var br = Fx.Round(
        box, 11)) g.DrawPath(pen, br);
      }
      Icons.Draw(g, TweakIcon(t),
      new RectangleF(box.X + 9, box.Y + 9, 20, 20),
      (applied || done || partial) ? tone : Fx.Text2, 1.8f);

      float tx = r.X + 72;
      float acx = Compact ? 200 : 230;
      // Text width subtracts the 72 px left inset, 24 px right margin, the action area and a 12 px
      // gap; for width 900 non-compact that is 900 - 96 - 230 - 12 = 562.
      float tw = r.Width - 96 - acx - 12;
      Font tf = Fx.Semi(14);
      // The title is capped at tw - 26 so the info icon placed 8 px after it still fits inside the
      // text column.
      float nw = Math.Min(tw - 26, Fx.Width(g, t.Title, tf));
      Fx.Line(g, t.Title, tf, Fx.Text,
      new RectangleF(tx, r.Y + 12, nw + 4, 22), StringAlignment.Near);
      var info = new RectangleF(tx + nw + 8, r.Y + 15, Gap, Gap);
      Icons.Draw(g, "info", info, Hot("ti:" + t.Id) ? Fx.Text : Fx.Muted, 1.5f);
      // The info hit area is 24 × 24 starting 4 px left of and above the icon, larger than the
      // drawn glyph.
      Reg("ti:" + t.Id,
      new RectangleF(info.X - 4, info.Y - 4, 24, 24), delegate() { ShowTweakInfo(t); });

      string body = t.Desc;
      // The current value is appended only when the tweak is offered and its value is known.
      if (offer && now != null) body += " · сейчас: " + t.Describe(now);
      Fx.Line(g, body, Fx.Reg(12.5f), Fx.Muted2, new RectangleF(tx, r.Y + 35, tw, 19),
      StringAlignment.Near);

      if (t.Warn != null) {
        Icons.Draw(g, "warn", new RectangleF(tx, r.Y + 55, 13, 13), Fx.Amber, 1.6f);
        Fx.Line(g, t.Warn, Fx.Semi(12f), Fx.Amber,
        new RectangleF(tx + 18, r.Y + 52, tw - 18, 18), StringAlignment.Near);
      }

      const float bh = 36;
      // The action area is vertically centred in the row and anchored 24 px from the right edge.
      float by = r.Y + (r.Height - bh) / 2f;
      var ar = new RectangleF(r.Right - 24 - acx, by, acx, bh);
      if (applied || done) {
        // Restore appears only for journaled tweaks while the row is hot; tweaks that are merely
        // done have no journal entry and always show the label.
        bool onRow = applied && (Hot(id) || Hot("tr:" + t.Id) || Hot("ti:" + t.Id));
        if (onRow) Button(g, "tr:" + t.Id,
        new RectangleF(ar.Right - 116, ar.Y, 116, bh), "Вернуть", "restore", 3, true,
        delegate() { RestoreOne(t); });
        else {
          Font sf = Fx.Semi(13.5f);
          const string appliedLabel = "Применено";
          // The label is right-aligned by measuring its width, with the check mark placed 22 px to
          // the left of the text.
          float cw = Fx.Width(g, appliedLabel, sf);
          float right = ar.Right - 8;
          Icons.Draw(g, "check", new RectangleF(right - cw - 22, ar.Y + 10, 15, 15),
          Fx.SecondAccent, 2.2f);
          Fx.Line(g, appliedLabel, sf, Fx.SecondAccent,
          new RectangleF(right - cw, ar.Y, cw + 6, bh), StringAlignment.Near);
          if (applied && t.Note != null && !Compact)
            Fx.Line(g, t.Note, Fx.Reg(11.5f), Fx.Muted2,
            new RectangleF(ar.X - 40, ar.Y + 26, ar.Width + 32, Gap),
            StringAlignment.Far);
        }
      } else if (offer) {
        // The admin hint is drawn to the left of the apply button, which is still shown and
        // clickable.
        if (t.NeedsAdmin && !TweakAdmin && !Compact) {
          Fx.Line(g, "нужен админ", Fx.Reg(12f), Fx.Muted,
          new RectangleF(ar.X, ar.Y, ar.Width - 140, bh), StringAlignment.Far);
        }
        // A partially applied tweak gets a wider amber pill; both variants call ApplyOne.
        if (partial) AmberPill(g, "ta:" + t.Id,
        new RectangleF(ar.Right - 132, ar.Y, 132, bh), "Применить",
        delegate() { ApplyOne(t); });
        else Button(g, "ta:" + t.Id,
        new RectangleF(ar.Right - 124, ar.Y, 124, bh), "Применить", null, 1, true,
        delegate() { ApplyOne(t); });
      } else if (unavail != null) {
        // When a reason is known, it replaces the action control.
        Fx.Wrap(g, unavail, Fx.Reg(12f), Fx.Muted,
        new RectangleF(ar.X, ar.Y - 2, ar.Width, 40), 2);
      } else {
        // Not applied, not done, not offered and no reason: the row is treated as still being
        // checked, which covers a value that has not been read yet.
        Spinner(g, ar.Right - 20, ar.Y + 10, 16, Fx.Muted2);
        Fx.Line(g, "Проверяем…", Fx.Reg(12.5f), Fx.Muted2,
        new RectangleF(ar.X, ar.Y, ar.Width - 30, bh), StringAlignment.Far);
      }
      // The last row has no separator; the line starts at x + 72 to align with the text column.
      if (!last) using (var pen = new Pen(Fx.A(Fx.Ink, 0.05f))) g.DrawLine(
      pen, r.X + 72, r.Bottom, r.Right - 24, r.Bottom);
    }

    void AmberPill(Graphics g, string id, RectangleF r0, string text,
      Action act) {
      // Hover fade drives the fill alpha from 0.16 up to 0.24.
      float hh = Anim("h:" + id, Hot(id) ? 1 : 0, 18f);
      RectangleF r = Pressed(id, r0, true);
      Fx.Fill(g, r, r.Height / 2, Fx.A(Fx.Amber, 0.16f + 0.08f * hh));
      DrawRipple(g, id, r, r.Height / 2, Fx.Amber);
      Fx.Center(g, text, Fx.Semi(13.5f), Fx.Amber, r);
      // The unpressed rectangle r0 is registered, so the hit area does not move while Pressed
      // shifts the drawn pill.
      Reg(id, r0, act);
    }

    /// <summary>
    /// Resolution order: an explicit TweakIcons entry by id, then the entry in fine at the same
    /// index as the tweak's section in Catalog.Sections, and "settings" for a section not in that
    /// list.
    /// </summary>
    static string TweakIcon(Tweak t) {
      var fine = new string[] { "pc", "net", "fps", "cpu", "input", "power" };
      string icon;
      if (TweakIcons.TryGetValue(t.Id, out icon)) return icon;
      int at = Array.IndexOf(Catalog.Sections, t.Section);
      return at < 0 ? "settings" : fine[at];
    }

    void ActionRow(Graphics g, QuickAction qa, RectangleF r, bool last) {
      const float size = 38;
      // Unlike TweakRow, the icon box is centred over the full row height.
      var box = new RectangleF(r.X + 20, r.Y + (r.Height - size) / 2f, size, size);
      Fx.Fill(g, box, 11, Fx.Inset);
      using (var pen = new Pen(Fx.A(Fx.Ink, 0.06f)))
      using (var br = Fx.Round(box, 11)) g.DrawPath(pen, br);
      string icon;
      Icons.Draw(g, TweakIcons.TryGetValue(qa.Id, out icon) ? icon : "settings",
      new RectangleF(box.X + 9, box.Y + 9, 20, 20), Fx.Text2, 1.8f);

      float tx = r.X + 72;
      float abw = Compact ? 200 : 230;
      Fx.Line(g, qa.Title, Fx.Bold(14.5f), Fx.Text,
      new RectangleF(tx, r.Y + 12, r.Width - 96 - abw, 22), StringAlignment.Near);
      Fx.Line(g, qa.Desc, Fx.Reg(12.5f), Fx.Muted2,
      new RectangleF(tx, r.Y + 35, r.Width - 108 - abw, 19), StringAlignment.Near);

      const float abh = 36;
      var ar = new RectangleF(r.Right - 24 - 124, r.Y + (r.Height - abh) / 2f,
      124, abh);
      // While this action runs, a spinner replaces its button; other actions' buttons get false
      // for actionBusy == null, so only one action runs at a time.
      if (actionBusy == qa.Id)
        Spinner(g, ar.X + 54, ar.Y + 10, 16, Fx.Accent);
      else {
        // Elevation is checked with FrameCapture.Elevated() here, not TweakAdmin.
        if (qa.NeedsAdmin && !FrameCapture.Elevated() && !Compact)
          Fx.Line(g, "нужен админ", Fx.Reg(12f), Fx.Muted,
          new RectangleF(ar.X - 110, ar.Y, 100, abh), StringAlignment.Far);
        Button(g, "qa:" + qa.Id, ar, qa.Button, null, 1, actionBusy == null,
        delegate() { RunAction(qa); });
      }
      if (!last) using (var pen = new Pen(Fx.A(Fx.Ink, 0.05f))) g.DrawLine(
      pen, r.X + 24, r.Bottom, r.Right - 24, r.Bottom);
    }

    // --- раздел как страница: заголовок, карточки-настройки, действия -----

    float DrawTweakPage(Graphics g, RectangleF a, string sec) {
      {
        // A section key missing from Catalog.Sections is shown as its own title.
        int si = Array.IndexOf(Catalog.Sections, sec);
        string title = si >= 0 ? Catalog.SectionNames[si] : sec;
        float y = PageTitle(g, a, title, sec == "fps" || sec == "cpu");

        // The first paint with no values starts a refresh; tweaksBusy stops repeated paints from
        // starting another.
        if (tweakNow.Count == 0 && !tweaksBusy) RefreshTweaks();

        var tweaks = Catalog.All.Where(delegate(Tweak t) {
          return t.Section == sec;
        }).ToList();
        var actions = Catalog.Actions.Where(delegate(QuickAction q) {
          return q.Section == sec;
        }).ToList();
        // только записи журнала этого раздела: «Вернуть всё» не должно
        // тянуться к записям других разделов
        var mine = Journal.Load().Where(delegate(JournalEntry j) {
          return tweaks.Any(delegate(Tweak t) { return t.Id == j.Id; });
        }).ToList();
        // Counts the tweaks that can be applied right now; the apply-all handler re-runs this same
        // predicate when clicked.
        int offerN = tweaks.Count(delegate(Tweak t) {
          return TweakOffer(t) && (!t.NeedsAdmin || TweakAdmin);
        });
        // Header buttons are laid out right to left, with x moving left past each button and gap.
        float x = a.Right;
        if (mine.Count > 0) {
          float bw = Fx.Width(g, "Вернуть всё (" + mine.Count + ")",
          Fx.Semi(13f)) + 48;
          x -= bw;
          Button(g, "pg:restore",
          new RectangleF(x, a.Y + (Compact ? 4 : 7), bw, 36),
          "Вернуть всё (" + mine.Count + ")", "restore", 3, true, delegate() {
        // с конца: последняя запись восстановится первой
        foreach (var j in mine.AsEnumerable().Reverse()) {
          // Only journal ids that still resolve to a tweak are restored; mine is the list built at
          // paint time.
          Tweak t = Journal.Find(j.Id);
          if (t != null) Journal.Restore(t.Id);
        }
        RefreshTweaks(); Toast("Раздел «" + title
        + "»: настройки возвращены", true);
      });
          x -= 10;
        }
        // Apply-all appears only for two or more candidates, since a single one has its own
        // button.
        if (offerN > 1) {
          string all = "Применить всё (" + offerN + ")";
          float bw = Fx.Width(g, all, Fx.Semi(13f)) + 48;
          x -= bw;
          Button(g, "pg:all",
          new RectangleF(x, a.Y + (Compact ? 4 : 7), bw, 36),
          all, "check", 1, true, delegate() {
        int n = 0;
        // Candidates are filtered again at click time because offers or admin state may have
        // changed since the paint; Apply returning null counts as success.
        foreach (Tweak tweak in tweaks.Where(delegate(Tweak t) {
          return TweakOffer(t) && (!t.NeedsAdmin || TweakAdmin);
        }).ToList()) if (Journal.Apply(tweak) == null) n++;
        // The flow moves to "applied" only if something was applied, flowBefore is set and the
        // flow was at measured or compared.
        if (n > 0 && flowBefore != null && (flow == "measured"
        || flow == "compared")) flow = "applied";
        RefreshTweaks(); Toast("Применено: " + n
        + ". Исходные значения сохранены в журнале", n > 0);
      });
        }

        if (tweakNow.Count > 0) {
          int total;
          int done = SectionDone(sec, out total);
          float rs = Compact ? 40 : 46;
          // When header buttons exist, the ring sits 14 px further left of them; it is centred in
          // a 50 px band (44 when compact).
          if (offerN > 1 || mine.Count > 0) x -= 14;
          ProgressRing(g, new RectangleF(x - rs,
          a.Y + ((Compact ? 44 : 50) - rs) / 2f, rs, rs), done, total, sec);
        }

        // The card is passed height 0 and sizes itself; its returned bottom becomes the new y.
        if (sec == "ping")
          y = NetTestCard(g, new RectangleF(a.X, y, a.Width, 0)) + Gap;

        // The banner shows when any tweak here needs admin and TweakAdmin is false; y then
        // advances 64 (48 px banner plus 16 spacing).
        if (tweaks.Any(delegate(Tweak t) { return t.NeedsAdmin; })
        && !TweakAdmin) {
          var nb = new RectangleF(a.X, y, a.Width, 48);
          Fx.Fill(g, nb, 14, Fx.WarnBg);
          Icons.Draw(g, "info", new RectangleF(nb.X + 18, nb.Y + 15, 18, 18),
          Fx.Amber, 1.6f);
          // The text width leaves room for the 224 px restart button plus margins.
          Fx.Line(g, Compact
          ? "Системные настройки — только от имени администратора"
          : "Часть настроек этого раздела системная — их можно применить только от имени администратора",
          Fx.Reg(13f), Fx.Text2,
          new RectangleF(nb.X + 46, nb.Y, nb.Width - 46 - 236, nb.Height),
          StringAlignment.Near);
          Button(g, "pg:admin",
          new RectangleF(nb.Right - 8 - 224, nb.Y + 6, 224, 36),
          "Перезапустить от админа", null, 1, true, RestartElevated);
          y += 64;
        }

        if (sec == "power") {
          string schemeNow;
          // The scheme name comes from the power.high tweak's Describe; "…" stays until both the
          // tweak and its value are known.
          tweakNow.TryGetValue("power.high", out schemeNow);
          Tweak hi = Catalog.All.FirstOrDefault(
          delegate(Tweak t) { return t.Id == "power.high"; });
          Fx.Line(g, "Активная схема: " + (schemeNow == null || hi == null ? "…"
          : hi.Describe(schemeNow)) + " · параметры ниже меняются внутри активной схемы",
          Fx.Reg(13f), Fx.Muted2, new RectangleF(a.X + 4, y, a.Width, 20),
          StringAlignment.Near);
          y += 30;
        }

        // карточки-настройки в 2-3 колонки
        int cols = a.Width < 760 ? 2 : 3;
        // Column width splits the space minus gaps: width 900 gives 3 columns of (900 - 28) / 3 ≈
        // 290.7.
        float gap = 14, cw = (a.Width - gap * (cols - 1)) / cols;
        float ch = Compact ? 196 : 206;
        int items = tweaks.Count + actions.Count;
        for (int i = 0; i < items; i++) {
          // Row-major grid with tweaks first, then actions continuing in the same grid.
          var rr = new RectangleF(a.X + i % cols * (cw + gap),
          y + i / cols * (ch + gap), cw, ch);
          if (i < tweaks.Count) TweakTile(g, tweaks[i], rr);
          else ActionTile(g, actions[i - tweaks.Count], rr);
        }
        // Uses ceiling division for rows: 7 items in 3 columns gives (7 + 2) / 3 = 3 rows; with
        // zero items y just moves by Gap - gap.
        y += (items + cols - 1) / cols * (ch + gap) - gap + Gap;

        if (sec == "fps") {
          y = AppsCard(g, new RectangleF(a.X, y, a.Width, 0)) + Gap;
          y = FrameCard(g, new RectangleF(a.X, y, a.Width, 0)) + Gap;
        }
        // Returns the content bottom without the trailing Gap.
        return y - Gap;
      }
    }

    // --- карточка теста сети: вердикт, 3 стадии, показатели ------------------

    float NetTestCard(Graphics g, RectangleF a) {
      {
        // во время прогона показываем живой; иначе — последний сохранённый
        bool live = netBusy && liveRun != null;
        // liveRun.Copy() is used while a test runs with a live run; otherwise lastRun, which may
        // be null.
        NetRun run = live ? liveRun.Copy() : lastRun;
        float ch = Compact ? 214 : 226;
        var card = new RectangleF(a.X, a.Y, a.Width, ch);
        Fx.Card(g, card, 0);

        float cx = card.X + 28, cw = card.Width - 56;

        var btn = new RectangleF(card.Right - 28 - (Compact ? 190 : 210),
        card.Y + 22, Compact ? 190 : 210, 46);
        // A live run shows a fixed "run" verdict that switches text once cancel is requested;
        // otherwise NetVerdict rates the saved run.
        Verdict v = live ? new Verdict {
          Text = CancelRequested ? "Останавливаем тест…" : "Идёт проверка сети",
          C = Fx.Text,
          Level = "run"
        } : NetVerdict(run);
        float shift = 0;
        // A coloured dot and a 24 px title shift appear only for finished verdicts whose level is
        // not "none".
        if (!live && v.Level != "none") {
          Dot(g, cx + 2, card.Y + 41, v.C, 11);
          shift = 24;
        }
        Fx.Line(g, v.Text, Fx.Semi(Compact ? 21 : 23), Fx.Text,
        new RectangleF(cx + shift, card.Y + 22, btn.X - cx - shift - Gap, 36),
        StringAlignment.Near);
        Fx.Line(g, "Тест до роутера и тестового хоста " + Target().Address
        + " · прямое подключение", Fx.Reg(12.5f), Fx.Muted2,
        new RectangleF(cx, card.Y + 56, btn.X - cx - Gap, 20), StringAlignment.Near);
        // Three button states: a run started from "home" shows a disabled wait button, other runs
        // can be cancelled until cancel is requested, and idle offers start.
        if (netBusy && netOrigin == "home")
          Button(g, "net:wait", btn, "Идёт проверка…", null, 1, false, null);
        else if (netBusy) {
          Button(g, "net:cancel", btn,
          CancelRequested ? "Останавливаем…" : "Отменить", "stop", 1,
          !CancelRequested, CancelNet);
        } else Button(g, "net:start", btn, "Запустить тест", "play", 0, true,
          delegate() {
            // viewRunId is cleared before starting a run with origin "net".
            viewRunId = null; StartNet("net");
          });

        // Стадии
        var stages = Stages(run, live);
        float ty = card.Y + 92;
        // Three stage columns share cw minus two 24 px gaps: cw 800 gives (800 - 48) / 3 ≈ 250.7,
        // and sx advances by cw3 + 24.
        float cw3 = (cw - 48f) / 3f;
        float sx = cx;
        for (int i = 0; i < 3; i++) {
          StageIcon(g, stages[i].State, sx, ty + 2, 28);
          Fx.Line(g, stages[i].Name, Fx.Semi(14f),
          (stages[i].State == "wait" || stages[i].State == "skip") ? Fx.Muted2
          : Fx.Text, new RectangleF(sx + 38, ty - 1, cw3 - 44, 20),
          StringAlignment.Near);
          Fx.Line(g, stages[i].Note, Fx.Reg(12.5f),
          stages[i].State == "fail" ? Fx.FailText : Fx.Muted2,
          new RectangleF(sx + 38, ty + 18, cw3 - 44, 18), StringAlignment.Near);
          // Chevrons are drawn only between columns, not after the third.
          if (i < 2) Icons.Draw(g, "chevright",
            new RectangleF(sx + cw3 + 6, ty + 9, 14, 14), Fx.Muted, 1.8f);
          sx += cw3 + 24;
        }

        // Показатели до внешнего хоста
        var p = run == null ? null : run.External;
        float ty2 = card.Bottom - (Compact ? 62 : 66);
        using (var pen = new Pen(Fx.A(Fx.Ink, 0.05f)))
          g.DrawLine(pen, cx, ty2 - 12, cx + cw, ty2 - 12);
        string[] labs = { "Медиана", "p95", "Джиттер", "Без ответа" };
        // Dashes appear when there is no run or no packets were sent to the external host.
        string[] vals = p == null || p.Sent == 0
        ? new[] { "—", "—", "—", "—" }
        : new[] { Ms(p.Median), Ms(p.P95), Ms(p.Jitter), Num(p.LossPct, 1) + " %" };
        float linkW = Fx.Width(g, "Детали теста", Fx.Semi(13f)) + 22;
        // The four metric columns share the width left after the details link and a 20 px gap.
        float w = (cw - linkW - 20) / 4;
        for (int i = 0; i < 4; i++) {
          Fx.Line(g, vals[i], Fx.Semi(Compact ? 17 : 19), Fx.Text,
          new RectangleF(cx + w * i, ty2, w - 10, 26), StringAlignment.Near);
          Fx.Line(g, labs[i]
          + (i == 0 && p != null ? " · до " + p.Address : ""),
          Fx.Reg(12f), Fx.Muted2, new RectangleF(cx + w * i, ty2 + 26, w - 10, 18),
          StringAlignment.Near);
        }
        // The details link is hidden during a live run; clicking it also resets scrolling.
        if (!live) Link(g, "net:details", card.Right - 28 - linkW, ty2 + 10,
          "Детали теста",
        delegate() { netDetails = true; scrollY = 0; });
        return card.Bottom;
      }
    }

    // --- нагрузка ПК замерялась один раз: список и кнопка закрытия ----------

    float AppsCard(Graphics g, RectangleF a) {
      var c = new RectangleF(a.X, a.Y, a.Width, 86);
      Fx.Card(g, c, 0);
      float x = c.X + 24;
      List<ProcInfo> heavy = Closable();
      // Subtitle priority: picked processes, then no sample yet (busy or not), then up to three
      // heavy processes with a remainder count, then none.
      string sub = procPicked.Count > 0
      ? "Выбрано: " + string.Join(", ", procPicked.Select(
      delegate(string n) { return Pretty(n); }).ToArray())
      + " — закроются штатно, работу можно сохранить"
      : procs == null
      ? (procBusy ? "Собираем нагрузку ПК…" : "Нагрузка ещё не замерялась")
      : heavy.Count > 0
      ? "С заметной нагрузкой: " + string.Join(", ", heavy.Take(3).Select(
      delegate(ProcInfo p) { return Pretty(p); }).ToArray())
      + (heavy.Count > 3 ? " и ещё " + (heavy.Count - 3) : "")
      : "Заметной фоновой нагрузки нет";
      float w = Compact ? 120 : 132;
      // Width for the close button is reserved only when something is picked.
      float cw = procPicked.Count > 0 ? (Compact ? 150 : 170) : 0;
      Fx.Line(g, "Фоновые приложения", Fx.Semi(14f), Fx.Text,
      new RectangleF(x, c.Y + 20, c.Width - 48 - w - cw - 20, 22),
      StringAlignment.Near);
      Fx.Line(g, sub, Fx.Reg(12.5f), Fx.Muted2,
      new RectangleF(x, c.Y + 44, c.Width - 48 - w - cw - 20, 19),
      StringAlignment.Near);
      var br = new RectangleF(c.Right - 24 - w, c.Y + 25, w, 36);
      Button(g, "apps:open", br, "Выбрать", "apps", 1, true, delegate() {
        fpsApps = true; scrollY = 0;
        // Opening the picker starts a sample only if none was taken before.
        if (procs == null) StartProcSample();
      });
      if (procPicked.Count > 0)
        Button(g, "apps:close",
        new RectangleF(br.X - 10 - cw, c.Y + 25, cw, 36),
        "Закрыть (" + procPicked.Count + ")", "check", 0, true,
        CloseSelectedNow);
      return c.Bottom;
    }

    public void CloseSelectedNow() {
      // The current process's session id is passed with each name to SysProbe.CloseGracefully.
      int sid = System.Diagnostics.Process.GetCurrentProcess().SessionId;
      int closing = 0;
      var failed = new List<string>();
      // Iterates a ToList snapshot of procPicked; a null error string counts as a request sent.
      foreach (var name in procPicked.ToList()) {
        string err = SysProbe.CloseGracefully(name, sid);
        if (err == null) closing++;
        else failed.Add(Pretty(name) + ": " + err);
      }
      // The selection is cleared whatever the outcome.
      procPicked.Clear();
      // On any success the toast shows the count and the number of failures; otherwise it lists
      // every failure with its reason.
      Toast(closing > 0
      ? "Запрос на закрытие отправлен: " + closing
      + (failed.Count > 0 ? " · не вышло: " + failed.Count : "")
      : "Не закрыто: " + string.Join("; ", failed.ToArray()), closing > 0);
      // A pool thread waits 1.5 s without blocking the UI, then marshals StartProcSample back
      // through SafeInvoke so the list reflects the closures.
      ThreadPool.QueueUserWorkItem(delegate {
        Thread.Sleep(1500);
        SafeInvoke(new Action(StartProcSample));
      });
    }
  }
}
