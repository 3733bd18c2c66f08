using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace EvraBex
{
    /// <summary>
    /// Client of the licence server. A key is licensed only by the server's yes:
    /// POST {ServerUrl}/activate or /check with {"key","pc"}, answer {"ok", "reason", "expires"}.
    /// </summary>
    static class LicenseClient
    {
        public class Session { public string Key; public DateTime? Expires; public DateTime LastOk; }

        public const string Offline = "Сервер активации недоступен. Проверьте подключение к интернету и попробуйте ещё раз.";
        // Without a server's yes the program may keep working this long (the profile page: «сутки»).
        public static readonly TimeSpan Grace = TimeSpan.FromDays(1);

        /// <summary>Activation server address, from the "license.server" setting; empty when unset.</summary>
        public static string ServerUrl = Config.Load().Get("license.server", "");

        public static string Date(DateTime? d) { return d.HasValue ? d.Value.ToString("dd.MM.yyyy", Store.Inv) : "—"; }

        // This PC's identity, to which the server binds the key.
        static string Pc
        {
            get { return (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string) ?? Environment.MachineName; }
        }

        public static Session Activate(string key, out string error, out bool offline) { return Ask("activate", key, out error, out offline); }
        public static Session Check(string key, out string error, out bool offline) { return Ask("check", key, out error, out offline); }

        /// <summary>The session on the server's yes; otherwise null with the reason (offline: no server answered).</summary>
        static Session Ask(string op, string key, out string error, out bool offline)
        {
            offline = false;
            // пустой ключ отклоняется до запроса
            if (key.Trim() == "") { error = "Введите ключ активации."; return null; }
            error = Offline; offline = true;
            if (string.IsNullOrEmpty(ServerUrl)) return null;
            Dictionary<string, object> a;
            try { a = Relay.Http(ServerUrl.TrimEnd('/') + "/" + op, new Dictionary<string, string> { { "key", key }, { "pc", Pc } }, 15000); }
            catch (InvalidDataException) { a = null; }  // not JSON
            catch (WebException) { return null; }
            catch (IOException) { return null; }
            offline = false;
            object ok, v;
            if (a == null || !a.TryGetValue("ok", out ok) || !(ok is bool))
            { error = "Сервер активации прислал непонятный ответ."; return null; }
            if (!(bool)ok)
            { error = a.TryGetValue("reason", out v) && v is string && (string)v != "" ? (string)v : "Сервер отклонил ключ."; return null; }
            error = null;
            DateTime exp;
            return new Session
            {
                Key = key, LastOk = DateTime.Now,
                Expires = a.TryGetValue("expires", out v) && v is string && DateTime.TryParse((string)v, Store.Inv, System.Globalization.DateTimeStyles.None, out exp) ? exp : (DateTime?)null
            };
        }
    }
}
