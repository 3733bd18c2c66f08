/*
 * Draws the cards on the tweaks and quick-actions pages, runs memory cleaning on a background
 * thread, and handles the autostart task, the desktop shortcut and the text report. TweakTile
 * works out a tweak's state from its current value, the change journal and its availability, then
 * picks the colours, the status text and the click handler from that state. CleanRam and RamTick
 * share the ramBusy flag. RamTick is driven from outside and compares gamePid with ramPrevPid to
 * spot the moment a game starts. The drawing methods register hit areas with Reg and read hover
 * with Hot under matching string keys, so the key prefixes must agree between the drawing code and
 * the click handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.ServiceProcess;
using System.Linq;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace EvraBex {
partial class MainForm : Form
{
    void SetAutostart(bool on)
    {
        try
        {
            // The Run registry value is removed in both branches, so the scheduled task is the
            // only autostart path left once this line has run.
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)) k.DeleteValue("EvraBex", false);
            // Turning autostart off needs no elevation, and it reports success whatever the
            // schtasks exit code is.
            if (!on) { Schtasks("/delete /tn \"EvraBex\" /f"); autoState = false; autoAt = DateTime.Now; Toast("Автозапуск выключен", true); return; }
            // This returns before autoState or autoAt change, so the displayed state stays as it
            // was.
            if (!FrameCapture.Elevated()) { Toast("Включить автозапуск можно из EvraBex, запущенного от администратора", false); return; }
            string me = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            // The task starts the app with --tray 5 s after the current user logs on, at the
            // highest available level, so no UAC prompt appears. IgnoreNew stops a second copy,
            // and PT0S removes the run-time limit. XmlEscape() is applied to the user name and the path
            // because both are spliced into markup.
            string xml =
"<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
"<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
"<RegistrationInfo><Description>EvraBex: запуск в трее при входе в Windows</Description></RegistrationInfo>" +
"<Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + XmlEscape(me) + "</UserId><Delay>PT5S</Delay></LogonTrigger></Triggers>" +
"<Principals><Principal id=\"Author\"><UserId>" + XmlEscape(me) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>" +
"<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowHardTerminate>true</AllowHardTerminate>" +
"<StartWhenAvailable>false</StartWhenAvailable><RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>" +
"<IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>" +
"<AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><RunOnlyIfIdle>false</RunOnlyIfIdle><WakeToRun>false</WakeToRun><ExecutionTimeLimit>PT0S</ExecutionTimeLimit><Priority>7</Priority></Settings>" +
"<Actions Context=\"Author\"><Exec><Command>" + XmlEscape(Application.ExecutablePath) + "</Command><Arguments>--tray</Arguments></Exec></Actions></Task>";
            // The file is written as UTF-16 with a BOM (Encoding.Unicode) so that it matches the
            // encoding named in the XML declaration.
            string tmp = Path.Combine(Path.GetTempPath(), "evrabex-task.xml");
            File.WriteAllText(tmp, xml, Encoding.Unicode);
            // The /f switch overwrites an existing task of the same name, so enabling autostart
            // again replaces the old definition.
            int code = Schtasks("/create /tn \"EvraBex\" /xml \"" + tmp + "\" /f");
            // Deleting the file is best effort; a leftover file does not change the outcome.
            try { File.Delete(tmp); } catch { }
            // Schtasks returns the process exit code, and only 0 counts as enabled.
            autoState = code == 0; autoAt = DateTime.Now;
            Toast(code == 0 ? "EvraBex будет запускаться вместе с Windows — в трее, без запроса UAC" : "Планировщик заданий вернул код " + code, code == 0);
        }
        catch (Exception ex) { Toast("Не удалось: " + ex.Message, false); }
    }
    /// <summary>
    /// The shortcut path on the current user's desktop, built fresh on each read.
    /// </summary>
    public static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EvraBex.lnk"); } }
    /// <summary>
    /// Returns null on success, or the exception message on failure, so the caller can show the
    /// error without catching anything.
    /// </summary>
    public static string CreateShortcut(string lnkPath)
    {
        try
        {
            string exe = Application.ExecutablePath;
            // The WScript.Shell COM object is created by ProgID and driven through late-bound
            // InvokeMember calls, so no interop assembly is needed.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath",       System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe });
            st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
            // The ",0" suffix picks the first icon resource in the executable.
            st.InvokeMember("IconLocation",     System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
            st.InvokeMember("Description",      System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "EvraBex — проверка и оптимизация игры" });
            // Nothing is written to disk until Save is called.
            st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }
    /// <summary>
    /// Builds the report in memory and writes it to a new timestamped file under Store.Dir\reports.
    /// It returns the full path, and any IO exception reaches the caller.
    /// </summary>
    public string WriteReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("EvraBex 1.3.5 — отчёт " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        sb.AppendLine("ПК: " + SysInfo.Cpu + " · " + SysInfo.Gpu + " · ОЗУ " + SysInfo.Ram + " · " + SysInfo.Windows);
        sb.AppendLine("Игра: " + (game != null ? game.Name + " (" + game.Exe + ")" : "не выбрана") + " · " + (gamePid != 0 ? "запущена" : "не запущена"));
        sb.AppendLine("Маршрут: " + (bState == "on" && bActive != null && bActive.Node != null ? "через узел " + bActive.Node.Name : "прямое подключение"));
        sb.AppendLine();
        // Reverse followed by Take(10) gives the last ten history entries, with the final entry
        // printed first.
        foreach (var run in history.AsEnumerable().Reverse().Take(10))
        {
            sb.AppendLine("Тест " + run.Time.ToString("dd.MM HH:mm:ss") + (run.Offline ? " — без сети" : "") + (run.Cancelled ? " — отменён" : ""));
            foreach (var p in run.Probes)
                sb.AppendLine("  " + (p.Role == "gateway" ? "шлюз" : "тестовый хост") + " " + p.Address + " · " + p.Type + " · запросов " + p.Sent + " · медиана " + Ms(p.Median) + " · p95 " + Ms(p.P95) + " · джиттер " + Ms(p.Jitter) + " · без ответа " + Num(p.LossPct, 1) + " %" + (p.Error != null ? " · " + p.Error : ""));
            // NaN marks a run with no adapter traffic figure, so that line is left out.
            if (!double.IsNaN(run.ThroughputMbps)) sb.AppendLine("  трафик адаптера во время теста: " + Num(run.ThroughputMbps, 2) + " Мбит/с");
        }
        sb.AppendLine();
        foreach (var f in fpsAll.AsEnumerable().Reverse().Take(10))
            sb.AppendLine("FPS " + f.GameName + " " + f.Label + " " + f.Time.ToString("dd.MM HH:mm") + ": " + Num(f.AvgFps, 1) + " FPS, p95 " + Num(f.P95Ms, 2) + " мс, 1% low " + Num(f.Low1Fps, 1) + " (" + f.Seconds + " с, " + f.Source + ")");
        // Lists every journal entry that has not been restored, together with its original value.
        foreach (var j in Journal.Load()) sb.AppendLine("Не возвращено: " + j.Title + " (исходное " + j.Original + ")");
        string dir = Path.Combine(Store.Dir, "reports"); Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        // The UTF8Encoding(true) argument writes a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        return path;
    }
    void TweakTile(Graphics g, Tweak t, RectangleF r0)
    {
        // When no value has been read yet, cur stays null, and every check below that needs cur
        // then fails, so the status falls through to "Проверяем…".
        string cur; tweakNow.TryGetValue(t.Id, out cur);
        string unav = TweakUnavailable(t);
        bool applied = Journal.IsApplied(t.Id);
        bool offer = TweakOffer(t);                        // значение сейчас выключено
        // "already" means Windows already has the desired value without the app having applied it.
        // It needs a known value and an available tweak.
        bool already = !applied && cur != null && unav == null && IsDone(t, cur);
        // In demo mode (bDemo) the partial state is never shown.
        bool partial = !applied && offer && cur != null && !bDemo && t.Partial(cur);
        bool on = applied || already;
        bool needsAdmin = offer && t.NeedsAdmin && !TweakAdmin;
        string key = "tile:" + t.Id;

        Reg(key, r0);
        // The card counts as hovered when the pointer is over the card, its toggle strip ("tt:")
        // or its info icon ("ti:").
        float hv = Anim("h:" + key, Hot(key) || Hot("tt:" + t.Id) || Hot("ti:" + t.Id) ? 1f : 0f, 14f);
        // On hover the card is lifted by up to 3 px.
        RectangleF r = new RectangleF(r0.X, r0.Y - 3 * hv, r0.Width, r0.Height);
        Fx.Card(g, r, hv);

        // иконка-плитка
        float onA = Anim("on:" + t.Id, on ? 1f : 0f, 10f);
        // The colour fades and the 0.02/0.98 thresholds below use the animated values, not the
        // booleans, so the state changes show as a transition.
        float paA = Anim("pa:" + t.Id, partial ? 1f : 0f, 10f);
        RectangleF tile = new RectangleF(r.X + 20, r.Y + 20, 46, 46);
        // Amber wins over the second accent only while the partial animation is ahead of the on
        // animation.
        if (onA > 0.02f || paA > 0.02f) Fx.Tile(g, tile, 13f, paA > onA ? Fx.Amber : Fx.SecondAccent, Math.Max(onA, paA));
        if (onA < 0.98f && paA < 0.98f)
        {
            // The neutral fill fades out as the coloured tile fades in, so the two never stack at
            // full strength.
            float off = 1f - Math.Max(onA, paA);
            using (GraphicsPath tp = Fx.Round(tile, 13f))
            {
                using (var tb = new SolidBrush(Fx.A(Fx.Ink, 0.07f * off))) g.FillPath(tb, tp);
                using (var tilePen = new Pen(Fx.A(Fx.Ink, 0.1f * off), 1f)) g.DrawPath(tilePen, tp);
            }
        }
        // The icon colour blends from text colour to accent by onA, then towards amber by paA.
        Color ic = Fx.Mix(Fx.Mix(Fx.Text, Fx.SecondAccent, onA), Fx.Amber, paA);
        Icons.Draw(g, TweakIcon(t), new RectangleF(tile.X + 12, tile.Y + 12, 22, 22), ic, 1.9f);

        // ⓘ о последствиях
        RectangleF infoRect = new RectangleF(r.Right - 38, r.Y + 20, 18, 18);
        Icons.Draw(g, "info", infoRect, Hot("ti:" + t.Id) ? Fx.Text : Fx.Muted, 1.6f);
        // The info icon's hit area is 30×30, larger than the 18 px glyph, so it is easier to
        // click.
        Reg("ti:" + t.Id, new RectangleF(infoRect.X - 6, infoRect.Y - 6, 30, 30), delegate { ShowTweakInfo(t); });

        // заголовок
        float wd = r.Width - 40;
        Font titleFont = Fx.Semi(15f);
        // A title wider than the card gets two lines (42 px), and the description then starts at
        // +120 instead of +101.
        bool tWrap = Fx.Width(g, t.Title, titleFont) > wd;
        Fx.Wrap(g, t.Title, titleFont, Fx.Text, new RectangleF(r.X + 20, r.Y + 76, wd, tWrap ? 42 : 22), tWrap ? 2 : 1);
        float descY = r.Y + (tWrap ? 120 : 101);
        // For an unavailable tweak that is not applied, the reason for unavailability replaces the
        // description and is drawn in the dimmer Muted colour.
        string desc = unav != null && !applied ? unav : t.Desc;
        // The current value is appended only when the title fits on one line, because otherwise
        // the description has a single line.
        if (unav == null && offer && cur != null && !tWrap) desc = desc + " · сейчас: " + t.Describe(cur);
        // Line budget: 2 lines without wrap, 1 with wrap, and a warning takes one line only in the
        // unwrapped case. Example: unwrapped with a warning gives 2 - 1 = 1.
        int dlines = (tWrap ? 1 : 2) - (t.Warn != null && !tWrap ? 1 : 0);
        if (dlines > 0) Fx.Wrap(g, desc, Fx.Reg(12.5f), unav != null && !applied ? Fx.Muted : Fx.Muted2, new RectangleF(r.X + 20, descY, wd, 18 * dlines + 2), dlines);

        // предупреждение — посредине плитки, не у нижней кромки
        if (t.Warn != null)
        {
            // Example: unwrapped title with a warning gives descY = Y+101 and dlines = 1, so wy =
            // Y+121.
            float wy = descY + 18 * Math.Max(0, dlines) + 2;
            // The warning is drawn only if it ends above the status strip, which starts at
            // Bottom-56. With wy = Y+121 this needs a card taller than 195 px.
            if (wy < r.Bottom - 74)
            {
                Icons.Draw(g, "warn", new RectangleF(r.X + 20, wy + 3, 13, 13), Fx.Amber, 1.6f);
                Fx.Line(g, t.Warn, Fx.Semi(12f), Fx.Amber, new RectangleF(r.X + 38, wy, wd - 18, 18), StringAlignment.Near);
            }
        }

        // строка состояния + свитч
        RectangleF sr = new RectangleF(r.X + 14, r.Bottom - 56, r.Width - 28, 42);
        using (GraphicsPath sp = Fx.Round(sr, 21))
        {
            using (var sb = new SolidBrush(Fx.A(Fx.Ink, 0.045f))) g.FillPath(sb, sp);
            using (var pen = new Pen(Fx.A(Fx.Ink, 0.07f))) g.DrawPath(pen, sp);
        }
        // The toggle is live only when a click has something to do: restore an applied tweak, or
        // apply an offered one.
        string status; Color statusColor; bool toggleOn = applied || offer;
        // The checks run in order, so applied beats already, already beats partial, and so on;
        // "Нужен админ" appears only for an offered tweak without admin rights.
        if (applied) { status = "Включено" + (t.Note != null ? " · " + t.Note : ""); statusColor = Fx.SecondAccent; }
        else if (already) { status = "Уже так в Windows"; statusColor = Fx.SecondAccent; }
        else if (partial) { status = "Включено частично"; statusColor = Fx.Amber; }
        else if (offer) { status = needsAdmin ? "Нужен админ" : "Выключено"; statusColor = Fx.Muted2; }
        else if (unav != null) { status = "Недоступно"; statusColor = Fx.Muted; }
        else { status = "Проверяем…"; statusColor = Fx.Muted; }
        float dotT = Anim("dot:" + t.Id, on ? 1f : 0f, 10f);
        Color dotC = partial ? Fx.Amber : Fx.Mix(Fx.Muted, Fx.SecondAccent, dotT);
        if (dotT > 0.05f) using (var glow = new SolidBrush(Fx.A(dotC, 0.22f * dotT))) g.FillEllipse(glow, sr.X + 12, sr.Y + 12, 18, 18);
        using (var dot = new SolidBrush(dotC)) g.FillEllipse(dot, sr.X + Gap, sr.Y + Gap, 10, 10);
        Fx.Line(g, status, Fx.Semi(13f), on || partial ? Fx.Text : statusColor, new RectangleF(sr.X + 36, sr.Y, sr.Width - 36 - 64, sr.Height), StringAlignment.Near);
        RectangleF sw = new RectangleF(sr.Right - 58, sr.Y + 10, 44, 22);
        // The switch knob sits halfway for a partial state.
        float tg = Anim("tg:" + t.Id, on ? 1f : partial ? 0.5f : 0f, 14f);
        float th = Anim("th:" + t.Id, toggleOn && Hot("tt:" + t.Id) ? 1f : 0f, 18f);
        Fx.Toggle(g, sw, tg, th);
        // A non-clickable switch is dimmed with a translucent overlay in the card colour.
        if (!toggleOn)     // неприменимо: не кликается, без акцента
        {
            using (GraphicsPath dp = Fx.Round(sw, 11)) using (var hide = new SolidBrush(Fx.A(Fx.CardC, 0.45f))) g.FillPath(hide, dp);
        }

        // No handler is registered when the tweak is neither applied nor offered, so the strip
        // ignores clicks in every other state.
        if (applied) { Reg("tt:" + t.Id, sr, delegate { RestoreOne(t); }); }
        else if (offer) { Reg("tt:" + t.Id, sr, delegate { ApplyOne(t); }); }
    }

    void ActionTile(Graphics g, QuickAction qa, RectangleF r0)
    {
        string key = "tile:" + qa.Id;
        Reg(key, r0);
        float hv = Anim("h:" + key, Hot(key) || Hot("qa:" + qa.Id) ? 1f : 0f, 14f);
        RectangleF r = new RectangleF(r0.X, r0.Y - 3 * hv, r0.Width, r0.Height);
        Fx.Card(g, r, hv);

        RectangleF tile = new RectangleF(r.X + 20, r.Y + 20, 46, 46);
        Fx.Tile(g, tile, 13f, Fx.Accent, 0.9f);
        string ico;
        // Actions with no entry in TweakIcons get the "settings" icon.
        if (!TweakIcons.TryGetValue(qa.Id, out ico)) ico = "settings";
        Icons.Draw(g, ico, new RectangleF(tile.X + 12, tile.Y + 12, 22, 22), Fx.Mix(Fx.Accent, Color.White, Fx.Light ? 0f : 0.12f), 1.9f);

        float wd = r.Width - 40;
        Fx.Line(g, qa.Title, Fx.Semi(15f), Fx.Text, new RectangleF(r.X + 20, r.Y + 78, wd, 22), StringAlignment.Near);
        Fx.Wrap(g, qa.Desc, Fx.Reg(12.5f), Fx.Muted2, new RectangleF(r.X + 20, r.Y + 102, wd, 38), 2);

        RectangleF sr = new RectangleF(r.X + 14, r.Bottom - 56, r.Width - 28, 42);
        using (GraphicsPath sp = Fx.Round(sr, 21))
        {
            using (var sb = new SolidBrush(Fx.A(Fx.Ink, 0.045f))) g.FillPath(sb, sp);
            using (var pen = new Pen(Fx.A(Fx.Ink, 0.07f))) g.DrawPath(pen, sp);
        }
        // Admin need is checked against the process's own elevation (FrameCapture.Elevated), not
        // against TweakAdmin as the tweak cards do.
        bool needsAdmin = qa.NeedsAdmin && !FrameCapture.Elevated();
        Fx.Line(g, actionBusy == qa.Id ? "Выполняется…" : (needsAdmin ? "Разовое действие · нужен админ" : "Разовое действие"),
            Fx.Semi(13f), Fx.Muted2, new RectangleF(sr.X + 18, sr.Y, sr.Width - 130, sr.Height), StringAlignment.Near);
        RectangleF br = new RectangleF(sr.Right - 112, sr.Y + 5, 106, 32);
        // While this action runs, the spinner replaces its button, and the buttons of all other
        // actions are disabled (actionBusy != null).
        if (actionBusy == qa.Id) Spinner(g, br.X + 44, br.Y + 7, 18, Fx.Accent);
        else Button(g, "qa:" + qa.Id, br, qa.Button, null, 0, actionBusy == null, delegate { RunAction(qa); });
    }

    /// <summary>
    /// The set of process names to skip during cleaning: the lowercased whitelist plus the selected
    /// game's process.
    /// </summary>
    HashSet<string> RamKeep()
    {
        var k = new HashSet<string>(RamWhite().Select(s => s.ToLowerInvariant()));
        if (game != null && !string.IsNullOrEmpty(game.ProcessName)) k.Add(game.ProcessName.ToLowerInvariant());
        return k;
    }

    List<string> RamWhite()
    {
        // The whitelist is stored as one ';'-separated config value. Empty items and surrounding
        // spaces are dropped, and Distinct is case-sensitive.
        var raw = cfg.Get("ram.white", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        return raw.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
    }

    void RamWhiteSet(List<string> l)
    {
        // The config is saved at once, so each edit is written out right away.
        cfg.Set("ram.white", string.Join(";", l.ToArray())); cfg.Save();
    }

    // ---------------------------------------------------- очистка памяти

    public void CleanRam(bool auto)
    {
        // ramBusy stops a second clean from starting, whether the request is manual or automatic,
        // until the first one has finished.
        if (ramBusy) return;
        ramBusy = true; Invalidate();
        // The keep set is built on the UI thread before the worker starts, so the worker never
        // reads cfg or game.
        HashSet<string> keep = RamKeep();
        new Thread(delegate()
        {
            Ram.Result r = null;
            // Errors are swallowed and leave r null. The callback still clears ramBusy but shows
            // no toast.
            try { r = Ram.Clean(keep); } catch { }
            // The results are written back through SafeInvoke, so the fields and the toast are
            // touched on the UI thread.
            SafeInvoke(delegate
            {
                ramBusy = false; ramLast = r; ramLastAt = DateTime.Now;
                // Only automatic cleans reset ramAutoAt, so a manual clean does not delay the next
                // threshold-based auto clean.
                if (auto) ramAutoAt = DateTime.Now;
                if (r != null) Toast((auto ? "Автоочистка ОЗУ: " : "Очистка ОЗУ: ") +
                    (r.FreedBytes > 0 ? "освобождено " + Gb(r.FreedBytes) : "память уже свободна") + " · программ: " + r.Trimmed, true);
                Invalidate();
            });
        }) { IsBackground = true }.Start();
    }

    static string Gb(double bytes)
    {
        // Values of 10 GiB (10L << 30) or more get no decimals, smaller ones get one. Example: 3.5
        // GiB shows one decimal, and 12 GiB shows "12 ГБ".
        return Num(bytes / (1024.0 * 1024 * 1024), bytes >= 10L << 30 ? 0 : 1) + " ГБ";
    }

    // перерисовка счётчиков и, если включено, автоочистка по сценарию
    void RamTick()
    {
        // In these modes even ramPrevPid is left as it is.
        if (snapshotMode || !licensed) return;
        if (page == "ram") Invalidate();
        // ramPrevPid is kept current on early returns too, so a game that is already running when
        // auto mode is switched on, or when a clean ends, is not treated as a new launch.
        if (!cfg.GetBool("ram.auto")) { ramPrevPid = gamePid; return; }
        if (ramBusy) { ramPrevPid = gamePid; return; }
        string when = cfg.Get("ram.when", "game");
        if (when == "game")
        {
            // игра только что запустилась — одна очистка
            if (ramPrevPid == 0 && gamePid != 0) CleanRam(true);
        }
        else
        {
            ulong t, a; uint load;
            // The interval in hours has a floor of 1 and defaults to 12.
            int every = Math.Max(1, cfg.GetInt("ram.every", 12));
            // Cleans only when the reported memory load is at least 80 % and at least "every"
            // hours have passed since the last automatic clean.
            if (Ram.Status(out t, out a, out load) && load >= 80 && (DateTime.Now - ramAutoAt).TotalHours >= every)
                CleanRam(true);
        }
        ramPrevPid = gamePid;
    }

    float BackPill(Graphics g, RectangleF a, string label, string target)
    {
        Font f = Fx.Semi(13f);
        // The pill is as wide as the label plus 48 px, which leaves room for the icon and the
        // padding.
        float w = Fx.Width(g, label, f) + 48;
        RectangleF r = new RectangleF(a.X, a.Y - 4f, w, 34f);
        float h = Anim("h:back:" + target, Hot("back:" + target) ? 1f : 0f, 18f);
        using (GraphicsPath p = Fx.Round(r, 17f))
        {
            using (var b = new SolidBrush(Fx.A(Fx.Ink, 0.06f + 0.04f * h))) g.FillPath(b, p);
            using (var pen = new Pen(Fx.A(Fx.Ink, 0.08f))) g.DrawPath(pen, p);
        }
        // On hover the arrow shifts left by up to 2 px.
        Icons.Draw(g, "back", new RectangleF(r.X + 12 - 2 * h, r.Y + 9, 16, 16), Fx.Text2, 1.8f);
        Fx.Line(g, label, f, Fx.Text2, new RectangleF(r.X + 34, r.Y, w - 36, r.Height), StringAlignment.Near);
        Reg("back:" + target, r, delegate { Go(target); });
        // Returns the y where the content after the pill starts: the pill's bottom plus an 18 px
        // gap.
        return r.Bottom + 18f;
    }

    float ToolHeader(Graphics g, RectangleF a, float y, string icon, string title, string sub)
    {
        RectangleF tile = new RectangleF(a.X, y, 52, 52);
        Fx.Tile(g, tile, 15f, Fx.Accent, 1f);
        Icons.Draw(g, icon, new RectangleF(tile.X + 14, tile.Y + 14, 24, 24), Fx.Mix(Fx.Accent, Color.White, Fx.Light ? 0f : 0.15f), 2f);
        // The text width is reduced by about 400 px to leave the right-hand side of the header
        // free.
        Fx.Line(g, title, Fx.Bold(Compact ? 24f : 28f), Fx.Text, new RectangleF(tile.Right + 16, y - 4, a.Width - 400, 36), StringAlignment.Near);
        Fx.Line(g, sub, Fx.Reg(13.5f), Fx.Muted2, new RectangleF(tile.Right + 16, y + 32, a.Width - 420, 20), StringAlignment.Near);
        // Returns the y just below the 52 px tile plus a 20 px gap.
        return y + 72;
    }
}
}
