using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EvraBex
{
    /// <summary>The data folder: journal, settings, history, logs.</summary>
    static class Store
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string dir;
        public static string Dir
        {
            get
            {
                if (dir == null)
                {
                    var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvraBex");
                    Directory.CreateDirectory(d);
                    dir = d;
                }
                return dir;
            }
        }
        public static string P(string name) { return Path.Combine(Dir, name); }
        /// <summary>One TSV field: tabs and line breaks become spaces; readers take fields as they are.</summary>
        public static string Esc(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }
        public static string F(double v, int decimals) { return v.ToString("F" + decimals, Inv); }
        public static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
    }

    /// <summary>Settings: one "key=value" line each in settings.ini of the data folder.</summary>
    class Config
    {
        readonly Dictionary<string, string> v = new Dictionary<string, string>();

        public static Config Load()
        {
            var c = new Config();
            try
            {
                string f = Store.P("settings.ini");
                if (File.Exists(f))
                    foreach (var line in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) c.v[line.Substring(0, i)] = line.Substring(i + 1);
                    }
            }
            catch { }
            return c;
        }
        public string Get(string key, string def)
        {
            lock (v) { string s; return v.TryGetValue(key, out s) ? s : def; }
        }
        public int GetInt(string key, int def)
        {
            int n; return int.TryParse(Get(key, null), NumberStyles.Integer, Store.Inv, out n) ? n : def;
        }
        public bool GetBool(string key, bool def = false)
        {
            var s = Get(key, null); return s == null ? def : s == "1";
        }
        public void Set(string key, object value)
        {
            string s = value is bool b ? (b ? "1" : "0") : Convert.ToString(value, Store.Inv) ?? "";
            lock (v) v[key] = s.Replace('\r', ' ').Replace('\n', ' ');
        }
        public void Save()
        {
            string text;
            lock (v) text = string.Concat(v.Select(p => p.Key + "=" + p.Value + "\r\n"));
            try { Store.WriteAtomic(Store.P("settings.ini"), text); } catch { }
        }
    }
}
