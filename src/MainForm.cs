/*
 * A borderless, fixed-size main window that paints everything itself, and this part covers its
 * startup, its animated background and how network test results are shown. The constructor loads
 * saved config, history and FPS runs, hands other classes delegates that read the current game and
 * process id, starts the pacer and a two-second UI timer, and shows a recovery banner when the
 * journal has entries. DrawLiveBackground computes every moving element from one elapsed-seconds
 * clock. NetVerdict and Stages turn a NetRun into a single verdict and a three-step pipeline that
 * StageIcon draws. DrawLatency, Series and DrawSpark plot round-trip times, where a negative RTT
 * marks a lost reply and breaks the line. Legend and DeltaRows return the next free coordinate so
 * callers can chain them.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace EvraBex
{
    partial class MainForm : Form
    {
        // ------------------------------------------------------ layout metrics (source dip)
        public float W = DefaultW, H = DefaultH;              // changes with DPI and resize
        /// <summary>
        /// Sc forwards to Fx.Scale; the layout fields here are in source DIPs and are multiplied by
        /// Sc only when converted to pixels, as the constructor does for the window sizes.
        /// </summary>
        static float Sc { get { return Fx.Scale; } }
        /// <summary>
        /// True when either side is under its threshold: for example W=960, H=700 is compact
        /// because 960 &lt; 1000. Stages uses this to drop the gateway prefix from the LAN note.
        /// </summary>
        public bool Compact { get { return W < 1000 || H < 660; } }
        public float NavW { get { return 0; } }               // no sidebar
        /// <summary>
        /// Horizontal padding is 28 below a width of 1000 and 40 otherwise, using the same width
        /// cut as Compact.
        /// </summary>
        float PadX { get { return W < 1000 ? 28 : 40; } }

        public bool animOn = true;      // view motion only: count-up + replay
        public bool rippleOn = true;    // click ripple only — never progress
        readonly Dictionary<string, float> animValues = new Dictionary<string, float>();
        DateTime lastFrame = DateTime.Now;
        readonly List<Ripple> ripples = new List<Ripple>();
        // Wakes the drawing pacer thread.
        readonly AutoResetEvent pacerWake = new AutoResetEvent(false);
        /// <summary>
        /// Marked volatile so that a frame time written on one thread is seen by another, since a
        /// separate pacer thread exists alongside the UI thread.
        /// </summary>
        volatile float paintMs = 4;             // EMA of how long one frame takes
        // The full-window background (lights / particles), on its own switch.
        public bool bgAnimOn = true;
        /// <summary>
        /// A Stopwatch gives monotonic elapsed time, so the background phase does not jump when the
        /// system clock changes. DrawLiveBackground turns it into the seconds value t that drives
        /// every sine phase.
        /// </summary>
        readonly Stopwatch bgClock = Stopwatch.StartNew();   // wall time for the background
        readonly Dictionary<string, Bitmap> lightSprites = new Dictionary<string, Bitmap>();  // cached spotlight bitmaps

        // ------------------------------------------------------ app state
        public string page = "home";

        // network
        public List<NetRun> history = new List<NetRun>();
        public List<string> picked = new List<string>();        // selected for compare
        public string netOrigin = "";

        // optimize
        public string flow = "idle";          // idle | applying | applied | reverting | restore_offer | restored
        /// <summary>
        /// Case-insensitive, so process names that differ only in letter case count as one pick.
        /// </summary>
        public HashSet<string> procPicked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> tweakPick = new HashSet<string>();
        public Dictionary<string, string> tweakNow = new Dictionary<string, string>();   // live state: id → hint
        public List<string> lastApplied = new List<string>();
        public int fpsSeconds = 30;
        public List<FpsRun> fpsAll = new List<FpsRun>();

        // toast
        bool toastGood = true;
        // Platform support, re-measured on load.
        public Dictionary<string, string> tweakUnavail = new Dictionary<string, string>();
        // Offer memo: (moment, answer) per key.
        readonly Dictionary<string, KeyValuePair<DateTime, bool>> offerMemo = new Dictionary<string, KeyValuePair<DateTime, bool>>();
        int memoVer = -1;
        // Ids of tweaks currently being applied or reverted.
        public readonly HashSet<string> tweakBusy = new HashSet<string>();
        // ----------------------------------------------------------------- navigation (hit-testing)

        List<Hit> hits = new List<Hit>();
        List<Hit> lastHits = new List<Hit>();   // double buffer: pos-only page redraws

        // ----------------------------------------------------------------- state

        PointF mouse = new PointF(-1, -1);

        // Last results, keyed by target.
        readonly Dictionary<string, KeyValuePair<DateTime, int[]>> doneMemo = new Dictionary<string, KeyValuePair<DateTime, int[]>>();

        public string licState = "empty";
        public string licMsg = "";
        DateTime licShakeT0 = DateTime.MinValue, licOkT0 = DateTime.MinValue;
        // Key that had a prompt in flight when we fell to tray — re-sent on restore.
        public string pendingKey = "";
        public List<double> pingHist = new List<double>();
        public readonly List<double> monSamples = new List<double>();   // long-session median source

        // ------------------------------------------------------ boost card state
        string bState = "off";   // off | on
        /// <summary>
        /// Pings are appended in order, so the last element is the newest point on the live graph.
        /// </summary>
        readonly List<double> bPing = new List<double>();  // last pings, for the live graph
        readonly Queue<uint> bNewIps = new Queue<uint>();  // addresses seen by the connection watch, freshest last
        Dictionary<string, bool> bRunning = new Dictionary<string, bool>(); // key → deps running
        DateTime bOnAt = DateTime.MinValue;                // when the card reached On

        // Slot geometry from the last paint: (screen rect, menu id), for the right-click.
        readonly RectangleF[] bSlotScreen = new RectangleF[3];
        int bSlotMenu = -1;
        // When each slot's smart apply last ran — drives EQ bar pop, LED flash, row sweep.
        readonly DateTime[] bSlotFxAt = new DateTime[] { DateTime.MinValue, DateTime.MinValue, DateTime.MinValue };
        DateTime bGhostT = DateTime.MinValue;
        DateTime ramAutoAt = DateTime.MinValue;  // last memory auto-clean
        DateTime dnsCurAt = DateTime.MinValue;   // debounce for the flush-on-network-change
        DateTime pageT0 = DateTime.Now;         // when the current page was entered (for transition fade)

        // ------------------------------------------------------ construction

        public MainForm()
        {
            // Config loads first because the game lookup below reads its "game" key and the FPS
            // settings read theirs.
            cfg = Config.Load();
            customGames = GameDef.LoadCustom();
            // When no game has the stored id, or the key is missing and the default empty id
            // matches nothing, game stays null.
            game = AllGames().FirstOrDefault(g => g.Id == cfg.Get("game", ""));
            history = History.Load();
            // LastOrDefault leaves lastRun null when the history is empty.
            lastRun = history.LastOrDefault();
            fpsAll = FpsRun.LoadAll();
            FrameCapture.ConfiguredPath = cfg.Get("fps.presentmon", "");
            // A missing key falls back to a 30-second capture.
            fpsSeconds = cfg.GetInt("fps.seconds", 30);

            SysInfo.Load();
            // Registered once for the process, never unregistered.
            if (!Journal.Extra.Contains(DnsTweak.Instance)) Journal.Extra.Add(DnsTweak.Instance);

            // Warm the game catalog off the UI thread so the window paints first.
            if (!snapshotMode) ThreadPool.QueueUserWorkItem(delegate {
                // Reading both counts is the whole job here. The values are discarded, and any
                // exception is dropped so the pool thread never throws.
                try { var n = Catalog.All.Count; var m = Catalog.Actions.Count; } catch { }
            });
            // These are delegates rather than copied values, so each call reads gamePid and game
            // as they are at that moment, including later updates from UpdateGamePid and polling.
            GamePriorityTweak.GamePid = delegate { return gamePid; };
            GameBind.Pid = delegate { return gamePid; };
            GameBind.Game = delegate { return game; };
            Sounds.Init();

            // Hardcode product identity — do not use Assembly.GetName().Name (can be folder default / "EvraBex.exe").
            Text = "EvraBex";
            FormBorderStyle = FormBorderStyle.None;          // custom title bar
            StartPosition = FormStartPosition.CenterScreen;
            // With automatic scaling off, every size below is scaled by Sc explicitly. For
            // example, at Sc=1.5 a 1200-DIP width becomes Math.Round(1800) pixels.
            AutoScaleMode = AutoScaleMode.None;              // we lay out in absolute DIPs
            BackColor = Fx.Content;
            MinimumSize = new Size((int)Math.Round(MinW * Sc), (int)Math.Round(MinH * Sc));
            ClientSize = new Size((int)Math.Round(DefaultW * Sc), (int)Math.Round(DefaultH * Sc));
            // With no border, Size equals the client size just set. Pinning both the maximum and
            // the minimum to it locks the window at the scaled default size and overrides the
            // minimum set above.
            MaximumSize = Size;                                     // fixed size: no resize
            MinimumSize = Size;
            MaximizeBox = false;
            // The form draws all of its own content inside WM_PAINT into an off-screen buffer,
            // which avoids flicker from a separate background erase. ResizeRedraw repaints the
            // whole window whenever its size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Icon = Brand.AppIcon();
            // KeyPreview lets the form see key events before any focused child control does.
            KeyPreview = true;
            StartPacer();

            // Status polling — every two seconds.
            poll = new System.Windows.Forms.Timer();
            // A Windows Forms timer ticks on the UI thread, so the five handlers run in order on
            // each tick without locking, every 2000 ms.
            poll.Interval = 2000;
            poll.Tick += delegate { PollGame(); RegionTick(); UpdateTrayText(); RamTick(); RelayTick(); };
            poll.Start();

            ApplyAppearance();
            UpdateGamePid();
            LicenseInit();
            // Offer recovery when a journal of an interrupted boost is on disk.
            crashBanner = Journal.Load().Count > 0;
        }

        // ------------------------------------------------------ live background

        void DrawLiveBackground(Graphics g)
        {
            // All motion is a function of t alone, so a dropped or late frame skips ahead instead
            // of stalling the animation.
            float t = (float)bgClock.Elapsed.TotalSeconds;
            // k dims the spotlights and the glow to 45% in the light theme.
            float k = Fx.Light ? 0.45f : 1f;

            // The transform is saved and reset so the fill covers the client area in raw pixels,
            // with +2 absorbing rounding. SourceCopy overwrites the old frame instead of blending
            // with it.
            var state = g.Save();
            g.ResetTransform();
            g.CompositingMode = CompositingMode.SourceCopy;
            using (var bg = new SolidBrush(Fx.Content)) g.FillRectangle(bg, 0, 0, W * Sc + 2, H * Sc + 2);
            g.CompositingMode = CompositingMode.SourceOver;
            g.CompositingQuality = CompositingQuality.HighSpeed;
            // Each light drifts on slow sines with different frequencies and phase offsets, so the
            // three rarely line up. For example, the first centre's x swings between 0.72·W and
            // 0.92·W.
            Light(g, W * (0.82f + 0.1f * (float)Math.Sin(t * 0.13)), -30 + 70 * (float)Math.Sin(t * 0.17 + 1), 540, Fx.Accent, 0.32f * k);
            Light(g, W * (0.04f + 0.1f * (float)Math.Sin(t * 0.11 + 2)), H * (0.92f + 0.07f * (float)Math.Cos(t * 0.15)), 500, Fx.SecondAccent, 0.16f * k);
            Light(g, W * (0.52f + 0.2f * (float)Math.Sin(t * 0.08 + 4)), H * (0.8f + 0.1f * (float)Math.Sin(t * 0.12)), 420, Fx.Accent, 0.1f * k);
            g.Restore(state);

            // brand mark, bottom right
            float mh = H * 0.66f;
            float mw = mh * 54.67f / 40;
            float mx = W - mw * 0.86f;
            float my = H - mh * 0.72f;
            // The size string is the cache key. For example, 1200×760 gives "1200x760", and the
            // path is rebuilt, placed and scaled again only when W or H changes, after the old
            // path is disposed.
            string key = W + "x" + H;
            if (bgMark == null || bgMarkKey != key)
            {
                if (bgMark != null) bgMark.Dispose();
                bgMark = Brand.MarkPath();
                using (var m = new Matrix())
                {
                    m.Translate(mx, my);
                    m.Scale(mh / 40, mh / 40);
                    // Transform bakes the position and scale into the path itself, so the cached
                    // path is drawn already in place on later frames.
                    bgMark.Transform(m);
                }
                bgMarkKey = key;
            }
            using (var fill = new SolidBrush(Fx.A(Fx.Ink, 0.04f))) g.FillPath(fill, bgMark);
            using (var edge = new Pen(Fx.A(Fx.Ink, Fx.Light ? 0.07f : 0.08f), 1.3f)) g.DrawPath(edge, bgMark);

            // sheen sweeping across the mark
            float sweep = t % 7 / 7;
            float sx = mx - mw * 0.4f + mw * 1.8f * sweep;
            var clip = g.Save();
            // Intersecting with the mark path keeps the sheen inside the mark's shape.
            // Restore(clip) later removes both this clip and the shear applied next.
            g.SetClip(bgMark, CombineMode.Intersect);
            var band = new RectangleF(sx - 120, my - 40, 240, mh + 80);
            // The two Transparent colours are placeholders; InterpolationColors below replaces
            // them with a fade in and out around a bright centre. The band is slanted 20° by a
            // shear, so its edges stay transparent (a 20° gradient across an upright rectangle
            // runs corner to corner and leaves hard bright edges).
            using (var sk = new Matrix(1, 0, -0.364f, 1, 0.364f * (my + mh / 2), 0)) g.MultiplyTransform(sk);
            using (var lg = new LinearGradientBrush(band, Color.Transparent, Color.Transparent, 0f))
            {
                var blend = new ColorBlend(3);
                blend.Colors = new[] { Fx.A(Fx.Accent, 0), Fx.A(Fx.Mix(Fx.Accent, Color.White, 0.4f), Fx.Light ? 0.14f : 0.22f), Fx.A(Fx.Accent, 0) };
                blend.Positions = new float[] { 0, 0.5f, 1 };
                lg.InterpolationColors = blend;
                g.FillRectangle(lg, band);
            }
            g.Restore(clip);

            // pulsing glow on the mark
            float gx = mx + 51 * mh / 40;
            float gy = my + 0.5f * mh / 40;
            float pulse = 0.5f + 0.5f * (float)Math.Sin(t * 1.6);
            Glow(g, gx, gy, 70 + 60 * pulse, Fx.Accent, 0.3f * k);

            // diagonal streaks
            double ang = -0.9075712110370514;   // -52°
            // The angle is negative and screen y points down, so (dx, dy) ≈ (0.616, −0.788) points
            // up and to the right.
            float dx = (float)Math.Cos(ang), dy = (float)Math.Sin(ang);
            for (int i = 0; i < 5; i++)
            {
                // Each streak has its own period, from 5.5 s to 10.7 s, and its own phase offset.
                // It is visible only during the first 55% of each cycle and hidden for the rest.
                float period = 5.5f + i * 1.3f;
                float phase = (t + i * 2.1f) % period / period;
                if (phase > 0.55f) continue;
                // u rescales the visible part to 0..1. The head starts 200 units behind its anchor
                // and travels 900 units along the direction.
                float u = phase / 0.55f;
                float hx = W * (0.15f + 0.17f * i) - 200 * dx + u * 900 * dx;
                float hy = H * (0.95f - 0.04f * i) - 200 * dy + u * 900 * dy;
                float len = 140 + 40 * i;
                // sin(πu) fades the streak in and out. For example, at u=0.5 the head reaches the
                // full alpha of 0.26 in the dark theme.
                float alpha = (float)Math.Sin(Math.PI * u) * (Fx.Light ? 0.14f : 0.26f);
                var tail = new PointF(hx - dx * len, hy - dy * len);
                var head = new PointF(hx, hy);
                using (var lg = new LinearGradientBrush(tail, head, Fx.A(Fx.Accent, 0), Fx.A(Fx.Mix(Fx.Accent, Color.White, 0.35f), alpha)))
                using (var pen = new Pen(lg, 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLine(pen, tail, head);
            }

            // rising particles
            foreach (float[] p in Particles)
            {
                float span = H + 40;
                // Each particle rises from H+20 to −20 and then wraps, because the modulo is taken
                // over span = H+40. p[1] offsets the start, p[2] sets the speed, p[0] places x as
                // a fraction of W, and p[5] sets the sway phase.
                float py = H + 20 - (t * p[2] + p[1] * span) % span;
                float px = p[0] * W + 14 * (float)Math.Sin(t * 0.5 + p[5]);
                // The fade ramps in over the bottom 120 units and out over the top 160. For
                // example, with H=760 and py=700 it is min(60/120, 700/160) = 0.5. Particles with
                // zero or negative fade are outside the visible span and are skipped.
                float fade = Math.Min(1f, Math.Min((H - py) / 120, py / 160));
                if (fade <= 0) continue;
                // p[4] picks the look: below 0.3 uses the accent colour, below 0.45 the second
                // accent, both at 0.55 alpha, and anything else uses ink at 0.24. p[3] is the
                // diameter.
                Color col = p[4] < 0.3f ? Fx.Accent : p[4] < 0.45f ? Fx.SecondAccent : Fx.Ink;
                float a = fade * (p[4] < 0.45f ? 0.55f : 0.24f) * (Fx.Light ? 0.6f : 1f);
                using (var dot = new SolidBrush(Fx.A(col, a)))
                    g.FillEllipse(dot, px - p[3] / 2, py - p[3] / 2, p[3], p[3]);
            }
        }

        // ------------------------------------------------------ network verdict / stages

        public static Verdict NetVerdict(NetRun r)
        {
            // The checks run in priority order and the first match wins. Because a jumpy gateway
            // is tested before a jumpy external target, trouble near home is reported first. The
            // gateway counts only if it answered at least one probe without an error.
            var v = new Verdict();
            Probe ex = r == null ? null : r.External;
            Probe gw = r == null ? null : r.Gateway;
            if (r == null) { v.Text = "Сеть не проверялась"; v.Level = "none"; }
            else if (r.Offline) { v.Text = "Нет подключения к сети"; v.Level = "bad"; }
            else if (r.Cancelled) { v.Text = "Тест остановлен"; v.Level = "none"; }
            else if (ex == null || ex.Error != null) { v.Text = "Тестовый хост недоступен"; v.Level = "bad"; }
            else if (ex.Sent > 0 && ex.Lost == ex.Sent) { v.Text = "Тестовый хост не отвечает"; v.Level = "bad"; }
            else if (gw != null && gw.Error == null && gw.Sent > 0 && gw.Lost < gw.Sent && NetProbe.Jumpy(gw))
            { v.Text = "Нестабильно до роутера"; v.Level = "warn"; }
            else if (NetProbe.Jumpy(ex))
            {
                // When the external target is jumpy but the gateway is stable, the verdict says
                // the spikes lie beyond the user's own network.
                v.Text = NetProbe.Stable(gw) ? "Скачки за пределами вашей сети" : "Есть скачки задержки";
                v.Level = "warn";
            }
            else if (NetProbe.Stable(ex)) { v.Text = "Соединение стабильно"; v.Level = "good"; }
            else { v.Text = "Небольшие колебания"; v.Level = "info"; }
            // The level maps to a colour. "bad" uses the main accent, and the "info" level falls
            // through to plain text colour.
            v.C = v.Level == "good" ? Fx.SecondAccent : v.Level == "bad" ? Fx.Accent : v.Level == "warn" ? Fx.Amber : v.Level == "none" ? Fx.Muted2 : Fx.Text;
            return v;
        }

        /// <summary>
        /// The list always holds three stages in this order (LAN, external, result), and all are
        /// "wait" when the run is null. When live is true, the stop state comes from the
        /// in-progress CancelRequested flag; otherwise it comes from the stored Cancelled flag.
        /// </summary>
        public List<Stage> Stages(NetRun r, bool live)
        {
            var lan = new Stage { Name = "Локальная сеть", State = "wait", Note = "Адаптер и шлюз" };
            var ext = new Stage { Name = "Внешняя цель", State = "wait", Note = Target().Address };
            var res = new Stage { Name = "Результат", State = "wait", Note = "Выводы и история" };
            var list = new List<Stage> { lan, ext, res };
            if (r == null) return list;

            Probe gw = r.Gateway;
            Probe ex = r.External;
            bool stopping = live ? CancelRequested : r.Cancelled;
            // Once an external probe exists, its address replaces the configured target's address.
            ext.Note = ex != null ? ex.Address : ext.Note;

            if (r.Offline)
            {
                // An offline run short-circuits: the external step is marked skipped and the
                // remaining checks never run.
                lan.State = "fail"; lan.Note = "Нет подключения";
                ext.State = "skip"; ext.Note = "Пропущено";
                res.State = "fail"; res.Note = "Тест не выполнен";
                return list;
            }

            if (gw == null || gw.Error != null)
            {
                // A missing or failed gateway probe is only a warning, because the external step
                // can still proceed without it.
                lan.State = "warn";
                lan.Note = gw == null ? "Шлюз не проверялся" : gw.Error;
            }
            else if (live && r.Stage <= 1)
            {
                lan.State = stopping ? "cancel" : "run";
                // Progress is capped at LocalRequests, so extra sends never show more than the
                // total, for example "7 of 10".
                lan.Note = "Шлюз " + gw.Address + " · " + Math.Min(gw.Sent, NetProbe.LocalRequests) + " из " + NetProbe.LocalRequests;
            }
            else if (gw.Sent == 0) { lan.State = stopping ? "cancel" : "warn"; lan.Note = "Нет данных"; }
            else if (gw.Lost == gw.Sent) { lan.State = "warn"; lan.Note = "Шлюз не отвечает на ICMP"; }
            else if (NetProbe.Jumpy(gw)) { lan.State = "warn"; lan.Note = "Скачки до роутера · " + Ms(gw.Median); }
            else { lan.State = "ok"; lan.Note = (Compact ? "" : "Шлюз ") + gw.Address + " · " + Ms(gw.Median); }

            // Stage below 2 means the external probe has not started; a stored run without an
            // External probe (a history line cut short) reads the same. Past this branch ex is
            // dereferenced.
            if ((live && r.Stage < 2) || ex == null)
            {
                ext.State = stopping ? "skip" : "wait";
                if (stopping) ext.Note = "Не начато";
            }
            else if (ex.Error != null) { ext.State = "fail"; ext.Note = ex.Error; }
            else if (live && !r.Finished)
            {
                // A live, unfinished run counts external progress against ProbeCount.
                ext.State = stopping ? "cancel" : "run";
                ext.Note = ex.Address + " · " + ex.Sent + " из " + ProbeCount;
            }
            else if (r.Cancelled) { ext.State = "cancel"; ext.Note = "Остановлено: " + ex.Sent + " запросов"; }
            else if (ex.Sent > 0 && ex.Lost == ex.Sent) { ext.State = "fail"; ext.Note = "Нет ответа от " + ex.Address; }
            else if (NetProbe.Jumpy(ex)) { ext.State = "warn"; ext.Note = ex.Address + " · скачки"; }
            else { ext.State = "ok"; ext.Note = ex.Address + " · " + Ms(ex.Median); }

            // The result waits until the run finishes. After that, NetVerdict's level maps as
            // good→ok and bad→fail, and every other level, including info and none, shows as warn.
            if (live && !r.Finished)
            {
                res.State = stopping ? "cancel" : "wait";
                if (stopping) res.Note = "Останавливаем…";
            }
            else if (r.Cancelled) { res.State = "cancel"; res.Note = "Тест отменён"; }
            else
            {
                var v = NetVerdict(r);
                res.State = v.Level == "good" ? "ok" : v.Level == "bad" ? "fail" : "warn";
                res.Note = v.Text;
            }
            return list;
        }

        public void StageIcon(Graphics g, string state, float x, float y, float d)
        {
            // The circle has radius d/2, and the glyph is inset 24% on each side. For example,
            // d=28 gives an inset of 6.72 and a 14.56-unit glyph square.
            var box = new RectangleF(x, y, d, d);
            float inset = d * 0.24f;
            var glyph = new RectangleF(x + inset, y + inset, d - 2 * inset, d - 2 * inset);
            switch (state)
            {
                case "run":
                    Fx.Fill(g, box, d / 2, Fx.Inset);
                    Spinner(g, x + 4, y + 4, d - 8, Fx.Accent);
                    return;
                case "ok":
                    Fx.Fill(g, box, d / 2, Fx.A(Fx.SecondAccent, 0.18f));
                    Icons.Draw(g, "check", glyph, Fx.SecondAccent, 2);
                    return;
                case "warn":
                    Fx.Fill(g, box, d / 2, Fx.A(Fx.Amber, 0.18f));
                    Fx.Center(g, "!", Fx.Bold(d * 0.55f), Fx.Amber, box);
                    return;
                case "fail":
                    Fx.Fill(g, box, d / 2, Fx.A(Fx.Accent, 0.2f));
                    Icons.Draw(g, "x", glyph, Fx.Accent, 2);
                    return;
                case "cancel":
                    Fx.Fill(g, box, d / 2, Fx.Inset);
                    Icons.Draw(g, "dash", glyph, Fx.Text2, 2);
                    return;
                case "skip":
                    Fx.Fill(g, box, d / 2, Fx.Inset);
                    Icons.Draw(g, "dash", glyph, Fx.Muted, 2);
                    return;
                // "wait" and any unknown state fall here and draw a 6-unit dot in the centre.
                default:
                    Fx.Fill(g, box, d / 2, Fx.Inset);
                    using (var dot = new SolidBrush(Fx.Muted))
                        g.FillEllipse(dot, x + d / 2 - 3, y + d / 2 - 3, 6, 6);
                    break;
            }
        }

        // ------------------------------------------------------ charts

        public void DrawLatency(Graphics g, RectangleF plot, NetRun run, NetRun before, string empty)
        {
            Probe ex = run != null ? run.External : null;
            Probe gw = run != null ? run.Gateway : null;
            Probe prev = before != null ? before.External : null;

            // The scale starts at 10 ms and rises to 115% of the largest answered RTT across the
            // three probes. It is then rounded up to a whole number of nice steps. For example, a
            // 52 ms peak gives 59.8, a step of NiceStep(19.93)=20 and a max of 60, with grid lines
            // at 0, 20, 40 and 60.
            double max = 10;
            foreach (var p in new[] { ex, gw, prev })
                if (p != null && p.Answered.Count > 0)
                    max = Math.Max(max, p.Answered.Max() * 1.15);
            double step = NiceStep(max / 3);
            max = Math.Ceiling(max / step) * step;
            // The x slots are at least ProbeCount and widen when either external probe sent more.
            // All series share n, so the same request index lines up vertically across runs.
            int n = Math.Max(ProbeCount, Math.Max(ex != null ? ex.Sent : 0, prev != null ? prev.Sent : 0));

            using (var grid = new Pen(Fx.A(Fx.Ink, 0.05f), 1))
            {
                // The 0.001 tolerance keeps the top grid line from being lost to floating-point
                // drift in the repeated step addition.
                for (double v = 0; v <= max + 0.001; v += step)
                {
                    float y = plot.Bottom - (float)(v / max) * plot.Height;
                    g.DrawLine(grid, plot.X, y, plot.Right, y);
                    Fx.Line(g, Num(v, 0) + " мс", Fx.Reg(11), Fx.Muted, new RectangleF(plot.X - 52, y - 8, 44, 16), StringAlignment.Far);
                }
            }

            // The grid and labels are drawn before this check, so an empty chart still shows its
            // axes with the message instead of any series.
            if (empty != null)
            {
                Fx.Center(g, empty, Fx.Semi(13.5f), Fx.Muted2, new RectangleF(plot.X, plot.Y + plot.Height / 2 - 12, plot.Width, 22));
                return;
            }
            // The draw order is the earlier run dashed underneath, then the gateway, then the
            // current external on top. Only the current external series marks lost replies.
            if (prev != null) Series(g, plot, prev, n, max, Fx.A(Fx.Mix(Fx.Accent, Fx.Gateway, 0.5f), 0.75f), true, false);
            if (gw != null) Series(g, plot, gw, n, max, Fx.Gateway, false, false);
            if (ex != null) Series(g, plot, ex, n, max, Fx.Accent, false, true);
        }

        public void DrawSpark(Graphics g, RectangleF r, Probe ex)
        {
            // The sparkline needs at least two answered replies. x spacing counts every RTT entry,
            // including losses, so gaps keep their position. The scale never goes below 5 ms.
            if (ex == null || ex.Answered.Count < 2) return;
            double max = Math.Max(5, ex.Answered.Max() * 1.1);
            var pts = new List<PointF>();
            float step = r.Width / Math.Max(1, ex.Rtt.Count - 1);
            using (var pen = new Pen(Fx.Accent, 2) { LineJoin = LineJoin.Round })
            {
                Action flush = () =>
                {
                    if (pts.Count >= 2) g.DrawLines(pen, pts.ToArray());
                    pts.Clear();
                };
                for (int i = 0; i < ex.Rtt.Count; i++)
                {
                    // A negative RTT is a lost reply. It ends the current segment, and segments of
                    // a single point are dropped here, unlike in Series.
                    if (ex.Rtt[i] < 0) flush();
                    else pts.Add(new PointF(r.X + step * i, r.Bottom - (float)(ex.Rtt[i] / max) * r.Height));
                }
                flush();
            }
            using (var axis = new Pen(Fx.A(Fx.Ink, 0.06f), 1))
                g.DrawLine(axis, r.X, r.Bottom, r.Right, r.Bottom);
        }

        /// <summary>
        /// Returns the smallest candidate not below raw, so 30 gives 50. Anything above 1000 is
        /// capped at 1000.
        /// </summary>
        static double NiceStep(double raw)
        {
            foreach (double s in new double[] { 1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000 })
                if (s >= raw) return s;
            return 1000;
        }

        void Series(Graphics g, RectangleF plot, Probe p, int n, double max, Color c, bool dashed, bool marks)
        {
            // With n of 1 or less, only index 0 is plotted and it sits at plot.X.
            float step = n <= 1 ? plot.Width : plot.Width / (n - 1);
            var pts = new List<PointF>();
            using (var pen = new Pen(c, dashed ? 1.5f : 2f))
            {
                pen.LineJoin = LineJoin.Round;
                if (dashed) pen.DashStyle = DashStyle.Dash;
                Action flush = () =>
                {
                    if (pts.Count >= 2) g.DrawLines(pen, pts.ToArray());
                    else if (pts.Count == 1)
                        using (var dot = new SolidBrush(c))
                            g.FillEllipse(dot, pts[0].X - 2, pts[0].Y - 2, 4, 4);
                    pts.Clear();
                };
                for (int i = 0; i < p.Rtt.Count && i < n; i++)
                {
                    float x = plot.X + step * i;
                    if (p.Rtt[i] < 0)
                    {
                        flush();
                        if (marks)
                        {
                            // lost packet: a small cross at the top of the plot
                            using (var cross = new Pen(Fx.Accent, 2))
                            {
                                g.DrawLine(cross, x - 3, plot.Y + 2, x + 3, plot.Y + 8);
                                g.DrawLine(cross, x + 3, plot.Y + 2, x - 3, plot.Y + 8);
                            }
                        }
                    }
                    else
                    {
                        // Values above max are clamped to the top edge instead of drawing outside
                        // the plot.
                        pts.Add(new PointF(x, plot.Bottom - (float)(Math.Min(max, (double)p.Rtt[i]) / max) * plot.Height));
                    }
                }
                flush();
            }
        }

        /// <summary>
        /// The text is right-aligned at right, and the swatch line runs from 22 to 6 units left of
        /// it. The return value sits 40 units left of the text, so the next call on the same row
        /// lays out further left.
        /// </summary>
        public float Legend(Graphics g, float right, float y, string text, Color c, bool dashed)
        {
            float tw = Fx.Width(g, text, Fx.Reg(12));
            float x = right - tw;
            Fx.Line(g, text, Fx.Reg(12), Fx.Muted2, new RectangleF(x, y - 2, tw + 4, 18), StringAlignment.Near);
            using (var pen = new Pen(c, 2))
            {
                if (dashed) pen.DashStyle = DashStyle.Dash;
                g.DrawLine(pen, x - 22, y + 7, x - 6, y + 7);
            }
            return x - 40;
        }

        /// <summary>
        /// Each row is split into a 34% metric column, a 36% right-aligned values column starting
        /// at 34%, and a 28% verdict column starting at 72%. Rows are 28 units apart, and the
        /// method returns the y below the last row.
        /// </summary>
        public float DeltaRows(Graphics g, List<NetProbe.Delta> d, float x, float y, float w)
        {
            foreach (var row in d)
            {
                Color col = row.Verdict == "better" ? Fx.SecondAccent : row.Verdict == "worse" ? Fx.Accent : Fx.Muted2;
                // Any verdict other than better, worse or same reads as "no data" in the muted
                // colour.
                string word = row.Verdict == "better" ? "лучше" : row.Verdict == "worse" ? "хуже" : row.Verdict == "same" ? "без заметной разницы" : "нет данных";
                // Percent metrics show one decimal with a trailing "%"; all others are formatted
                // as times through Ms.
                string vals = row.Unit == "%" ? Num(row.A, 1) + " → " + Num(row.B, 1) + " %" : Ms(row.A) + " → " + Ms(row.B);
                Fx.Line(g, row.Metric, Fx.Reg(13), Fx.Body, new RectangleF(x, y, w * 0.34f, 22), StringAlignment.Near);
                Fx.Line(g, vals, Fx.Semi(13), Fx.Text, new RectangleF(x + w * 0.34f, y, w * 0.36f, 22), StringAlignment.Far);
                Fx.Line(g, word, Fx.Reg(12.5f), col, new RectangleF(x + w * 0.72f, y, w * 0.28f, 22), StringAlignment.Far);
                y += 28;
            }
            return y;
        }
    }
}
