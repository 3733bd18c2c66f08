/*
 * Runs the main window's tray icon and holds the form's static lookup tables and small data
 * holders, along with a cached backdrop painter and a per-app tally of network use. ShowTrayMenu
 * reads booster and home-region state to build a headline and a list of items, then opens a
 * TrayMenu at the cursor. ShowFromTray, HideToTray and ExitApp switch hiddenToTray and visibility;
 * ExitApp sets reallyExit before calling Close. Backdrop.Get keeps one bitmap keyed by device size
 * and scale and re-renders through Render and Paint only when either changes. BoostApp ranks
 * learned networks by bytes plus 4096 per hit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;

namespace EvraBex
{
    internal partial class MainForm : Form
    {
        private void ShowTrayMenu()
        {
            // The count of recommended items sets the optimize-all label, icon, badge and enabled
            // state; zero shows the "all optimized" check instead.
            int n = Recommended(null).Count;
            GameRegion home = HomeRegion();
            // The booster counts as running only when bState is exactly "on".
            bool on = bState == "on";
            // RelayPingNow can return NaN, and a NaN hides the ping in both the headline and the
            // boost item's badge.
            double relayPing = RelayPingNow();
            // While boosting with a selected app, the headline shows its name, then the active
            // node's name or "напрямую" when there is no node, then the ping if it is known.
            // Otherwise it shows the home region and its median ping, or falls back to a plain
            // background message.
            string headline = on && bSel != null
                ? "Ускорение: " + bSel.Name + (bActive != null && bActive.Node != null ? " · " + bActive.Node.Name : " · напрямую") + (double.IsNaN(relayPing) ? "" : " · " + Ms(relayPing))
                : (home != null && home.Ok ? GamePing.ShortName(game, home) + " · " + Ms(home.Median) : "Работает в фоне");

            // List order is menu order. Optimize-all stays disabled without a licence, while nothing
            // is recommended or an apply is already running; boosting needs the licence too.
            var items = new List<TrayMenu.Item>
            {
                new TrayMenu.Item { Text = "Открыть EvraBex", Icon = "home", Run = ShowFromTray },
                new TrayMenu.Item { Text = n > 0 ? "Оптимизировать всё" : "Всё оптимизировано", Icon = n > 0 ? "bolt" : "check", Accent = n > 0, Enabled = licensed && n > 0 && !applyBusy, Badge = n > 0 ? n.ToString() : null, SepBefore = true,
                    Run = delegate { ShowFromTray(); Go("home"); ApplyAll(null); } },
                new TrayMenu.Item { Text = "Оптимизация", Icon = "apps",
                    Run = delegate { ShowFromTray(); Go("optimize"); } },
                new TrayMenu.Item { Text = on ? "Остановить ускорение" : "Ускорить " + (bSel != null ? bSel.Name : "игру"), Icon = on ? "stop" : "bolt", Enabled = on || licensed, Badge = on && !double.IsNaN(relayPing) ? Ms(relayPing) : null,
                    Run = delegate { if (on) RelayStop(); else if (bSel != null) RelayStart(); else { ShowFromTray(); Go("booster"); } } },
                new TrayMenu.Item { Text = "Выход", Icon = "power", Danger = true, SepBefore = true, Run = ExitApp }
            };
            // The headline uses the accent colour when boosting or when the home region has a
            // result, and the muted colour otherwise.
            var tm = new TrayMenu(headline, (on || (home != null && home.Ok)) ? Fx.SecondAccent : Fx.Muted, items, animOn);
            // The menu opens at the current screen position of the cursor.
            tm.ShowAt(WinForms.Cursor.Position);
        }

        public void ShowFromTray()
        {
            hiddenToTray = false;
            // The flag is cleared before pacerWake is set, so anything woken by it already reads
            // the window as shown.
            pacerWake.Set();
            Show();
            // Show alone leaves a minimized window minimized, so it is restored to Normal here.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            Activate();
            Invalidate();
        }

        private void HideToTray()
        {
            hiddenToTray = true;
            Hide();
            // The balloon appears at most once while trayHintShown stays true, and only if a tray
            // icon exists; it asks for a 3000 ms display.
            if (!trayHintShown && tray != null)
            {
                trayHintShown = true;
                tray.ShowBalloonTip(3000, "EvraBex работает в фоне", "Значок — в области уведомлений. Выйти можно через его меню.", ToolTipIcon.None);
            }
        }

        private void ExitApp()
        {
            // The flag is set before Close. A hidden window is shown first, so Close always runs
            // on a visible form.
            reallyExit = true;
            if (!Visible) ShowFromTray();
            Close();
        }

        private void UpdateTrayText()
        {
            if (tray == null) return;
            GameRegion home = HomeRegion();
            string t = "EvraBex" + (home != null && home.Ok ? " · " + GamePing.ShortName(game, home) + " " + Ms(home.Median) : "");
            // The tooltip is cut to 63 characters to stay within the text length that NotifyIcon
            // accepts.
            if (t.Length > 63) t = t.Substring(0, 63);
            // Assigning only when the text has changed avoids a redundant tooltip update on every
            // refresh.
            if (tray.Text != t) tray.Text = t;
        }

        private void DisposeTray()
        {
            if (tray == null) return;
            // The icon is hidden before disposal so it leaves the notification area. tray is then
            // nulled so the null guards here and in UpdateTrayText make later calls do nothing.
            tray.Visible = false;
            tray.Dispose();
            tray = null;
        }

        /// <summary>
        /// A mutable static rather than a const, so it can be changed at run time; it starts at
        /// 144.
        /// </summary>
        public static int MaxFps = 144;

        public static readonly CultureInfo Ru = new CultureInfo("ru-RU");

        private static readonly float[][] Particles = MakeParticles(38, 7);

        /// <summary>
        /// Maps a page id to a pair of icon name and Russian subtitle.
        /// </summary>
        private static readonly Dictionary<string, string[]> PageMeta = new Dictionary<string, string[]>
        {
            { "home", new string[] { "home", "ПК, сеть и игра — перед матчем за один взгляд" } },
            { "booster", new string[] { "bolt", "Пинг до серверов игры в реальном времени" } },
            { "system", new string[] { "pc", "Windows без лишней фоновой работы" } },
            { "ping", new string[] { "net", "Сеть, задержка и стабильность соединения" } },
            { "fps", new string[] { "fps", "Больше кадров и ровнее время кадра" } },
            { "cpu", new string[] { "cpu", "Процессор отдаёт приоритет игре" } },
            { "input", new string[] { "input", "Мышь и клавиатура без задержек" } },
            { "power", new string[] { "power", "Питание на максимум, пока вы играете" } },
            { "profile", new string[] { "user", "Ключ, оформление, звуки и данные" } }
        };

        /// <summary>
        /// Static caches shared by every form instance; entries stay for the process lifetime
        /// unless removed elsewhere.
        /// </summary>
        private static readonly Dictionary<int, Bitmap> glowCache = new Dictionary<int, Bitmap>();
        private static readonly Dictionary<string, Bitmap> coverCache = new Dictionary<string, Bitmap>();
        private static readonly Random dRnd = new Random();

        private static readonly Dictionary<string, Bitmap> roundIcons = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Maps a tweak id to an icon name; several tweaks share the same icon.
        /// </summary>
        private static readonly Dictionary<string, string> TweakIcons = new Dictionary<string, string>
        {
            { "sys.wer", "report" }, { "sys.bgapps", "apps" }, { "sys.ctxmenu", "settings" }, { "sys.explorer", "folder" },
            { "sys.ads", "info" }, { "sys.lastaccess", "history" }, { "sys.paging", "cpu" }, { "sys.sysmain", "settings" },
            { "sys.diagtrack", "send" }, { "net.throttle", "bolt" }, { "net.autotune", "net" }, { "net.dnsprio", "globe" },
            { "net.nagle", "route" }, { "net.qos", "router" }, { "gamemode", "target" }, { "fps.gamedvr", "stop" },
            { "fps.hags", "fps" }, { "fps.mmcss", "sound" }, { "fps.visual", "palette" }, { "fps.gpupref", "pc" }, { "fps.unreal", "bolt" },
            { "fps.dxflip", "fps" }, { "fps.fso", "pc" }, { "fps.amdulps", "power" }, { "fps.nvtelemetry", "send" },
            { "cpu.gameprio", "target" }, { "cpu.responsiveness", "cpu" }, { "cpu.parking", "cpu" }, { "cpu.boost", "bolt" },
            { "cpu.ifeo", "target" }, { "cpu.sep", "apps" }, { "in.mouse", "input" }, { "in.keyboard", "key" },
            { "in.sticky", "warn" }, { "in.usb", "power" }, { "in.timer", "history" }, { "power.high", "bolt" },
            { "power.ultimate", "bolt" }, { "power.minstate", "cpu" }, { "power.pcie", "pc" }, { "power.throttle", "power" },
            { "sys.temp", "trash" }, { "net.dns", "globe" }, { "net.reset", "restore" }, { "home.restorepoint", "restore" }, { "home.rstrui", "history" }
        };

        /// <summary>
        /// Starts at DateTime.MinValue, so any comparison with the current time treats it as long
        /// past.
        /// </summary>
        private static DateTime autoAt = DateTime.MinValue;

        /// <summary>
        /// Each entry is a page id followed by its Russian tab caption.
        /// </summary>
        private static readonly string[][] Tabs = new string[][]
        {
            new string[] { "home", "Главная" },
            new string[] { "optimize", "Оптимизация" },
            new string[] { "booster", "Бустер пинга" }
        };

        /// <summary>
        /// SectionIcons and SectionLines are parallel arrays of six entries: index i of one matches
        /// index i of the other, and the icons match the PageMeta icons for system through power.
        /// </summary>
        private static readonly string[] SectionIcons = { "pc", "net", "fps", "cpu", "input", "power" };
        private static readonly string[] SectionLines =
        {
            "Проводник, уведомления, службы, память",
            "Сетевой стек, DNS, QoS, сетевая карта",
            "Игровой режим, DirectX, видеокарта",
            "Ядра, турбо-буст, приоритет игры",
            "Мышь, клавиатура, таймер, USB",
            "Схема питания, частоты, гибернация"
        };

        private class Ripple
        {
            public string Id;
            public PointF Off;
            public DateTime T0;
        }

        public class Verdict
        {
            public string Text;
            public string Level;
            public Color C;
        }

        public class Stage
        {
            public string Name;
            public string State;
            public string Note;
        }

        public class Dialog
        {
            public string Title;
            public string Text;
            public string Input;
            /// <summary>
            /// Each button tuple holds a caption, an integer and the callback to run.
            /// </summary>
            public List<Tuple<string, int, Action>> Buttons = new List<Tuple<string, int, Action>>();
        }

        private class Hit
        {
            public RectangleF R;
            public string Id;
            public Action Act;
        }

        /// <summary>
        /// One candidate route, where a null Node means the direct path. The NaN defaults mark
        /// timings that have not been measured.
        /// </summary>
        private class RouteRow
        {
            public RelayNode Node;
            public int Lost;
            public string Err;
            public double ToNode = double.NaN;
            public double Leg = double.NaN;
            public double Total = double.NaN;

            public bool Ok
            {
                // A route counts as usable once Total has a measured value, whatever ToNode and
                // Leg hold.
                get { return !double.IsNaN(Total); }
            }

            public string Key
            {
                // Direct rows share the fixed key "direct", so two direct rows collide on the same
                // key.
                get { return Node != null ? Node.Id : "direct"; }
            }
        }
    }

    internal static class Backdrop
    {
        private static Bitmap cached;
        private static Size cachedSize;
        private static float cachedScale;

        /// <summary>
        /// A cache hit needs the width, height and float scale to match exactly. On a miss the old
        /// bitmap is disposed, so a caller must not keep drawing a bitmap returned before the size
        /// changed.
        /// </summary>
        public static Bitmap Get(int devW, int devH, float scale)
        {
            if (cached != null && cachedSize.Width == devW && cachedSize.Height == devH && cachedScale == scale)
                return cached;
            if (cached != null) cached.Dispose();
            cached = Render(devW, devH, scale);
            cachedSize = new Size(devW, devH);
            cachedScale = scale;
            return cached;
        }

        public static Bitmap Render(int devW, int devH, float scale)
        {
            // Bitmap rejects zero dimensions, so a 0×0 request, such as from a minimized window,
            // becomes 1×1. Premultiplied ARGB is used.
            var bmp = new Bitmap(Math.Max(1, devW), Math.Max(1, devH), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var gg = Graphics.FromImage(bmp))
            {
                gg.SmoothingMode = SmoothingMode.AntiAlias;
                // Painting happens in logical units under the scale transform; for example, devW
                // 1920 at scale 1.5 passes a width of 1280 to Paint.
                gg.ScaleTransform(scale, scale);
                Paint(gg, devW / scale, devH / scale);
            }
            return bmp;
        }

        public static void Paint(Graphics g, float w, float h)
        {
            using (var bg = new LinearGradientBrush(new RectangleF(0, 0, w, h), Color.FromArgb(10, 10, 12), Color.FromArgb(17, 16, 19), 35f))
                g.FillRectangle(bg, 0, 0, w, h);
            float ex = w * 0.8f, ey = h * 0.66f;
            // The radii have a floor so small windows keep a wide glow; for example, w = 500 gives
            // 260, which is raised to 360.
            float erx = Math.Max(w * 0.52f, 360), ery = Math.Max(h * 0.62f, 300);
            Glow(g, ex, ey, erx, ery, Color.FromArgb(118, 18, 34), 0.55f);
            Glow(g, w * 0.95f, h * 0.95f, erx * 0.55f, ery * 0.5f, Color.FromArgb(150, 22, 40), 0.3f);
            // The mark's height is the smaller of 86% of the height and 62% of the width. Placing
            // it at w − 0.92·mw and h − 0.86·mh pushes 8% of its width past the right edge and 14%
            // of its height below the bottom.
            float mh = Math.Min(h * 0.86f, w * 0.62f), mw = Brand.MarkWidth(mh);
            float mx = w - mw * 0.92f, my = h - mh * 0.86f;
            using (var path = Brand.MarkPath())
            using (var mat = new Matrix())
            {
                mat.Translate(mx, my);
                // Matrix calls prepend by default, so the scale applies before the translate. The
                // factor mh/40 treats the mark path as 40 units tall; for example, mh = 400
                // enlarges it tenfold.
                mat.Scale(mh / 40f, mh / 40f);
                path.Transform(mat);
                using (var pen = new Pen(Color.FromArgb(15, 255, 255, 255), 1.2f)) g.DrawPath(pen, path);
            }
            // The three lines start just below the bottom edge and run up toward the right edge,
            // each with its own alpha and width.
            Signal(g, new PointF(w * 0.40f, h * 1.02f), new PointF(w * 1.02f, h * 0.30f), Color.FromArgb(255, 70, 80), 0.22f, 1.4f);
            Signal(g, new PointF(w * 0.55f, h * 1.02f), new PointF(w * 1.02f, h * 0.48f), Color.White, 0.10f, 1.0f);
            Signal(g, new PointF(w * 0.28f, h * 1.02f), new PointF(w * 0.98f, h * 0.12f), Color.White, 0.06f, 1.0f);
            // A shade over the left 60% fades from alpha 120 to fully transparent toward the
            // right.
            using (var sh = new LinearGradientBrush(new RectangleF(0, 0, w * 0.6f, h), Color.FromArgb(120, 9, 10, 13), Color.FromArgb(0, 9, 10, 13), 0f))
                g.FillRectangle(sh, 0, 0, w * 0.6f, h);
        }

        private static void Glow(Graphics g, float cx, float cy, float rx, float ry, Color c, float a)
        {
            using (var path = new GraphicsPath())
            {
                // The ellipse is centred on (cx, cy). The brush runs from the centre colour at
                // alpha 255·a out to a transparent rim, and the blend shapes the falloff between
                // them.
                path.AddEllipse(cx - rx, cy - ry, rx * 2f, ry * 2f);
                using (var pb = new PathGradientBrush(path))
                {
                    pb.CenterPoint = new PointF(cx, cy);
                    pb.CenterColor = Color.FromArgb((int)(255 * a), c);
                    pb.SurroundColors = new Color[] { Color.FromArgb(0, c) };
                    var blend = new Blend(4);
                    blend.Factors = new float[] { 0f, 0.25f, 0.7f, 1f };
                    blend.Positions = new float[] { 0f, 0.35f, 0.7f, 1f };
                    pb.Blend = blend;
                    g.FillPath(pb, path);
                }
            }
        }

        private static void Signal(Graphics g, PointF a, PointF b, Color c, float alpha, float width)
        {
            var bounds = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X) + 1f, Math.Max(a.Y, b.Y) + 1f);
            // The two end colours passed here are replaced by InterpolationColors. The line fades
            // in, reaches full alpha at 45%, drops to 80% of that at 75% and fades out at the end.
            using (var brush = new LinearGradientBrush(a, b, Color.FromArgb(0, c), Color.FromArgb(0, c)))
            {
                var cb = new ColorBlend(4);
                cb.Colors = new Color[] { Color.FromArgb(0, c), Color.FromArgb((int)(255 * alpha), c), Color.FromArgb((int)(255 * alpha * 0.8f), c), Color.FromArgb(0, c) };
                cb.Positions = new float[] { 0f, 0.45f, 0.75f, 1f };
                brush.InterpolationColors = cb;
                using (var pen = new Pen(brush, width)) g.DrawLine(pen, a, b);
            }
        }
    }

    internal class BoostApp
    {
        public string Id;
        public string Name;
        public string Exe;
        public string GameId;
        /// <summary>
        /// Kind defaults to "app"; KindText maps "game" and "browser" to their labels and any other
        /// value to "Программа".
        /// </summary>
        public string Kind = "app";
        public List<string> Procs = new List<string>();
        public Dictionary<string, Learned> Nets = new Dictionary<string, Learned>();

        public string KindText
        {
            get { return Kind == "game" ? "Игра" : (Kind == "browser" ? "Браузер" : "Программа"); }
        }

        public IEnumerable<string> TopNets(int n)
        {
            // Each network is scored as Bytes + Hits·4096, so hits weigh heavily: 3 hits with no
            // bytes score 12288 and outrank 10000 bytes with no hits. The top n keys are returned.
            return Nets.OrderByDescending(kv => kv.Value.Bytes + kv.Value.Hits * 4096L).Take(n).Select(kv => kv.Key);
        }

        public IEnumerable<string> TopSamples(int n)
        {
            // Uses the same ranking as TopNets, but null samples are dropped after Take, so fewer
            // than n may come back.
            return Nets.OrderByDescending(kv => kv.Value.Bytes + kv.Value.Hits * 4096L).Take(n)
                .Select(kv => kv.Value.Sample).Where(s => s != null);
        }

        /// <summary>
        /// Running totals for one learned network: bytes, hit count, one sample value and the time
        /// it was last seen.
        /// </summary>
        public class Learned
        {
            public long Bytes;
            public int Hits;
            public string Sample;
            public DateTime Last;
        }
    }
}
