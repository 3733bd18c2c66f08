/*
 * Starts the application: makes the process DPI-aware, sets the UI scale, installs crash handlers
 * that append to crash.log and optionally waits for another process to exit. It then holds a named
 * mutex for a single running instance. A second launch broadcasts Tray.ShowMessage and exits,
 * while the first runs MainForm inside a journal session, passing along --tray and --apply-all
 * with an optional section.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EvraBex
{
    /// <summary>Вход.</summary>
    static class Program
    {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr w, IntPtr l);

        public static string Arg(string[] args, string name)
        {
            // Returns the value after the first match of name; an absent flag, or one given as the
            // last argument, yields null.
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == name) return args[i + 1];
            return null;
        }

        public static void LogCrash(string where, Exception ex)
        {
            // Its own errors are swallowed, so logging a crash never raises a second exception.
            try
            {
                File.AppendAllText(Store.P("crash.log"),
                    DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + "  [" + where + "] EvraBex 1.3.5" +
                    "\r\n" + ex + "\r\n\r\n", Encoding.UTF8);
            }
            catch { }
        }

        [STAThread]
        static int Main(string[] args)
        {
            try { SetProcessDPIAware(); } catch { }
            // Scale comes from the screen DPI, e.g. 144 dpi gives 144 / 96 = 1.5.
            using (var gfx = Graphics.FromHwnd(IntPtr.Zero)) Fx.Scale = gfx.DpiX / 96f;
            var sc = Arg(args, "--scale");
            float scx;
            // An override is parsed with the invariant culture and used only within 1 to 3;
            // anything else keeps the DPI scale.
            if (sc != null && float.TryParse(sc, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out scx) && scx >= 1f && scx <= 3f)
                Fx.Scale = scx; // отладка: реальные DPI-масштабы 150%/200% без смены дисплея
            // UI-thread exceptions are logged and shown, and the message loop keeps running.
            Application.ThreadException += (s, e) =>
            {
                LogCrash("ui", e.Exception);
                MessageBox.Show("Что-то пошло не так: " + e.Exception.Message +
                                "\n\nEvraBex продолжит работу. Подробности: " + Store.P("crash.log"),
                                "EvraBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            // ExceptionObject may not be an Exception, in which case null is logged.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogCrash("fatal", e.ExceptionObject as Exception);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string slot = null;
            bool demo = false;
            // Waits up to 10 s for the given process before the mutex check; an already exited pid
            // throws, and that is ignored.
            int pid; if (int.TryParse(Arg(args, "--wait-pid") ?? "", out pid))
                try { using (var op = Process.GetProcessById(pid)) op.WaitForExit(10000); } catch { }

            bool created;
            int applyAllAt = Array.IndexOf(args, "--apply-all");
            using (var mutex = new Mutex(true, "EvraBex_SingleInstance" +
                (slot == null ? "" : "_" + ((uint)Store.Dir.ToLowerInvariant().GetHashCode()).ToString("x8")) +
                (demo ? "_demo" : ""), out created))
            {
                if (!created)
                {
                    // 0xFFFF is the broadcast window handle, so every top-level window gets the
                    // message and the running instance can bring itself forward.
                    PostMessage((IntPtr)0xFFFF, Tray.ShowMessage, IntPtr.Zero, IntPtr.Zero);
                    return 0;
                }
                Journal.Demo = demo;
                if (!demo) Journal.BeginSession();
                var form = new MainForm();
                form.startHidden = Array.IndexOf(args, "--tray") >= 0;
                if (applyAllAt >= 0)
                {
                    form.applyAllOnStart = true;
                    // A section is taken only if it appears in Catalog.Sections; otherwise
                    // applyAllSection stays unset.
                    if (applyAllAt + 1 < args.Length && Array.IndexOf(Catalog.Sections, args[applyAllAt + 1]) >= 0)
                        form.applyAllSection = args[applyAllAt + 1];
                }
                // EndSession runs in finally, so the session is closed even if the form's loop
                // throws.
                try { Application.Run(form); }
                finally { if (!demo) Journal.EndSession(); }
                return 0;
            }
        }
    }
}
