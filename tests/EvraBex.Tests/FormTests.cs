/*
 * These tests drive MainForm through reflection on its private fields and methods. A click is made
 * by rendering a frame into a small bitmap, which fills lastHits with hit zones, and then sending
 * mouse down and up at a zone's centre scaled by Fx.Scale. Open and Quit bracket every test. Fx
 * theme values, Store files, Journal and Application.OpenForms are global, so each test puts back
 * what it changed. One test runs Program.Main and steers it from a timer inside Main's own message
 * loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EvraBex.Tests
{
    // The window under Xvfb. Each test sets the licensed state itself.
    public class FormTests
    {
        /// <summary>
        /// One set of flags finds public and private, static and instance members alike.
        /// </summary>
        const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// A wrong name gives GetField a null result, and the call then throws
        /// NullReferenceException.
        /// </summary>
        internal static object Get(object o, string name) { return o.GetType().GetField(name, F).GetValue(o); }
        internal static void Set(object o, string name, object v) { o.GetType().GetField(name, F).SetValue(o, v); }
        /// <summary>
        /// Invoke wraps any exception the method throws in TargetInvocationException, which the
        /// Main test unwraps.
        /// </summary>
        internal static object Call(object o, string name, params object[] a) { return o.GetType().GetMethod(name, F).Invoke(o, a); }

        /// <summary>
        /// Runs the message loop for ms milliseconds, sleeping 5 ms between passes, so that timers,
        /// BeginInvoke calls and closes get handled.
        /// </summary>
        internal static void Pump(int ms)
        {
            for (var t = DateTime.Now; (DateTime.Now - t).TotalMilliseconds < ms; Thread.Sleep(5)) Application.DoEvents();
        }

        // A click as the user makes it: a frame is drawn, then the zone's centre is pressed and released.
        internal static void Click(MainForm f, string id)
        {
            var r = Zone(f, id);
            // Zones are in unscaled units. For example, with X=100, Width=40 and scale 1.5, the x
            // is (100+20)×1.5 = 180.
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)((r.X + r.Width / 2) * Fx.Scale), (int)((r.Y + r.Height / 2) * Fx.Scale), 0);
            Call(f, "OnMouseDown", e);
            Call(f, "OnMouseUp", e);
        }

        /// <summary>
        /// Passes 0 and 1 render at the current scroll. After that, scrollY goes to 300, 600 and so
        /// on up to 3300 until the zone appears. The last matching zone in lastHits wins.
        /// </summary>
        internal static RectangleF Zone(MainForm f, string id)
        {
            object h = null;
            // a zone below the fold: scrolled down step by step (Render clamps the offset)
            for (int i = 0; i < 12 && h == null; i++)
            {
                if (i >= 2) Set(f, "scrollY", (i - 1) * 300f);
                // Only the hit zones are needed, not the pixels, so an 8×8 bitmap is enough.
                using (var b = new Bitmap(8, 8)) using (var g = Graphics.FromImage(b)) f.Render(g);
                h = ((IList)Get(f, "lastHits")).Cast<object>().LastOrDefault(x => (string)Get(x, "Id") == id);
            }
            Assert.True(h != null, "no zone " + id + " on " + f.page);
            return (RectangleF)Get(h, "R");
        }

        internal static MainForm Open()
        {
            var f = new MainForm();
            // Licensed is set before Show, so the first frames already draw the licensed window.
            // The 300 ms pump lets the load handlers finish.
            f.licensed = true;
            f.Show();
            Pump(300);
            return f;
        }

        internal static void Quit(MainForm f)
        {
            // Both flags are set first, so Close exits without asking anything. The poll object is
            // then disposed as well.
            Set(f, "reallyExit", true); Set(f, "closingConfirmed", true);
            f.Close(); f.Dispose(); ((IDisposable)Get(f, "poll")).Dispose(); Pump(100);
        }

        [Fact]
        public void FlagsOfMainReachTheForm()
        {
            MainForm f = null;
            bool wasHidden = false;
            string box = null;
            Exception err = null;
            // The deadline makes sure the app exits even if a stage never comes.
            var deadline = DateTime.Now.AddSeconds(60);
            var tick = new System.Windows.Forms.Timer { Interval = 100 };
            // Each tick handles at most one stage and returns: hide and flag checks, then the
            // system page and the failing report click, then capturing the message box and
            // exiting.
            tick.Tick += delegate
            {
                try
                {
                    f = f ?? Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    if (f == null) return;
                    // --tray: shown once, then hidden; --apply-all waits for a licence and an idle apply
                    if (!f.Visible && !(bool)Get(f, "tweaksBusy") && !wasHidden)
                    {
                        wasHidden = true;
                        Assert.True(f.startHidden);
                        Assert.True(f.applyAllOnStart);
                        Assert.Equal("system", f.applyAllSection);
                        f.tweakNow.Clear();                  // nothing is offered, so the apply ends at once
                        f.licensed = true;
                        Call(f, "Merge", new Dictionary<string, string[]>());
                        return;
                    }
                    // The box is found by its type name, and its text is read from a private field
                    // before it is closed.
                    var mb = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm");
                    if (mb != null) { box = (string)Get(mb, "msgbox_text"); mb.Close(); return; }
                    if (wasHidden && f.page == "system")
                    {
                        // a click that fails in the window (no reports folder can be made) reaches Main's handler
                        Assert.Equal("Здесь уже всё применено", Get(f, "toastText"));
                        // A file named reports takes the folder's path, so the report click fails
                        // with an IOException.
                        File.WriteAllText(Store.P("reports"), "");
                        f.Go("profile");
                        // as the message loop does with an exception from a click
                        f.BeginInvoke(new Action(() =>
                        {
                            try { Click(f, "set:report"); }
                            catch (TargetInvocationException x) { typeof(Application).GetMethod("OnThreadException", F).Invoke(null, new object[] { x.InnerException }); }
                        }));
                        return;
                    }
                    // Once the box is captured or the deadline passes, ExitApp is called with
                    // closing already confirmed, which ends Main's loop.
                    if (box != null || DateTime.Now > deadline)
                    {
                        tick.Stop();
                        Set(f, "closingConfirmed", true);
                        Call(f, "ExitApp");
                    }
                }
                catch (Exception ex) { err = err ?? ex; tick.Stop(); Set(f, "reallyExit", true); f.Close(); }
            };
            tick.Start();
            // Main blocks until its message loop ends and then returns the exit code.
            int rc = (int)typeof(Program).GetMethod("Main", F).Invoke(null, new object[] { new[] { "--apply-all", "system", "--tray" } });
            tick.Dispose();
            // Main's crash message box would wait for a click in the later tests (Mono keeps the handler here)
            var te = typeof(Application).GetField("ThreadException", F);
            if (te != null) te.SetValue(null, null);
            if (err != null) throw err;
            ((IDisposable)Get(f, "poll")).Dispose();
            Assert.Equal(0, rc);
            Assert.True(wasHidden);
            // The start-up apply has run, so the flag is cleared again.
            Assert.False(f.applyAllOnStart);
            Assert.True(f.IsDisposed);
            Assert.StartsWith("Что-то пошло не так: ", box);
            Assert.Contains("EvraBex продолжит работу. Подробности: " + Store.P("crash.log"), box);
            Assert.Contains("[ui] EvraBex 1.3.5\r\nSystem.IO.IOException", File.ReadAllText(Store.P("crash.log")));
            // The blocking file is removed so that later tests can create the reports folder.
            File.Delete(Store.P("reports"));
        }

        [Fact]
        public void TabsAndButtonsNavigate()
        {
            // the last stored run was cut short before its external probe
            History.Clear();
            // A cancelled run with only a gateway probe and no throughput. Its stages must come
            // out as ok, skip and cancel.
            History.Append(new NetRun { Id = "cut", Time = DateTime.Now, Cancelled = true, ThroughputMbps = double.NaN,
                Probes = new List<Probe> { new Probe { Role = "gateway", Address = "10.0.0.1", Rtt = new List<int> { 1, 2 } } } });
            var f = Open();
            try
            {
                Click(f, "tab:optimize"); Assert.Equal("optimize", f.page);
                Click(f, "tab:booster"); Assert.Equal("booster", f.page);
                Click(f, "topset"); Assert.Equal("profile", f.page);
                Click(f, "tab:home"); Assert.Equal("home", f.page);
                f.Go("ping");
                Click(f, "net:details"); Assert.True((bool)Get(f, "netDetails"));
                Assert.Equal(new[] { "ok", "skip", "cancel" }, f.Stages(History.Load().Last(), false).Select(s => s.State));
                // Escape closes the details panel.
                Call(f, "OnKeyDown", new KeyEventArgs(Keys.Escape)); Assert.False((bool)Get(f, "netDetails"));
                Set(f, "scrollY", 300f); f.Go("fps");
                // Changing pages resets the scroll to the top.
                Assert.Equal(0f, Get(f, "scrollY"));
                // a custom host: the dialog keeps a too short address and saves a good one
                f.Go("ping"); Click(f, "net:details"); Click(f, "tg:custom");
                var input = (TextBox)Get(f, "input");
                // "ab" is too short, so the dialog stays open.
                input.Text = "ab"; Click(f, "dlg:0");
                Assert.NotNull(Get(f, "dlg"));
                // a dialog without a field put over it hides the box
                f.ShowModal(new MainForm.Dialog { Title = "Выйти?" });
                Assert.False(input.Visible);
                f.CloseModal(); Click(f, "tg:custom");
                // A valid address closes the dialog and is saved as net.target.
                input.Text = "127.0.0.9"; Click(f, "dlg:0");
                Assert.Null(Get(f, "dlg"));
                Assert.Equal("127.0.0.9", Config.Load().Get("net.target", ""));
            }
            finally { Quit(f); History.Clear(); }
        }

        [Fact]
        public void TrayMenuItemsAndExitWithRollbackQuestion()
        {
            var f = Open();
            // Waits up to 200 × 50 ms = 10 s for the start-up tweak check to finish.
            for (int i = 0; i < 200 && (bool)Get(f, "tweaksBusy"); i++) Pump(50);
            f.licensed = false;                              // without a licence nothing is applied or boosted from the tray
            Call(f, "ShowTrayMenu");
            var lm = Application.OpenForms.OfType<TrayMenu>().Last();
            Assert.Equal("Оптимизировать всё", lm.Items[1].Text);
            // Without a licence, the optimize and boost items are disabled.
            Assert.False(lm.Items[1].Enabled || lm.Items[3].Enabled);
            lm.Close(); f.licensed = true;
            // pinned: nothing offered, no app in the booster
            f.tweakNow.Clear(); f.DropTweakMemo(); Set(f, "bSel", null);
            Call(f, "ShowTrayMenu");
            var tm = Application.OpenForms.OfType<TrayMenu>().Last();
            Assert.Equal(new[] { "Открыть EvraBex", "Всё оптимизировано", "Оптимизация", "Ускорить игру", "Выход" }, tm.Items.Select(i => i.Text));
            Assert.False(tm.Items[1].Enabled);
            tm.Close();
            Call(f, "HideToTray");
            Assert.False(f.Visible);
            // The closed menu's items still run their actions.
            tm.Items[2].Run();                               // «Оптимизация»: window back, on its page
            Assert.True(f.Visible);
            Assert.Equal("optimize", f.page);
            tm.Items[3].Run();                               // no app yet: the booster page
            Assert.Equal("booster", f.page);

            // An applied change makes the exit ask about rolling back.
            Assert.Null(Journal.Apply(new TestTweak()));
            f.licensed = false;                              // the question comes over the activation screen too
            tm.Items[4].Run();                               // «Выход» with a change applied asks first
            Assert.False(f.IsDisposed);
            Assert.Equal("Вернуть изменения перед выходом?", ((MainForm.Dialog)Get(f, "dlg")).Title);
            // Rendering a frame here also sets the key box's visibility.
            Zone(f, "dlg:0");
            Assert.False(((TextBox)Get(f, "keyBox")).Visible);   // the key field would lie over the dialog
            // The first button restores every change and exits, so the journal ends empty and
            // TestTweak no longer reads "1".
            Click(f, "dlg:0");                               // «Вернуть и выйти»
            Pump(100);
            Assert.True(f.IsDisposed);
            ((IDisposable)Get(f, "poll")).Dispose();
            Assert.Empty(Journal.Load());
            Assert.NotEqual("1", new TestTweak().Read());
        }

        [Fact]
        public void AppearanceIsSavedAndApplied()
        {
            var f = Open();
            try
            {
                f.Go("profile");
                Click(f, "set:theme:1");
                Click(f, "set:accent:Синий");
                Click(f, "set:anim");
                Assert.True(Fx.Light);
                // 58, 122, 255 is #3A7AFF, the value saved below.
                Assert.Equal(Color.FromArgb(58, 122, 255).ToArgb(), Fx.Accent.ToArgb());
                Assert.False(f.animOn);
                // The form's background follows the theme's content colour.
                Assert.Equal(Fx.Content, f.BackColor);
                var ini = File.ReadAllText(Store.P("settings.ini"));
                Assert.Contains("ui.light=1", ini);
                Assert.Contains("ui.accent=#3A7AFF", ini);
                Assert.Contains("ui.anim=0", ini);
                // a new window starts with what was saved
                Fx.ApplyTheme(false, Fx.Accents[0].C, Fx.SecondAccents[0].C);
                var g = new MainForm();
                Assert.True(Fx.Light);
                Assert.Equal(Color.FromArgb(58, 122, 255).ToArgb(), Fx.Accent.ToArgb());
                Assert.False(g.animOn);
                // The second window is only constructed, so it is disposed together with its poll.
                g.Dispose(); ((IDisposable)Get(g, "poll")).Dispose();
            }
            finally
            {
                // Clicking back to theme 0 and the first accent, and toggling animation again,
                // leaves the saved settings as they were before the test.
                foreach (var k in new[] { "set:theme:0", "set:accent:Красный", "set:anim" }) Click(f, k);
                Quit(f);
            }
        }

        [Fact]
        public void AutostartThroughTaskSchedulerAndReport()
        {
            // The task scheduler program writes tasks into a tasks folder under this test's state
            // folder.
            var st = Env.TempDir("tasks");
            Environment.SetEnvironmentVariable("EVRABEX_STUB_STATE", st);
            var f = Open();
            try
            {
                f.Go("profile");
                Click(f, "set:autostart");                   // root here counts as elevated
                var task = File.ReadAllText(Path.Combine(st, "tasks", "EvraBex.xml"));
                Assert.Contains("<Arguments>--tray</Arguments>", task);
                Assert.Contains("<LogonTrigger>", task);
                // autoState follows the task that now exists.
                Assert.True((bool)Get(f, "autoState"));
                Click(f, "set:autostart");
                // The second click deletes the task file.
                Assert.False(File.Exists(Path.Combine(st, "tasks", "EvraBex.xml")));
                Assert.Equal("Автозапуск выключен", Get(f, "toastText"));
                Click(f, "set:report");
                // The report is the only file in the reports folder, and the toast names it.
                var rep = Directory.GetFiles(Store.P("reports")).Single();
                Assert.Equal("Отчёт сохранён: " + Path.GetFileName(rep), Get(f, "toastText"));
                Assert.StartsWith("EvraBex 1.3.5 — отчёт", File.ReadAllText(rep));
                // The folder is removed so that later runs start without it.
                Directory.Delete(Store.P("reports"), true);
            }
            finally { Quit(f); }
        }
    }
}
