using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace EvraBex
{
    // Лицензия: окно активации и сессия. licensed становится true только по «да» сервера (LicenseAnswer).
    partial class MainForm
    {
        internal bool licensed;
        internal LicenseClient.Session session;
        bool offlineMode;                    // сервер не ответил, держится последнее «да» (сутки)
        public string autoKey;               // ключ из командной строки
        TextBox keyBox;
        System.Threading.Timer licTimer;     // проверка сохранённого ключа: при старте и раз в час

        void LicenseInit()
        {
            string key = cfg.Get("license.key", "");
            if (key != "") { EnsureKeyBox(); keyBox.Text = key; licState = "busy"; }
            licTimer = new System.Threading.Timer(delegate
            {
                string k = cfg.Get("license.key", ""), err; bool off;
                if (k == "") return;
                var s = LicenseClient.Check(k, out err, out off);
                SafeInvoke(() => LicenseAnswer(k, s, err, off, true));
            }, null, 0, 3600000);
        }

        void EnsureKeyBox()
        {
            if (keyBox != null) return;
            keyBox = new TextBox { BorderStyle = BorderStyle.None, BackColor = Fx.Inset, ForeColor = Fx.Text, Visible = false,
                Font = new Font("Segoe UI", 15 * Sc, GraphicsUnit.Pixel) };
            keyBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoActivate(); } };
            Controls.Add(keyBox);
        }

        void DoActivate()
        {
            EnsureKeyBox();
            if (licState == "busy") return;
            string key = keyBox.Text.Trim();
            licState = "busy"; licMsg = ""; pendingKey = key;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string err; bool off;
                var s = LicenseClient.Activate(key, out err, out off);
                SafeInvoke(() => LicenseAnswer(key, s, err, off, false));
            });
            Invalidate();
        }

        // Ответ сервера (в UI-потоке). check: фоновая проверка сохранённого ключа.
        void LicenseAnswer(string key, LicenseClient.Session s, string err, bool off, bool check)
        {
            if (check && cfg.Get("license.key", "") != key) return;     // ключ сменили, пока шла проверка
            pendingKey = "";
            if (s != null)
            {
                bool was = licensed;
                session = s; offlineMode = false; licensed = true;
                licState = "ok"; licMsg = "";
                cfg.Set("license.key", key); cfg.Save();
                if (!was) { licOkT0 = DateTime.Now; SetAnim("page", 0); RefreshTweaks(); }
            }
            else if (off && session != null && session.Key == key && DateTime.Now - session.LastOk < LicenseClient.Grace)
                offlineMode = true;                                      // без связи — сутки от последнего «да»
            else
            {
                licensed = false; session = null; offlineMode = false;
                licState = off ? "offline" : "error"; licMsg = err; licShakeT0 = DateTime.Now;
                EnsureKeyBox(); keyBox.Text = key;
            }
            Invalidate();
        }

        void Logout()
        {
            cfg.Set("license.key", ""); cfg.Save();
            licensed = false; session = null; offlineMode = false;
            licState = "empty"; licMsg = ""; pendingKey = "";
            EnsureKeyBox(); keyBox.Text = "";
            Invalidate();
        }

        /// <summary>Days until the key expires; -1 when it has no expiry.</summary>
        int DaysLeft()
        {
            if (session == null || !session.Expires.HasValue) return -1;
            return Math.Max(0, (int)Math.Ceiling((session.Expires.Value - DateTime.Now).TotalDays));
        }

        void DrawActivation(Graphics g)
        {
            DrawAmbient(g);
            EnsureKeyBox();
            bool busy = licState == "busy";
            // отказ — карточка вздрагивает полсекунды
            float t = (float)(DateTime.Now - licShakeT0).TotalSeconds;
            float dx = t < 0.5f ? (float)Math.Sin(t * 48) * 9 * (1 - t / 0.5f) : 0;
            if (t < 0.5f || busy) animating = true;

            var c = new RectangleF((W - 460) / 2 + dx, HeaderH + (H - HeaderH - 340) / 2, 460, 340);
            Fx.Card(g, c, 0);
            Fx.Tile(g, new RectangleF(c.X + 32, c.Y + 32, 44, 44), 12, Fx.Accent);
            Icons.Draw(g, "user", new RectangleF(c.X + 44, c.Y + 44, 20, 20), Fx.OnAccent, 1.8f);
            Fx.Line(g, "Активация", Fx.Bold(22), Fx.Text, new RectangleF(c.X + 92, c.Y + 30, c.Width - 124, 28));
            Fx.Line(g, "Ключ проверяется на сервере активации", Fx.Reg(13), Fx.Muted2, new RectangleF(c.X + 92, c.Y + 58, c.Width - 124, 20));
            Fx.Wrap(g, "Введите ключ, полученный при покупке. Он привяжется к этому ПК.",
                Fx.Reg(14), Fx.Text2, new RectangleF(c.X + 32, c.Y + 100, c.Width - 64, 44), 2);

            var f = new RectangleF(c.X + 32, c.Y + 156, c.Width - 64, 46);
            Color mc = licState == "offline" ? Fx.Amber : licState == "error" ? Fx.Accent : Fx.Muted2;
            Fx.Fill(g, f, 12, Fx.Inset);
            Fx.Stroke(g, f, 12, licMsg != "" ? Fx.A(mc, 0.8f) : Fx.A(Fx.Ink, 0.1f), 1.2f);
            var kb = new Rectangle((int)((f.X + 14) * Sc), (int)((f.Y + 12) * Sc), (int)((f.Width - 28) * Sc), (int)(22 * Sc));
            if (keyBox.Bounds != kb) keyBox.Bounds = kb;
            if (keyBox.BackColor != Fx.Inset) { keyBox.BackColor = Fx.Inset; keyBox.ForeColor = Fx.Text; }
            keyBox.ReadOnly = busy;
            // the real TextBox would lie over a modal dialog (the exit question) and take its clicks
            if (keyBox.Visible != (dlg == null)) { keyBox.Visible = dlg == null; if (dlg == null) keyBox.Focus(); }

            if (busy) Spinner(g, f.X, f.Bottom + 13, 16, Fx.Muted2);
            Fx.Wrap(g, busy ? "Проверяем ключ на сервере…" : licMsg, Fx.Reg(13), mc,
                new RectangleF(f.X + (busy ? 24 : 0), f.Bottom + 12, f.Width - (busy ? 24 : 0), 40), 2);
            Button(g, "lic:go", new RectangleF(f.X, c.Bottom - 76, f.Width, 44), busy ? "Проверка…" : "Активировать", null, 0, !busy, DoActivate);
        }
    }
}
