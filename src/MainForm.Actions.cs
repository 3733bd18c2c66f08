/*
 * Runs the main window's actions: choosing and adding games, watching the game's process, network
 * and frame-time measurements, reading, applying and restoring tweaks, and handling mouse,
 * keyboard and tray messages. Slow work runs on pool or background threads that capture the
 * current game and settings first, then hand results back through SafeInvoke so they land on the
 * UI thread. Busy flags (netBusy, procBusy, tweaksBusy, fpsBusy, restoreBusy, pollBusy) keep each
 * job from starting twice. The improve flow moves from idle to measured, applied and compared as
 * NetDone and the apply methods run, and SelectGame resets it. Reg appends clickable zones to
 * hits, while clicks and hover are resolved against lastHits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EvraBex
{
internal partial class MainForm : Form
{
    // тень/скругления (DWM)
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // окно без прав должно принимать сообщения из трея (чужой процесс с админ-правами)
        Tray.AllowFromLowerIntegrity(Handle);
        // Any exception from the DWM calls is swallowed, so the window still opens with default
        // corners and border if they fail.
        try
        {
            int round = 2;
            DwmSetWindowAttribute(Handle, 33, ref round, 4);  // скругление
            // The border colour follows the light or dark theme in Fx.Light and is passed as a
            // 4-byte int.
            int border = Fx.Light ? 0xDCDCE0 : 0x2A2A30;
            DwmSetWindowAttribute(Handle, 34, ref border, 4);        // цвет рамки под тему
        }
        catch { }
    }

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.Style |= 0x00020000; return cp; } // WS_MINIMIZEBOX — иначе окно без рамки нельзя свернуть
    }

    // ---- выбор игры ----
    // Встроенные + пользовательские
    public IEnumerable<GameDef> AllGames() => GameDef.BuiltIn.Concat(customGames);

    /// <summary>
    /// Switching the game saves its Id to config at once and clears what was measured for the
    /// previous game: the improve flow, both FPS slots, region data, ping history and the monitor.
    /// This keeps old results from showing against the new game.
    /// </summary>
    public void SelectGame(GameDef g)
    {
        game = g;
        cfg.Set("game", g.Id);
        cfg.Save();
        gameMenu = false;
        flow = "idle";
        flowBefore = flowAfter = null;
        fpsA = fpsB = null; fpsError = null; regions = null; regionsFor = null;
        pingHist.Clear();
        StopMonitor();
        regMenu = false; autoGameDone = false;
        // The PID is looked up synchronously here, unlike in PollGame, so gamePid already matches
        // the new game at the next repaint.
        UpdateGamePid();
        // сервера этой игры — сразу и тихо, без сообщений
        if (!snapshotMode) StartRegions();
        Invalidate();
    }

    // Указать свою игру: открыть .exe — приложение возьмёт его имя и иконку
    public void PickExe()
    {
        // The game dropdown is closed before the modal dialog opens.
        gameMenu = false;
        using (OpenFileDialog d = new OpenFileDialog())
        {
            d.Title = "Добавить игру — выберите её EXE";
            d.Filter = "Программы (*.exe)|*.exe";
            d.CheckFileExists = true;
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // Only a confirmed file reaches AddCustomGame, and CheckFileExists makes the dialog
            // reject a path that does not exist.
            AddCustomGame(d.FileName);
        }
    }

    // Общий путь «добавить игру»
    public GameDef AddCustomGame(string path)
    {
        // Removing entries with the same Id before adding means re-adding an exe replaces its old
        // profile instead of duplicating it. The list is saved before SelectGame, so the stored
        // list already holds the game being selected.
        GameDef g = GameDef.FromExe(path);
        customGames.RemoveAll(x => x.Id == g.Id);
        customGames.Add(g);
        GameDef.SaveCustom(customGames);
        SelectGame(g);
        Toast("Игра «" + g.Name + "» добавлена — профиль хранится локально", true);
        return g;
    }

    // PID игры
    private void UpdateGamePid()
    {
        gamePid = SysProbe.GamePid(game);
    }

    // Опрос процесса игры — в фоне, чтобы не подвешивать UI.
    // gamePid трогается только на UI-потоке.
    private bool pollBusy;
    /// <summary>
    /// This is the synchronous variant: it queries on the calling thread and applies the result
    /// immediately.
    /// </summary>
    public void PollGameNow() { PollGameApply(SysProbe.GamePid(game)); }
    /// <summary>
    /// The game is captured into gd before queuing, and the result is applied only if the selected
    /// game is still gd. A lookup for a game the user has switched away from therefore cannot
    /// overwrite gamePid. pollBusy is cleared either way, so the next poll can start.
    /// </summary>
    private void PollGame()
    {
        // In snapshot mode the poll runs inline, so its result is in place for the same frame.
        if (snapshotMode) { PollGameApply(SysProbe.GamePid(game)); return; }
        if (pollBusy) return;
        pollBusy = true;
        GameDef gd = game;
        ThreadPool.QueueUserWorkItem(delegate
        {
            // A failed lookup counts as pid 0, which PollGameApply treats as the game not running.
            int p = 0; try { p = SysProbe.GamePid(gd); } catch { }
            SafeInvoke(delegate { pollBusy = false; if (game == gd) PollGameApply(p); });
        });
    }
    /// <summary>
    /// Detects the running-to-stopped transition. A restore fires only when the old pid was
    /// nonzero, the new one is zero and gameWasRunning is set, and the flag is cleared at once so
    /// one exit triggers one restore. Example: pids 0, 4120, 0 set the flag on the second poll and
    /// restore on the third; a further 0 does nothing.
    /// </summary>
    private void PollGameApply(int pid)
    {
        int was = gamePid;
        gamePid = pid;
        if (gamePid != 0) gameWasRunning = true;
        if (was != gamePid) Invalidate();
        if (was != 0 && gamePid == 0 && gameWasRunning)
        {
            gameWasRunning = false;
            // Restore after exit is on by default through restore.aftergame and is skipped when
            // the journal holds no entries.
            if (cfg.GetBool("restore.aftergame", true) && Journal.Load().Count > 0)
            {
                // The restore runs off the UI thread, and its toast comes back through SafeInvoke;
                // a thrown error becomes a failure toast carrying its message.
                WaitCallback restore = delegate
                {
                    List<Journal.Result> res = null; string err = null;
                    try { res = Journal.RestoreAll(); } catch (Exception ex) { err = ex.Message; }
                    SafeInvoke(delegate
                    {
                        Toast("Игра закрыта — " + (res != null ? RestoreSummary(res) : "не удалось вернуть изменения: " + err), res != null);
                        RefreshTweaks(); // плашки оффера/Готово — что восстановлено, ровно то снова доступно
                    });
                };
                // In snapshot mode the callback runs inline with a null state, which it does not
                // use.
                if (snapshotMode) { restore(null); return; }
                ThreadPool.QueueUserWorkItem(restore);
            }
        }
    }

    // ---- настройки сети ----
    // Куда меряем: пресет или любой свой адрес
    public TargetDef Target()
    {
        string addr = cfg.Get("net.target", "1.1.1.1");
        var p = NetProbe.Presets.FirstOrDefault(x => x.Address == addr);
        return p ?? new TargetDef(addr, "Тестовый хост · " + addr);
    }

    /// <summary>
    /// Configured counts below 5 are raised to 5, so a setting of 0 or 3 still sends 5 probes; the
    /// default is 40.
    /// </summary>
    public int ProbeCount { get { return Math.Max(5, cfg.GetInt("net.count", 40)); } }

    // Сколько займёт замер, с
    public double PlannedSeconds { get { return (NetProbe.LocalRequests + ProbeCount) * NetProbe.IntervalMs / 1000.0; } }

    /// <summary>
    /// netBusy blocks a second run until NetDone clears it. Target, count and whether the game was
    /// running are read on the UI thread before the thread starts, so later changes in settings do
    /// not alter a run already under way.
    /// </summary>
    public void StartNet(string origin)
    {
        if (netBusy) return;
        netBusy = true; netCancel = false; netOrigin = origin;
        TargetDef target = Target(); int count = ProbeCount;
        // The run is tagged with the game of its start, read here on the UI thread.
        GameDef gd = game; bool running = gamePid != 0;
        // liveRun is cleared so that NetProgress reports 0 until the probe publishes its first
        // partial result.
        liveRun = null;
        new Thread(delegate()
        {
            // Cancellation is polled through the lambda that reads netCancel, and each partial
            // result is published to liveRun for NetProgress.
            NetRun run = NetProbe.Run(target, count, true, () => netCancel, r => liveRun = r);
            run.GameId = gd != null ? gd.Id : "";
            run.GameName = gd != null ? gd.Name : "";
            run.GameRunning = running;
            SafeInvoke(delegate { NetDone(run); });
        }) { IsBackground = true }.Start();
        // Only a run started from the home page also takes a process load snapshot.
        if (origin == "home") StartProcSample();
        Invalidate();
    }
    public void CancelNet() { netCancel = true; /*фоновый этап увидит флаг и остановится сам*/ Invalidate(); }
    public bool CancelRequested { get { return netCancel; } }

    /// <summary>
    /// Runs on the UI thread with the finished run. The run is appended to history only when the
    /// external target got at least one probe, and history is reloaded only after a successful
    /// append; a failed write is ignored.
    /// </summary>
    public void NetDone(NetRun run)
    {
        liveRun = null; lastRun = run; viewRunId = null; bool appended = false;
        if (run.External != null && run.External.Sent > 0)
        {
            try { History.Append(run); appended = true; } catch { }
        }
        if (appended) history = History.Load();
        // в сценарий «Улучшить» — только реальные замеры: отменённый прогон неполон и стал бы «ДО»
        if (netOrigin == "home" && !run.Cancelled)
        {
            // A home measurement taken after tweaks were applied becomes the AFTER half of the
            // comparison. Any other state starts a fresh BEFORE and drops the old AFTER. Example:
            // measure, apply, measure gives compared; measuring again from compared starts over at
            // measured.
            if (flow == "applied" && flowBefore != null) { flowAfter = run; flow = "compared"; }
            else { flowBefore = run; flowAfter = null; flow = "measured"; }
        }
        if (run.Offline) Toast("Нет подключения к сети — сетевой тест не выполнен", false);
        else if (run.Cancelled) Toast("Тест остановлен", false);
        netBusy = false;
        Invalidate();
    }

    // Прогресс — по числу фактически отправленных проб
    public double NetProgress()
    {
        // liveRun is read once into a local because the probe thread can replace it, and progress
        // is counted on a copy of that run.
        NetRun r = liveRun; if (r == null) return 0;
        NetRun s = r.Copy();
        int sent = s.Probes.Sum(p => p.Sent);
        // Example: ProbeCount 40 gives 12 + 80 = 92 expected probes; 46 sent gives 0.5. Without a
        // gateway only the 40 external probes go out. Min caps overshoot at 1.
        double want = (s.Gateway != null && s.Gateway.Error == null ? NetProbe.LocalRequests + ProbeCount : 0) + ProbeCount;
        return Math.Min(1, sent / want);
    }

    // снимок нагрузки — в фоне, а не на кадре отрисовки
    public void StartProcSample()
    {
        // procBusy allows one sampling thread at a time; a call made while one is running is
        // dropped, not queued.
        if (procBusy) return;
        procBusy = true;
        GameDef g = game; // фоновый этап не должен работать со сменившейся игрой
        new Thread(delegate()
        {
            List<ProcInfo> res = null;
            // A failed sample leaves res null, which is stored as procs; Heavy then returns an
            // empty list.
            try { res = SysProbe.Sample(g, 1000); } catch { }
            SafeInvoke(delegate
            {
                procs = res;
                procTime = DateTime.Now; procBusy = false;
                RefreshTweaks();
                Invalidate();
            });
        }) { IsBackground = true }.Start();
    }

    // статусы твиков снимаем в фоне
    public void RefreshTweaks()
    {
        if (snapshotMode) { ReadTweaks(); return; } // в скриншоте результат встанет в тот же кадр
        // A refresh requested while another is running is dropped. Merge applies the whole set of
        // states in one UI-thread step.
        if (tweaksBusy) return;
        tweaksBusy = true;
        new Thread(delegate()
        {
            Dictionary<string, string[]> r = ReadTweakStates();
            SafeInvoke(delegate { Merge(r); tweaksBusy = false; Invalidate(); });
        }) { IsBackground = true }.Start();
    }

    // статусы читаются в фоне и вливаются целиком за один раз
    private Dictionary<string, string[]> ReadTweakStates()
    {
        PowerPlanTweak.ResetCache(); // свежее чтение, включая схемы питания
        Dictionary<string, string[]> r = new Dictionary<string, string[]>();
        foreach (Tweak t in Catalog.All)
        {
            string un = null, val = null;
            // Each property is read in its own try, so a tweak that throws leaves null only in
            // that field and the loop goes on. A null value later keeps the tweak from being
            // offered.
            try { un = t.Unavailable; } catch { }
            try { val = t.Read(); } catch { }
            r[t.Id] = new[] { val, un };
        }
        return r;
    }

    // статусы/доступность: [0] — текущее значение, [1] — причина недоступности
    private void Merge(Dictionary<string, string[]> r)
    {
        foreach (KeyValuePair<string, string[]> kv in r) { tweakNow[kv.Key] = kv.Value[0]; tweakUnavail[kv.Key] = kv.Value[1]; }
        // офферы/плашки пересчитать по свежим значениям
        DropTweakMemo();
        // A pending apply-all from startup runs once, on the first merge that finds a license and
        // no apply in progress. It is posted with BeginInvoke so it runs after this merge has
        // stored fresh states, and it opens the requested section, or home if there is none.
        if (applyAllOnStart && licensed && !applyBusy)
        {
            applyAllOnStart = false;
            string sec = applyAllSection;
            BeginInvoke(new Action(() => { if (sec != null) Go(sec); else Go("home"); ApplyAll(sec); }));
        }
        // первое чтение — в выбор попадают только предлагаемые твики
        if (!tweakPickInit)
        {
            // The selection is seeded only on the first merge, from the tweaks offered at that
            // moment; later merges leave the user's picks alone.
            tweakPickInit = true;
            foreach (Tweak t in Catalog.All)
                if (TweakOffer(t)) tweakPick.Add(t.Id);
        }
    }

    // синхронный пересчёт
    public void ReadTweaks() { Merge(ReadTweakStates()); }
    /// <summary>
    /// Returns the stored reason, or null when the tweak is available or has not been read yet.
    /// </summary>
    public string TweakUnavailable(Tweak t) { string s; return tweakUnavail.TryGetValue(t.Id, out s) && s != null ? s : null; }

    // сброс памяти офферов — следующий запрос пересчитает их заново
    public void DropTweakMemo()
    {
        offerMemo.Clear(); doneMemo.Clear();
    }
    // Предлагать ли твик: ещё не применён, значение прочитано, доступен и не в желаемом состоянии.
    // Результат помнится 400 мс
    public bool TweakOffer(Tweak t)
    {
        // Both caches are dropped whenever the journal version changes, so an apply or restore
        // shows on the next query instead of after the 400 ms window.
        if (memoVer != Journal.Version) { memoVer = Journal.Version; offerMemo.Clear(); doneMemo.Clear(); }
        KeyValuePair<DateTime, bool> m;
        // Example: a cached result from 150 ms ago is returned as is, while one from 450 ms ago is
        // computed again.
        if (offerMemo.TryGetValue(t.Id, out m) && (DateTime.Now - m.Key).TotalMilliseconds < 400) return m.Value;
        string now; tweakNow.TryGetValue(t.Id, out now);
        // A tweak with no Target, or with no value read yet, is not offered.
        bool r = !Journal.IsApplied(t.Id) && now != null
            && TweakUnavailable(t) == null && t.Target != null && !IsDone(t, now);
        offerMemo[t.Id] = new KeyValuePair<DateTime, bool>(DateTime.Now, r);
        return r;
    }

    // занятость советов: апплай/откат не должен идти второй раз параллельно на том же ключе
    public bool TweakBusy(string id) { lock (tweakBusy) return tweakBusy.Contains(id); }
    /// <summary>
    /// Checking and adding the id happen under one lock, so two clicks on the same tweak start one
    /// job and the second returns silently. A thrown exception becomes a result starting with '!',
    /// which the done callbacks strip before showing it. The id is released on the UI thread before
    /// done runs, and tweak states are refreshed afterwards.
    /// </summary>
    private void RunTweakJob(Tweak t, Func<string> job, Action<string> done)
    {
        lock (tweakBusy) { if (tweakBusy.Contains(t.Id)) return; tweakBusy.Add(t.Id); }
        Invalidate();
        new Thread(delegate()
        {
            string res;
            try { res = job(); } catch (Exception ex) { res = "!" + ex.Message; }
            SafeInvoke(delegate { lock (tweakBusy) tweakBusy.Remove(t.Id); done(res); RefreshTweaks(); Invalidate(); });
        }) { IsBackground = true }.Start();
    }

    // права администратора (в демо-режиме не требуются)
    public bool TweakAdmin { get { return bDemo || FrameCapture.Elevated(); } }
    /// <summary>
    /// Admin-only tweaks without elevation open the restart dialog instead of running.
    /// Journal.Apply returns null on success or an error text. A success while the flow holds a
    /// BEFORE measurement moves it to applied, so the next home test is compared against that
    /// measurement.
    /// </summary>
    public void ApplyOne(Tweak t)
    {
        if (t.NeedsAdmin && !TweakAdmin) { AskAdmin(t.Title); return; }
        RunTweakJob(t, () => Journal.Apply(t), err =>
        {
            if (err == null)
            {
                lastApplied = new List<string> { t.Title };
                if (flowBefore != null && (flow == "measured" || flow == "compared")) flow = "applied";
            }
            if (err == null) Toast(t.Title + ": применено" + (t.Note != null ? " · " + t.Note : "") + ". Исходное значение сохранено", true);
            else Toast(t.Title + ": " + err.TrimStart('!'), false);
        });
    }
    /// <summary>
    /// The job stores Journal.Restore's result in rr and returns null. If Restore throws, rr stays
    /// null and the '!' message is shown instead. A restore skipped because the user changed the
    /// value gets a good toast, as a successful one does.
    /// </summary>
    public void RestoreOne(Tweak t)
    {
        if (t.NeedsAdmin && !TweakAdmin) { AskAdmin(t.Title); return; }
        Journal.Result rr = null;
        RunTweakJob(t, () => { rr = Journal.Restore(t.Id); return null; }, err =>
        {
            if (rr != null) Toast(t.Title + ": " + rr.Outcome, rr.Restored || rr.SkippedUserChange);
            else Toast(t.Title + ": " + (err ?? "").TrimStart('!'), false);
        });
    }
    // вернуть всё — в фоне; снимает баннер краха
    public void RestoreAllAsync()
    {
        // restoreBusy blocks a second restore-all until the first one reports back.
        if (restoreBusy) return;
        restoreBusy = true; Invalidate();
        new Thread(delegate()
        {
            List<Journal.Result> res = null; string err = null;
            try { res = Journal.RestoreAll(); } catch (Exception ex) { err = ex.Message; }
            SafeInvoke(delegate
            {
                restoreBusy = false;
                // A restore that threw leaves the banner: its changes may still be applied.
                if (res != null) crashBanner = false;
                RefreshTweaks();
                string sum = res != null ? RestoreSummary(res) : "не удалось вернуть изменения: " + err;
                // Neither text is empty, so indexing sum[0] is fine.
                Toast(char.ToUpper(sum[0]) + sum.Substring(1), res != null);
                Invalidate();
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Builds a two-button modal in which button 0 restarts elevated; pressing Enter in OnKeyDown
    /// also triggers button 0 of an open dialog.
    /// </summary>
    public void AskAdmin(string what)
    {
        var d = new Dialog { Title = "Нужны права администратора",
            Text = "«" + what + "» меняет системную настройку (HKLM, netsh или точка восстановления). Перезапустите EvraBex от имени администратора — Windows покажет запрос UAC. Журнал изменений и история сохранятся." };
        d.Buttons.Add(Tuple.Create("Перезапустить от админа", 0, new Action(() => { CloseModal(); RestartElevated(); })));
        d.Buttons.Add(Tuple.Create("Отмена", 1, new Action(CloseModal)));
        ShowModal(d);
    }

    // ---- экран ресурсов ----
    // Заметные процессы; закрыть можно те, что с окном и не помечены как нужные
    public List<ProcInfo> Heavy()
    {
        // With no sample yet the result is an empty list, not null.
        if (procs == null) return new List<ProcInfo>();
        return procs.Where(p => SysProbe.Noticeable(p)).ToList();
    }
    /// <summary>
    /// Narrows Heavy to processes that have a window and no Keep reason.
    /// </summary>
    public List<ProcInfo> Closable() { return Heavy().Where(p => p.Keep == null && p.HasWindow).ToList(); }
    public static string Pretty(ProcInfo p)
    {
        string n = p.Name;
        // Only the first character is upper-cased, and an empty name is returned unchanged.
        return n.Length > 0 ? char.ToUpper(n[0]) + n.Substring(1) : n;
    }
    public static string Pretty(string n) { return n.Length > 0 ? char.ToUpper(n[0]) + n.Substring(1) : n; }

    // Отмеченные твики и процессы к закрытию
    public int PrepCount
    {
        get
        {
            // A picked id counts only if Journal still finds the tweak and it is currently
            // offered; the self-test entry counts without being offered. Example: three picked
            // tweaks, one of them already applied, plus two processes give 2 + 2 = 4.
            return tweakPick.Count(id => { Tweak t = Journal.Find(id); return t != null && (id == "selftest" || TweakOffer(t)); }) + procPicked.Count;
        }
    }
    /// <summary>
    /// Runs synchronously on the UI thread: picked tweaks first, then a graceful close of each
    /// picked process. Each failure is collected with its reason and does not stop the rest.
    /// </summary>
    public void ApplyPrep()
    {
        List<string> ok = new List<string>(), fail = new List<string>();
        // The current process's session id is passed to CloseGracefully with each process name.
        int sess = Process.GetCurrentProcess().SessionId;
        foreach (string id in tweakPick.ToList())
        {
            Tweak t = Journal.Find(id);
            if (t == null || (id != "selftest" && !TweakOffer(t))) continue; // снятое состояние не пере-апплаится
            string err = Journal.Apply(t);
            if (err == null) ok.Add(t.Title); else fail.Add(t.Title + ": " + err);
        }
        foreach (string procName in procPicked.ToList())
        {
            string err = SysProbe.CloseGracefully(procName, sess);
            if (err == null) ok.Add("закрыть " + Pretty(procName)); else fail.Add(Pretty(procName) + ": " + err);
        }
        // Process picks are cleared entirely, but tweak picks lose only the applied ones, so a
        // tweak that failed stays selected for another try.
        procPicked.Clear();
        tweakPick.RemoveWhere(id => Journal.IsApplied(id)); // уже применённое в выборе не остаётся
        lastApplied = ok; RefreshTweaks();
        if (ok.Count > 0 && flowBefore != null && (flow == "measured" || flow == "compared")) flow = "applied";
        // Example: two successes and one failure with a BEFORE run give the applied count, the
        // hint to test again and a failure count of 1. With no successes the failures are listed
        // in full, or 'Ничего не выбрано' is shown if nothing was attempted.
        Toast(ok.Count > 0 ? "Применено: " + ok.Count + (flowBefore != null ? ". Повторите проверку, чтобы сравнить" : "")
            + (fail.Count > 0 ? " · не вышло: " + fail.Count : "") : (fail.Count > 0 ? "Не применено: " + string.Join("; ", fail.ToArray()) : "Ничего не выбрано"), ok.Count > 0);
        // закрытые программы уходят не сразу — перечитать снимок процессов через 1.5 с
        if (ok.Any(d => d.StartsWith("закрыть ")))
            ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(1500); SafeInvoke(StartProcSample); });
        Invalidate();
    }

    // Короткая сводка по восстановлению — для тоста и для строки о результате в модальном окне
    public static string RestoreSummary(List<Journal.Result> res)
    {
        // Each result counts once, as restored, as skipped because the user changed it, or else as
        // an error. Example: five results with 3 restored and 1 skipped report 3, then 1 skipped,
        // then 1 error. The text is never empty.
        if (res.Count == 0) return "нечего восстанавливать";
        int ok = res.Count(r => r.Restored), skip = res.Count(r => r.SkippedUserChange);
        string s = "восстановлено: " + ok;
        if (skip > 0) s += ", не тронуто (изменено вами): " + skip;
        int bad = res.Count - ok - skip;
        if (bad > 0) s += ", ошибок: " + bad;
        return s;
    }

    // Общий путь «вернуть всё» — кнопка панели и модальное окно ресурсов
    public List<Journal.Result> RestoreAllNow()
    {
        // Unlike RestoreAllAsync, this runs on the calling thread and lets exceptions propagate;
        // the crash banner is cleared only after RestoreAll returns.
        List<Journal.Result> res = Journal.RestoreAll();
        RefreshTweaks(); crashBanner = false;
        string s = RestoreSummary(res);
        // RestoreSummary never returns an empty string, so s[0] exists.
        Toast(char.ToUpper(s[0]) + s.Substring(1), true);
        Invalidate();
        return res;
    }

    // ---- FPS и задержки кадра (PresentMon) ----
    // последний замер текущей игры — по её ID
    public FpsRun LastFps() { return game != null ? fpsAll.LastOrDefault(f => f.GameId == game.Id) : null; }

    /// <summary>
    /// When FrameCapture.Status returns a reason, that reason is shown and no capture starts. Pid,
    /// duration and game are captured before the thread starts, so the result is tagged with the
    /// game at start. It is stored by label, and any label other than "A" fills slot B.
    /// </summary>
    public void StartFps(string label)
    {
        if (fpsBusy || game == null) return;
        string why = FrameCapture.Status(gamePid != 0);
        if (why != null) { fpsError = why; Invalidate(); return; }
        fpsBusy = true; fpsCancel = false; fpsError = null;
        string exe = FrameCapture.Locate();
        int pid = gamePid, secs = fpsSeconds;
        GameDef g = game;
        new Thread(delegate()
        {
            string captureError;
            FpsRun r = FrameCapture.Capture(exe, pid, secs, () => fpsCancel, out captureError);
            SafeInvoke(delegate
            {
                fpsBusy = false;
                if (r == null) fpsError = captureError;
                else
                {
                    r.GameId = g.Id; r.GameName = g.Name; r.Label = label;
                    // A failed write to the FPS store is ignored, and the run is still kept in
                    // memory for this session.
                    try { FpsRun.Append(r); } catch { }
                    fpsAll.Add(r);
                    if (label == "A") fpsA = r; else fpsB = r;
                }
                Invalidate();
            });
        }) { IsBackground = true }.Start();
        Invalidate();
    }
    public void PickPresentMon()
    {
        using (OpenFileDialog d = new OpenFileDialog())
        {
            d.Title = "Где лежит PresentMon.exe";
            d.Filter = "PresentMon (*.exe)|*.exe";
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // The chosen path is saved to config and handed to FrameCapture at once, so the next
            // capture uses it.
            cfg.Set("fps.presentmon", d.FileName);
            cfg.Save();
            FrameCapture.ConfiguredPath = d.FileName;
            Invalidate();
        }
    }

    // ---- тосты поверх интерфейса страницы ----
    public void Toast(string s, bool good, int ms = 4200)
    {
        // A new toast replaces any visible one and restarts its timer.
        toastText = s; toastAt = DateTime.Now; toastGood = good; toastMs = ms;
        Invalidate();
    }
    // тост виден ms (по умолчанию 4.2 с)
    private bool ToastVisible { get { return toastText != null && (DateTime.Now - toastAt).TotalMilliseconds < toastMs; } }
    public void HideToast() { toastText = null; }

    // из фонового потока — в UI-поток, без падения при закрытом окне
    // (в режиме снимка и до создания окна — сразу)
    public void SafeInvoke(Action a)
    {
        // Before the handle exists BeginInvoke cannot post, so the action runs directly on the
        // calling thread; snapshot mode does the same so the action finishes within one frame.
        if (snapshotMode || !IsHandleCreated) { a(); return; }
        // An InvalidOperationException from a form being torn down is swallowed, and the action is
        // then dropped without notice.
        try { if (!IsDisposed) BeginInvoke(a); }
        catch (InvalidOperationException) { }
    }

    // ---- helpers ----
    public static string Num(double v, int digits)
    {
        // NaN prints as a dash. digits caps the decimals without padding: Num(3.456, 2) rounds to
        // 3.46 and Num(3.5, 2) keeps one place, both written with Ru's decimal separator.
        if (double.IsNaN(v)) return "—";
        return v.ToString(digits == 0 ? "0" : "0." + new string('#', digits), Ru);
    }
    /// <summary>
    /// Values under 1 ms show as '&lt;1 мс' rather than as a rounded 0.
    /// </summary>
    public static string Ms(double v) { return double.IsNaN(v) ? "—" : v < 1 ? "<1 мс" : Num(v, 1) + " мс"; }

    public void Go(string p)
    {
        // The page animation restarts only on a real page change, but calling Go for the current
        // page still closes menus and details and resets the scroll.
        if (p != page) { SetAnim("page", 0f); pageT0 = DateTime.Now; } // анимация смены страницы
        page = p; netDetails = false; fpsApps = false; gameMenu = false; regMenu = false; scrollY = 0;
        Invalidate();
    }

    // элемент, доступный мышью; Id нужно и для hover-подсветки.
    // При обрезке зона сдвигается на regDy и кликабельна только в видимой части
    public void Reg(string id, RectangleF r, Action act = null)
    {
        // While clipping is on, the zone is shifted by regDy and cut to regClip. A zone entirely
        // outside the clip is not registered, so hidden items cannot be clicked.
        if (regClipOn)
        {
            r.Y += regDy;
            r = RectangleF.Intersect(r, regClip);
            if (r.Width <= 0 || r.Height <= 0) return;
        }
        hits.Add(new Hit { R = r, Id = id, Act = act });
    }
    public bool Hot(string id) { return hot == id; }

    // Хиты последнего отрисованного кадра, сверху вниз
    private Hit HitAt(PointF p)
    {
        // The search runs from the end, so where zones overlap the last registered hit, drawn on
        // top, wins.
        for (int i = lastHits.Count - 1; i >= 0; i--) if (lastHits[i].R.Contains(p)) return lastHits[i];
        return null;
    }

    /// <summary>
    /// Dividing by Sc turns device pixels into unscaled layout units.
    /// </summary>
    private static PointF ToLayout(MouseEventArgs e) { return new PointF(e.X / Sc, e.Y / Sc); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        mouse = ToLayout(e);
        Hit h = HitAt(mouse);
        string id = h != null ? h.Id : null;
        // Only hits that have an action get the hand cursor and the hover sound, but any change of
        // id still repaints for hover highlighting.
        Cursor = h != null && h.Act != null ? Cursors.Hand : Cursors.Default;
        if (id != hot) { hot = id; if (h != null && h.Act != null) Sounds.Hover(); Invalidate(); }
        if (dragId != null) { DragTo(mouse); Invalidate(); }
        // перетаскивание приложения: кнопка зажата и мышь ушла за порог — режим перетаскивания
        if (bDragApp != null && (Control.MouseButtons & MouseButtons.Left) != 0)
        {
            // A drag starts once the Manhattan distance from the press point exceeds 6 layout
            // units. Moving 4 right and 3 down gives 7 and starts it; 3 and 3 gives 6 and does
            // not.
            if (!bDragging && (Math.Abs(mouse.X - bDragFrom.X) + Math.Abs(mouse.Y - bDragFrom.Y)) > 6)
            { bDragging = true; GhostReset(); Cursor = Cursors.SizeAll; }
            if (bDragging) Invalidate();
        }
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hot != null) { hot = null; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        PointF p = ToLayout(e);
        Hit h = HitAt(p);
        // клик вне дропдауна закрывает его; клик по самому пункту — обычный путь
        if (gameMenu && (h == null || (!h.Id.StartsWith("gm:") && h.Id != "gamebtn"))) { gameMenu = false; down = null; Invalidate(); return; }
        if (regMenu && (h == null || (!h.Id.StartsWith("rm:") && h.Id != "bst:region" && h.Id != "bst:side" && !h.Id.StartsWith("kv:")))) { regMenu = false; down = null; Invalidate(); return; }
        if (bRouteMenu && (h == null || (!h.Id.StartsWith("rm:") && h.Id != "rl:mid" && h.Id != "rl:side"))) { bRouteMenu = false; down = null; Invalidate(); return; }
        if (bAddMenu && (h == null || (!h.Id.StartsWith("rl:f:") && h.Id != "rl:exe" && h.Id != "rl:sheet" && h.Id != "rl:close"))) { bAddMenu = false; down = null; Invalidate(); return; }
        if (bSlotMenu >= 0 && (h == null || (!h.Id.StartsWith("sm:") && !h.Id.StartsWith("rl:slot:")))) { bSlotMenu = -1; down = null; Invalidate(); return; }
        down = h != null ? h.Id : null;
        // Pressing an app tile keeps its id after the 7-character 'rl:app:' prefix as a drag
        // candidate; OnMouseMove decides whether it becomes a drag.
        bDragApp = (h != null && h.Id.StartsWith("rl:app:")) ? h.Id.Substring(7) : null;
        bDragging = false; bDragFrom = p;
        if (h != null && h.Act != null)
        {
            Sounds.Click(); pressId = h.Id; AddRipple(h.Id, new PointF(p.X - h.R.X, p.Y - h.R.Y));
            // Sliders start dragging on press and take the value at the press point at once.
            if (h.Id.StartsWith("slider:")) { dragId = h.Id; dragRect = h.R; DragTo(p); }
        }
        // пустая шапка — таскает окно (только в обычном, не развёрнутом состоянии)
        if (h == null && p.Y < HeaderH && dlg == null && WindowState == FormWindowState.Normal)
        {
            // A press on empty header space hands the window to the system move loop by releasing
            // capture and sending a caption click. This happens only in the normal window state
            // with no dialog open.
            ReleaseCapture();
            SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero); // HTCAPTION
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        Hit h = HitAt(ToLayout(e));
        // A slider drag ends on any release, wherever the mouse is, and no click action runs.
        if (dragId != null) { string d = dragId; dragId = null; down = null; pressId = null; DragEnd(d); Invalidate(); return; }
        // перетаскивание приложения завершилось — бросить его в точке отпускания
        if (bDragging)
        {
            RelayDrop(ToLayout(e));
            bDragging = false; bDragApp = null; down = null; pressId = null;
            Cursor = Cursors.Default; Invalidate(); return;
        }
        // отпустили на исходной плашке без движения — обычный клик (открыть дропдаун приложения)
        bDragApp = null;
        // A click fires only when press and release land on the same hit id, so sliding off a
        // button before releasing cancels it.
        if (h != null && h.Id == down && h.Act != null) h.Act();
        down = null; pressId = null; Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape closes only the topmost layer: the dialog first, then the game menu, network
        // details and the FPS app list.
        if (e.KeyCode == Keys.Escape)
        {
            if (dlg != null) { CloseModal(); }
            else if (gameMenu) gameMenu = false;
            else if (netDetails) netDetails = false;
            else if (fpsApps) fpsApps = false;
            Invalidate();
        }
        // Enter runs the first button of an open dialog.
        if (e.KeyCode == Keys.Return && dlg != null && dlg.Buttons.Count > 0)
            dlg.Buttons[0].Item3();
    }

    // ---- окно ----
    // ---- сообщения от трея ----
    protected override void WndProc(ref Message m)
    {
        // Tray message ids are compared only when nonzero, so an id that was never registered
        // cannot match a message of 0.
        if (m.Msg == Tray.ShowMessage && Tray.ShowMessage != 0) { ShowFromTray(); return; }
        // A tray exit marks the close as a real, confirmed exit before calling Close.
        if (m.Msg == Tray.ExitMessage && Tray.ExitMessage != 0) { reallyExit = true; closingConfirmed = true; Close(); return; }
        base.WndProc(ref m);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A client area under 2 pixels, as when minimized, is ignored, so W and H keep their last
        // usable values.
        if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
        // Layout size is kept in unscaled units: a client 1600 pixels wide at Sc 1.25 gives W
        // 1280.
        W = ClientSize.Width / Sc; H = ClientSize.Height / Sc;
        PlaceInput();
        Invalidate();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        InitTray();
        // Hiding is posted with BeginInvoke, so it happens after this handler finishes, including
        // the startup jobs below.
        if (startHidden) BeginInvoke(new Action(() => { Hide(); }));
        if (startPage != null) Go(startPage);
        // Tweak states, the process sample and the server regions all start in the background as
        // soon as the window is shown.
        RefreshTweaks();
        StartProcSample();
        StartRegions();
        // ключ из командной строки — активировать сразу
        if (autoKey != null && !licensed) { EnsureKeyBox(); keyBox.Text = autoKey; DoActivate(); }
        Invalidate();
    }
}

}
