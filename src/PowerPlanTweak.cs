using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EvraBex
{
    /// <summary>
    /// The active power scheme (power.high, power.ultimate), and the powercfg runner that the
    /// scheme settings share. Answers of read-only commands are cached until ResetCache or the
    /// next command that changes something.
    /// </summary>
    class PowerPlanTweak : Tweak
    {
        static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        static readonly Regex SchemeGuid = new Regex(@"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s*(?:\(([^)]*)\))?");

        public static void ResetCache() { lock (cache) cache.Clear(); }

        public static string Run(string args)
        {
            bool query = args.StartsWith("/q", StringComparison.OrdinalIgnoreCase) || args.StartsWith("/list", StringComparison.OrdinalIgnoreCase)
                      || args.StartsWith("/getactivescheme", StringComparison.OrdinalIgnoreCase);
            string o;
            lock (cache) if (query && cache.TryGetValue(args, out o)) return o;
            Catalog.Exec("powercfg.exe", args, out o, 10000);
            lock (cache) { if (!query) cache.Clear(); else cache[args] = o; }
            return o;
        }

        readonly string scheme, baseScheme;
        public PowerPlanTweak(string id, string title, string desc, string scheme, string baseScheme = null)
        {
            Id = id; Section = "power"; Title = title; Desc = desc; this.scheme = scheme; this.baseScheme = baseScheme;
            Detail = "powercfg /setactive " + scheme + (baseScheme == null ? "" : " (схема создаётся через powercfg -duplicatescheme, если её нет)")
                   + ". Исходная схема сохраняется в журнале и включается обратно при откате.";
        }

        public override string Read()
        {
            try
            {
                var m = SchemeGuid.Match(Run("/getactivescheme"));
                return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
            }
            catch { return null; }
        }
        public override string Target => scheme;
        public override void Write(string value)
        {
            if (!SchemeGuid.IsMatch(value ?? "")) throw new ArgumentException("Недопустимая схема: " + value);
            if (baseScheme != null && value == scheme && Name(scheme) == null) Run("-duplicatescheme " + baseScheme + " " + scheme);
            Run("/setactive " + value);
        }
        static string Name(string guid)
        {
            foreach (Match m in SchemeGuid.Matches(Run("/list")))
                if (string.Equals(m.Groups[1].Value, guid, StringComparison.OrdinalIgnoreCase)) return m.Groups[2].Value;
            return null;
        }
        public override string Describe(string value)
        {
            if (value == null) return "неизвестно";
            try { return Name(value) ?? value; } catch { return value; }
        }
    }
}
