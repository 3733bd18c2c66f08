/*
 * Renders the main window's profile and settings page and runs the background ping work behind it.
 * Each drawing helper paints a control and registers its hit rectangle through Reg with a click
 * action. Most choices go through SetUi, which writes the config, saves it and reapplies the whole
 * appearance. Volume drags go through DragTo while moving and DragEnd on release. Region
 * measurement and the traffic monitor run on background threads and hand results back through
 * SafeInvoke, where the monGen counter lets stale monitor threads drop their samples.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace EvraBex
{
    partial class MainForm : Form
    {
        // === Команды интерфейса ===
        public void ApplyAppearance()
        {
            // The theme is applied first so that BackColor and the input colours below read the
            // new palette from Fx.
            Fx.ApplyTheme(cfg.GetBool("ui.light", false), AccentChoice(), SecondChoice());
            animOn = cfg.GetBool("ui.anim", true);
            bgAnimOn = cfg.GetBool("ui.bganim", true);
            rippleOn = cfg.GetBool("ui.ripple", true);
            Sounds.Enabled = cfg.GetBool("ui.sounds", true);
            Sounds.Configure(cfg.GetInt("ui.soundset", 0), cfg.GetInt("ui.volume", 60));
            BackColor = Fx.Content;
            if (input != null) { input.BackColor = Fx.Inset; input.ForeColor = Fx.Text; }
            Invalidate();
        }
        void SetUi(string key, string value)
        {
            // Every change is saved at once and then the whole appearance is reapplied, so one
            // setter covers theme, colours, animation flags and sound settings.
            cfg.Set(key, value);
            cfg.Save();
            ApplyAppearance();
        }
        // Переключатель с сегментом, который скользит за выбором
        void Segmented(Graphics g, string id, RectangleF r, string[] items, int sel, Action<int> pick)
        {
            Fx.Fill(g, r, r.Height / 2, Fx.Inset);
            // The 6 px is a 3 px inset on each side. For example, a width of 186 with 3 items
            // gives 60 px segments.
            float segW = (r.Width - 6) / items.Length;
            // Anim returns an eased, possibly fractional index moving toward sel, so the pill
            // slides between segments; x = 0.5 puts it halfway between the first and second.
            float x = Anim("seg:" + id, sel, 16);
            var pill = new RectangleF(r.X + 3 + segW * x, r.Y + 3, segW, r.Height - 6);
            Fx.Fill(g, pill, pill.Height / 2, Fx.Accent);
            for (int i = 0; i < items.Length; i++)
            {
                var seg = new RectangleF(r.X + 3 + segW * i, r.Y + 3, segW, r.Height - 6);
                // m is 1 when the pill sits on this segment and reaches 0 one segment away,
                // blending the label toward the on-accent colour. With x = 0.25, segment 0 gets
                // 0.75 and segment 1 gets 0.25.
                float m = 1 - Math.Min(1, Math.Abs(x - i));
                Fx.Center(g, items[i], Fx.Semi(12.5f), Fx.Mix(Hot(id + ":" + i) ? Fx.Text : Fx.Text2, Fx.OnAccent, m), seg);
                // A per-iteration copy, because a C# for-loop variable is shared by all closures
                // and every click would otherwise see the final value of i.
                int k = i;
                Reg(id + ":" + i, seg, () => pick(k));
            }
        }
        // Ряд кружочков: выбранный расходится колечком
        void Swatches(Graphics g, string id, RectangleF r, Fx.Swatch[] list, Color cur, Action<Color> pick, bool custom)
        {
            // The row is right-aligned. Each circle takes 22 + 8 px, and one pad is added back
            // because the last circle needs no trailing gap; 5 swatches plus the custom one start
            // at Right − 172.
            float s = 22, pad = 8, x = r.Right - (list.Length + (custom ? 1 : 0)) * (s + pad) + pad;
            float cy = r.Y + r.Height / 2;
            foreach (var sw in list)
            {
                // Colours are compared by ARGB value so that a named preset and the same colour
                // parsed from hex count as equal.
                bool on = sw.C.ToArgb() == cur.ToArgb();
                string k = id + ":" + sw.Name;
                float h = Anim("h:" + k, Hot(k) ? 1 : 0, 18);
                float sel = Anim("s:" + k, on ? 1 : 0, 16);
                // Hover grows the circle by up to 3 px; the selection ring is drawn 4 px outside
                // it and fades in with sel.
                float d = s + 3 * h;
                if (sel > 0.01f)
                {
                    using (var pen = new Pen(Fx.A(sw.C, sel), 2))
                        g.DrawEllipse(pen, x + s / 2 - d / 2 - 4, cy - d / 2 - 4, d + 8, d + 8);
                }
                using (var br = new SolidBrush(sw.C))
                    g.FillEllipse(br, x + s / 2 - d / 2, cy - d / 2, d, d);
                // Very light colours get a faint outline so the circle stays visible against the
                // surface.
                if (Fx.Luma(sw.C) > 0.85f)
                    using (var pen = new Pen(Fx.A(Fx.Ink, 0.25f), 1))
                        g.DrawEllipse(pen, x + s / 2 - d / 2, cy - d / 2, d, d);
                var c = sw.C;
                // The hit area is 6 px wider and 10 px taller than the circle, which makes small
                // targets easier to click.
                Reg(k, new RectangleF(x - 3, cy - s / 2 - 5, s + 6, s + 10), () => pick(c));
                x += s + pad;
            }
            if (!custom) return;
            // «Свой цвет…» — палитра Windows
            string ck = id + ":custom";
            // If the current colour matches no preset it is a custom pick: the dashed circle is
            // filled with it instead of showing a plus.
            bool any = list.Any(q => q.C.ToArgb() == cur.ToArgb());
            using (var pen = new Pen(Hot(ck) ? Fx.Text : Fx.Muted2, 1.4f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawEllipse(pen, x, cy - s / 2, s, s);
            if (!any) using (var br = new SolidBrush(cur)) g.FillEllipse(br, x + 4, cy - s / 2 + 4, s - 8, s - 8);
            else Icons.Draw(g, "plus", new RectangleF(x + 5, cy - s / 2 + 5, s - 10, s - 10), Fx.Text2, 1.6f);
            Reg(ck, new RectangleF(x - 3, cy - s / 2 - 5, s + 6, s + 10), () =>
            {
                // The dialog opens on the current colour, and pick runs only on OK, so cancelling
                // changes nothing.
                using (var cd = new ColorDialog { Color = cur, FullOpen = true, AnyColor = true })
                    if (cd.ShowDialog(this) == DialogResult.OK) pick(cd.Color);
            });
        }
        // Переключатель со скользящим ползунком
        void AnimToggle(Graphics g, string id, RectangleF r, bool on, Action flip)
        {
            float x = Anim("tg:" + id, on ? 1 : 0, 16), h = Anim("h:" + id, Hot(id) ? 1 : 0, 18);
            // The switch is a fixed 44×22 at the row's right edge; x drives the knob position and
            // h the hover look.
            Fx.Toggle(g, new RectangleF(r.Right - 44, r.Y + 7, 44, 22), x, h);
            // The hit area extends 200 px to the left and 10 px above and below, so clicking the
            // row's label area also flips the switch.
            Reg(id, new RectangleF(r.X - 200, r.Y - 10, r.Width + 200, r.Height + 20), () => flip());
        }
        // Громкость: полоска с заливкой и тянущимся ползунком
        void Slider(Graphics g, string id, RectangleF r, int value, bool enabled)
        {
            // 44 px on the right are kept for the percent label.
            var track = new RectangleF(r.X, r.Y + r.Height / 2 - 3, r.Width - 44, 6);
            Fx.Fill(g, track, 3, Fx.Inset);
            float t = value / 100f;
            // The fill is at least 6 px so the rounded end still shows at 0 %.
            Fx.Fill(g, new RectangleF(track.X, track.Y, Math.Max(6, track.Width * t), track.Height), 3,
                enabled ? Fx.Accent : Fx.Muted);
            // The knob grows while hovered or while this slider is being dragged.
            float h = Anim("h:" + id, (Hot(id) || dragId == id) ? 1 : 0, 18);
            float d = 16 + 4 * h, cx = track.X + track.Width * t;
            // A translucent shadow drawn 1 px lower sits under the knob.
            using (var sh = new SolidBrush(Color.FromArgb(50, 0, 0, 0)))
                g.FillEllipse(sh, cx - d / 2, r.Y + r.Height / 2 - d / 2 + 1, d, d);
            using (var br = new SolidBrush(Fx.Light ? Color.White : Fx.Text))
                g.FillEllipse(br, cx - d / 2, r.Y + r.Height / 2 - d / 2, d, d);
            Fx.Line(g, value + " %", Fx.Semi(12.5f), Fx.Text2, new RectangleF(track.Right + 8, r.Y, 40, r.Height), StringAlignment.Far);
            // Registered with an empty action, so a plain click changes nothing. The rectangle is
            // the track widened by 8 px on each side, the same margins DragTo removes, and no
            // region exists while the slider is disabled.
            if (enabled) Reg(id, new RectangleF(track.X - 8, r.Y, track.Width + 16, r.Height), () => { });
        }
        // Перетяжка ползунка громкости: значение считается жестом прямо под пальцем,
        // сохраняется один раз по отпусканию — звук нужен только для образца
        void DragTo(PointF p)
        {
            if (dragId == "slider:volume")
            {
                // Maps the pointer onto the track inside dragRect. With X = 100 and Width = 216,
                // the track runs from 108 over 200 px, so a pointer at 208 gives 0.5, i.e. 50.
                float x = (p.X - (dragRect.X + 8)) / Math.Max(1, dragRect.Width - 16);
                // Clamping gives 0 or 100 past the ends; Max(1, …) above keeps a narrow rectangle
                // from dividing by zero or a negative width.
                int v = (int)Math.Round(Math.Max(0, Math.Min(1, x)) * 100);
                // Set without Save; the value is written to disk once in DragEnd.
                cfg.Set("ui.volume", v);
                Sounds.Configure(cfg.GetInt("ui.soundset", 0), v);
            }
        }
        void DragEnd(string id)
        {
            if (id == "slider:volume")
            {
                cfg.Save();
                Sounds.Preview();
            }
        }
        // === Разделы и вкладки ===
        float DrawProfile(Graphics g, RectangleF a)
        {
            // PageTitle returns the y below the title, where both columns start.
            float y = PageTitle(g, a, "Профиль", false);
            float w = Math.Min(a.Width, 820), x = a.X;
            // colR equals a.X, so the second group of sections is placed under the first at the
            // same x. yl and yr hold each group's vertical cursor.
            float colR = a.X;
            float yl = y, yr = y;
            int n = Journal.Load().Count;

            // Rows take no coordinates and follow the section started here. Each count passed here
            // equals the number of Row calls after it, and the last bool is true only on a
            // section's last row.
            SectionStart(g, x, ref yl, w, "Лицензия", 2);
            if (session != null)
            {
                // A negative day count drops the "remaining" suffix and leaves only the expiry
                // date.
                int days = DaysLeft();
                Row(g, "Ключ " + session.Key,
                    session.Expires.HasValue
                        ? "Действует до " + LicenseClient.Date(session.Expires)
                            + (days >= 0 ? " · осталось " + days + " " + Plural(days, "день", "дня", "дней") : "")
                        : "Бессрочный ключ",
                    Fx.SecondAccent, 0, null, false);
                // Rows that draw no control pass 0 and null; this one reserves room for the button
                // drawn in its callback.
                Row(g, offlineMode ? "Офлайн: сервер недоступен" : "Проверено сервером активации",
                    "Последняя проверка: " + LicenseClient.Date(session.LastOk) + (offlineMode ? " · без связи можно работать сутки" : ""),
                    offlineMode ? Fx.Amber : Fx.Muted2, 140, r => Button(g, "set:logout", r, "Сменить ключ", null, 3, true,
                        () =>
                        {
                            var dlg = new Dialog { Title = "Сменить ключ?",
                                Text = "EvraBex забудет текущий ключ на этом ПК и покажет окно активации. Привязка ключа к компьютеру на сервере останется — для переноса на другой ПК напишите продавцу." };
                            // The modal is closed before Logout runs.
                            dlg.Buttons.Add(Tuple.Create("Сменить ключ", 0, (Action)(() => { CloseModal(); Logout(); })));
                            dlg.Buttons.Add(Tuple.Create("Отмена", 1, (Action)CloseModal));
                            ShowModal(dlg);
                        }), true);
            }
            else
            {
                Row(g, "Локальный режим", "Сборка для проверки без ключа", Fx.Muted2, 0, null, false);
                Row(g, "Сервер активации", LicenseClient.ServerUrl, Fx.Muted2, 0, null, true);
            }

            SectionStart(g, x, ref yl, w, "Оформление", 6);
            bool light = cfg.GetBool("ui.light", false);
            Row(g, "Тема", light ? "Светлая" : "Тёмная", Fx.Muted2, 190,
                r => Segmented(g, "set:theme", r, new[] { "Тёмная", "Светлая" }, light ? 1 : 0, i => SetUi("ui.light", i == 1 ? "1" : "0")), false);
            var ac = AccentChoice();
            // Shows the preset's name when the colour matches one, otherwise its hex text.
            var acname = Fx.Accents.Where(s => s.C.ToArgb() == ac.ToArgb()).Select(s => s.Name).FirstOrDefault() ?? Hex(ac);
            Row(g, "Основной цвет", acname + " · кнопки, меню, графики", Fx.Muted2, 270,
                r => Swatches(g, "set:accent", r, Fx.Accents, ac, c => SetUi("ui.accent", Hex(c)), true), false);

            var sc = SecondChoice();
            var scname = Fx.SecondAccents.Where(s => s.C.ToArgb() == sc.ToArgb()).Select(s => s.Name).FirstOrDefault() ?? Hex(sc);
            Row(g, "Дополнительный цвет", scname + " · пинг и хорошие результаты", Fx.Muted2, 210,
                r => Swatches(g, "set:second", r, Fx.SecondAccents, sc, c => SetUi("ui.second", Hex(c)), true), false);
            // Each toggle writes the inverse of the flag as it was when the page was painted.
            Row(g, "Анимации интерфейса", animOn ? "Плавные переходы, наведение, меню" : "Выключены — всё переключается мгновенно", Fx.Muted2, 44,
                r => AnimToggle(g, "set:anim", r, animOn, () => SetUi("ui.anim", animOn ? "0" : "1")), false);
            Row(g, "Живой фон", bgAnimOn ? "Плывущий свет, блик по знаку W, частицы — 30 кадров/с, в трее не рисуется" : "Неподвижный фон", Fx.Muted2, 44,
                r => AnimToggle(g, "set:bganim", r, bgAnimOn, () => SetUi("ui.bganim", bgAnimOn ? "0" : "1")), false);
            Row(g, "Волна при нажатии", "Отклик кнопок от точки клика", Fx.Muted2, 44,
                r => AnimToggle(g, "set:ripple", r, rippleOn, () => SetUi("ui.ripple", rippleOn ? "0" : "1")), true);

            SectionStart(g, x, ref yl, w, "Запуск", 3);
            // Autostart is read once into a local so the click flips exactly the state that was
            // shown.
            bool au = Autostart;
            Row(g, "Запускать при старте Windows", "EvraBex тихо запустится в трее после входа в систему", Fx.Muted2, 44,
                r => AnimToggle(g, "set:autostart", r, au, () => SetAutostart(!au)), false);
            bool tc = cfg.GetBool("tray.close", true);
            Row(g, "Сворачивать в трей при закрытии", "Крестик прячет окно в область уведомлений; выход — через меню значка", Fx.Muted2, 44,
                r => AnimToggle(g, "set:tray", r, tc, () => { cfg.Set("tray.close", !tc); cfg.Save(); }), false);
            bool hasLink = System.IO.File.Exists(DesktopLink);
            Row(g, "Ярлык на рабочем столе", hasLink ? "Ярлык уже есть" : "Ярлык EvraBex со значком приложения", Fx.Muted2, 112,
                r => Button(g, "set:link", r, hasLink ? "Обновить" : "Создать", null, 1, true,
                    () => { var e = CreateShortcut(DesktopLink); Toast(e == null ? "Ярлык создан на рабочем столе" : "Не удалось создать ярлык: " + e, e == null); }), true);

            // yr has not moved yet, so y is yl here. The sections below continue from this point
            // in yr, and yb records where they began.
            y = Math.Max(yl, yr);
            float yb = y;
            yr = y;
            // Звуки
            bool snd = cfg.GetBool("ui.sounds", true);
            SectionStart(g, colR, ref yr, w, "Звуки", 3);
            Row(g, "Звуки интерфейса", snd ? "Тихие щелчки при наведении и нажатии" : "Выключены", Fx.Muted2, 44,
                r => AnimToggle(g, "set:sounds", r, snd, () => { SetUi("ui.sounds", snd ? "0" : "1"); if (!snd) Sounds.Preview(); }), false);
            var set = cfg.GetInt("ui.soundset", 0);
            // The label index is clamped to 0..3, while Segmented receives the raw stored value.
            Row(g, "Набор", Sounds.SetNames[Math.Max(0, Math.Min(3, set))], Fx.Muted2, Compact ? 230 : 280,
                r => Segmented(g, "set:soundset", r, Sounds.SetNames, set, i => { SetUi("ui.soundset", i.ToString()); Sounds.Preview(); }), false);
            Row(g, "Громкость", "Потяните ползунок — прозвучит образец", Fx.Muted2, Compact ? 190 : 220,
                r => Slider(g, "slider:volume", r, cfg.GetInt("ui.volume", 60), snd), true);

            SectionStart(g, colR, ref yr, w, "Данные", 3);
            Row(g, "Папка данных", Store.Dir, Fx.Muted2, 112,
                r => Button(g, "set:open", r, "Открыть", null, 1, true, () => { try { Process.Start("explorer.exe", "\"" + Store.Dir + "\""); } catch { } }), false);
            Row(g, "История сети", history.Count + " " + Plural(history.Count, "тест", "теста", "тестов") + " · прогонов FPS: " + fpsAll.Count, Fx.Muted2, 112,
                r => Button(g, "set:clear", r, "Очистить", null, 3, history.Count > 0, () =>
                {
                    var db = new Dialog { Title = "Очистить историю?", Text = "Будут удалены " + history.Count + " сетевых тестов с этого ПК. Отчёты и настройки останутся." };
                    // Clears the stored and in-memory history plus every selection that points
                    // into it: the last run, the picked set and both comparison slots.
                    db.Buttons.Add(Tuple.Create("Очистить", 0, (Action)(() => { History.Clear(); history.Clear(); lastRun = null; picked.Clear(); compareA = compareB = null; CloseModal(); })));
                    db.Buttons.Add(Tuple.Create("Отмена", 1, (Action)CloseModal));
                    ShowModal(db);
                }), false);
            Row(g, "Отчёт", "Текстовый файл с фактическими замерами", Fx.Muted2, 112,
                r => Button(g, "set:report", r, "Сохранить", null, 1, true, () => { var p = WriteReport(); Toast("Отчёт сохранён: " + Path.GetFileName(p), true); }), true);

            SectionStart(g, colR, ref yr, w, "Восстановление", 2);
            bool ag = cfg.GetBool("restore.aftergame", true);
            Row(g, "Вернуть после завершения игры", "Временные настройки откатываются, когда игра закрыта", Fx.Muted2, 44,
                r => AnimToggle(g, "set:aftergame", r, ag, () => { cfg.Set("restore.aftergame", !ag); cfg.Save(); }), false);
            // The journal is loaded again here to list change titles; the restore button is
            // enabled only when n > 0.
            Row(g, "Изменения к откату", n == 0 ? "Нет — всё в исходном состоянии" : string.Join(", ", Journal.Load().Select(j => j.Title).ToArray()), n == 0 ? Fx.Muted2 : Fx.Amber, 112,
                r => Button(g, "set:restore", r, "Вернуть", null, 1, n > 0, () => RestoreAllAsync()), true);

            // === Замер кадров: PresentMon ===
            {
                // Locate returns null when the tool is not found, which turns the row amber.
                string pmPath = FrameCapture.Locate();
                SectionStart(g, colR, ref yr, w, "Замер кадров", 2);
                Row(g, "PresentMon", pmPath ?? "Не найден — укажите PresentMon.exe", pmPath == null ? Fx.Amber : Fx.Muted2, 112,
                    r => Button(g, "set:pm", r, "Указать", null, 1, true, PickPresentMon), false);
                // Elevation is checked first; the performance-log group counts as enough only when
                // not elevated.
                Row(g, "Права для ETW",
                    FrameCapture.Elevated() ? "Администратор — захват доступен"
                        : FrameCapture.PerfLogUser() ? "Группа «Пользователи журналов производительности»"
                        : "Обычные — нужен запуск от администратора",
                    FrameCapture.Elevated() || FrameCapture.PerfLogUser() ? Fx.SecondAccent : Fx.Muted2, 0, null, true);
            }

            SectionStart(g, colR, ref yr, w, "О программе", 2);
            Row(g, "EvraBex 1.3.5", "Лицензия по ключу", Fx.Muted2, 0, null, false);
            Row(g, "Маршрут", bState == "on" && bActive != null && bActive.Node != null ? "Через узел " + bActive.Node.Name : "Прямое подключение — трафик не перенаправляется", Fx.Muted2, 0, null, true);
            // The page height is the lower end of the second group, minus a bottom margin that
            // shrinks in compact mode.
            return Math.Max(yb, yr) - (Compact ? 18 : 24);
        }
        // === Фоновая проверка серверов (пинги по замеру) ===
        // Регион выбранного вручную сервера, иначе лучший по замеру
        public GameRegion HomeRegion()
        {
            // Returns null unless the region list was measured for the current game.
            if (regions == null || game == null || regionsFor != game.Id) return null;
            string pref = cfg.Get("region." + game.Id, "");
            // A manually chosen region counts only if its last measurement succeeded; otherwise
            // the best measured one is used.
            return regions.FirstOrDefault(x => x.Id == pref && x.Ok) ?? GamePing.Best(regions);
        }
        // С каким регионом идёт трафик: выбранный вручную, иначе измеренно ближайший,
        // без замера — первый по порядку
        GameRegion RouteRegion()
        {
            // While the monitor runs, its region wins so the display matches live traffic.
            if (monOn && monReg != null) return monReg;
            if (regions == null || game == null || regionsFor != game.Id) return null;
            string pref = cfg.Get("region." + game.Id, "");
            // Unlike HomeRegion, the preferred region is used even if unmeasured, and the first
            // listed region is the last fallback.
            return regions.FirstOrDefault(x => x.Id == pref) ?? GamePing.Best(regions) ?? regions.FirstOrDefault();
        }
        public void StartRegions()
        {
            // regionBusy allows one measurement at a time; the home-region ping in RegionTick uses
            // the same flag.
            if (regionBusy || !GamePing.Supported(game)) return;
            regionBusy = true;
            regionDone = 0; regionTotal = 0;
            // The game is captured so that results are tagged with the game actually measured,
            // even if the user switches meanwhile.
            var measuredGame = game;
            new Thread(() =>
            {
                var list = GamePing.Regions(measuredGame);
                // Progress counters are written from the worker thread and only read for painting.
                regionTotal = list.Count;
                // The cancel callback always returns false, so the measurement runs to completion.
                GamePing.Measure(list, 4, () => false);
                regionDone = list.Count;
                // All shared state is replaced on the UI thread in one step.
                SafeInvoke(() =>
                {
                    regions = list;
                    regionsFor = measuredGame.Id;
                    regionsAt = DateTime.Now;
                    regionBusy = false;
                    // Ping history restarts, seeded with the new home region's median when it is
                    // measured.
                    pingHist.Clear();
                    var hr = HomeRegion();
                    if (hr != null && hr.Ok) pingHist.Add(hr.Median);
                    // A monitor start deferred by StartMonitor happens only if the game is still
                    // the one measured.
                    if (monPending && game == measuredGame) { monPending = false; StartMonitor(); }
                    Invalidate();
                });
            }) { IsBackground = true }.Start();
            Invalidate();
        }
        void RegionTick()
        {
            if (snapshotMode || game == null || !GamePing.Supported(game)) return;
            if (gamePid <= 0) autoGameDone = false;   // игра сменилась — старт вместе с ней снова доступен
            if (!monOn && !monPending)
            {
                // Автозапуск без игры: настройка «Автоматически запускать BST с EvraBex»
                if (!autoProgDone && cfg.GetBool("bst.autostart", false))
                {
                    // Marked done before starting, so this program-start autostart happens at most
                    // once.
                    autoProgDone = true;
                    StartMonitor();
                    return;
                }
                else if (!autoGameDone && gamePid > 0 && cfg.GetBool("bst.withgame", true))
                {
                    autoGameDone = true;                 // игра стартовала сейчас — сессия вместе с ней
                    StartMonitor();
                    return;
                }
            }
            // Reached whenever nothing auto-started this tick, so the program-start autostart is
            // considered only on the first eligible tick.
            autoProgDone = true;     // возможность автозапуска при старте программы упущена
            // No background measuring while monitoring, while a measurement is running, or while
            // minimized.
            if (monOn || regionBusy || WindowState == FormWindowState.Minimized) return;
            if (regions == null || regionsFor != game.Id) { StartRegions(); return; }
            // The home region is pinged at most once every 30 seconds.
            if ((DateTime.Now - lastHomePing).TotalSeconds < 30) return;
            lastHomePing = DateTime.Now;
            // Пинг только до своего региона — остальные не трогаем.
            var hr = HomeRegion();
            if (hr == null) return;
            regionBusy = true;
            // A fresh probe object is measured so the worker never writes into the shared region;
            // results are copied back on the UI thread.
            var probe = new GameRegion { Id = hr.Id, Name = hr.Name, Host = hr.Host };
            new Thread(() =>
            {
                var one = new List<GameRegion> { probe };
                GamePing.Measure(one, 3, () => false);
                SafeInvoke(() =>
                {
                    regionBusy = false;
                    if (probe.Ok)
                    {
                        hr.Median = probe.Median;
                        hr.Error = null;
                        pingHist.Add(probe.Median);
                        while (pingHist.Count > 40) pingHist.RemoveAt(0);
                    }
                    Invalidate();
                });
            }) { IsBackground = true }.Start();
        }
        // === Зелёный трафик: опрос с бережной частотой ===
        public void StartMonitor()
        {
            if (monOn || !GamePing.Supported(game)) return;
            if (regions == null || regionsFor != game.Id)
            {
                monPending = true;                       // нужен измеренный сервер — запустимся, когда узнаем
                StartRegions();
                Invalidate();
                return;
            }
            // Without any region to route to, nothing starts.
            var r = RouteRegion();
            if (r == null) return;
            monOn = true;
            monReg = r;
            monIp = null; monError = null;
            monStop = false;
            monT0 = DateTime.Now;
            // monSamples is locked because other code may read it while it is cleared.
            lock (monSamples) monSamples.Clear();
            // Each loop carries its own generation. StopMonitor and any new start bump monGen, so
            // an old loop exits and its pending callbacks are ignored.
            int gen = ++monGen;
            new Thread(() => MonitorLoop(r, gen)) { IsBackground = true }.Start();
            Invalidate();
        }
        public void StopMonitor()
        {
            monStop = true;              // фоновый поток доделает текущий замер и выйдет сам
            monOn = false;
            monPending = false;
            // Bumping the generation makes callbacks already queued by the old loop do nothing.
            monGen++;
            Invalidate();
        }
        void MonitorLoop(GameRegion r, int gen)
        {
            IPAddress ip = null;
            try
            {
                // Only the first IPv4 address is used. If there is none, First throws, the catch
                // leaves ip null: the error is shown and every probe below fails as a lost one.
                if (!IPAddress.TryParse(r.Host, out ip))
                    ip = Dns.GetHostAddresses(r.Host).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            }
            catch { }
            if (ip == null)
            {
                // An error is reported but the loop still runs, so the session shows losses rather
                // than stopping.
                SafeInvoke(() => { if (gen == monGen) { monError = "адрес не найден"; Invalidate(); } });
            }
            var ipText = ip?.ToString();
            // monIp is set even when null, replacing any address from an earlier session.
            SafeInvoke(() => { if (gen == monGen) { monIp = ipText; Invalidate(); } });
            // 1 с между замерами: по одному пакету — сессия не грузит ни сеть, ни локальный ПК.
            using (var ping = new Ping())
            {
                while (!monStop && gen == monGen)              // остановка трафика, в т.ч. при смене региона
                {
                    var t = DateTime.Now;
                    double rtt = double.NaN;
                    try
                    {
                        // 1000 ms timeout; any status other than Success, or an exception, leaves
                        // rtt as NaN, which marks the sample as lost.
                        var reply = ping.Send(ip, 1000);
                        if (reply.Status == IPStatus.Success) rtt = reply.RoundtripTime;
                    }
                    catch { }
                    SafeInvoke(() => { if (gen == monGen) OnSample(rtt); });
                    // Sleeps only for the rest of the second, so samples stay about one per
                    // second; a probe that used the full timeout is followed by no sleep.
                    int wait = 1000 - (int)(DateTime.Now - t).TotalMilliseconds;
                    if (wait > 0) Thread.Sleep(wait);
                }
            }
        }
    }
}
