using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace EvraBex
{
    /// <summary>Игра: встроенная или своя (добавлена по EXE).</summary>
    internal class GameDef
    {
        public string Id, Name, Exe, ProcessName, Path = "", Logo;
        public bool Custom;

        public static readonly List<GameDef> BuiltIn = new List<GameDef>
        {
            new GameDef { Id = "cs2", Name = "Counter-Strike 2", Exe = "cs2.exe", ProcessName = "cs2", Logo = "logo_cs2.png" },
            new GameDef { Id = "dota2", Name = "Dota 2", Exe = "dota2.exe", ProcessName = "dota2", Logo = "logo_dota2.png" },
            new GameDef { Id = "fortnite", Name = "Fortnite", Exe = "FortniteClient-Win64-Shipping.exe", ProcessName = "FortniteClient-Win64-Shipping", Logo = "logo_fortnite.png" }
        };

        // Свои игры: games.tsv в папке данных, строка = Id \t Name \t путь к EXE.
        static string File_ { get { return Store.P("games.tsv"); } }

        public static List<GameDef> LoadCustom()
        {
            var list = new List<GameDef>();
            try
            {
                if (File.Exists(File_))
                    foreach (var l in File.ReadAllLines(File_, Encoding.UTF8))
                    {
                        var p = l.Split('\t');
                        if (p.Length >= 3 && p[2] != "") { var g = FromExe(p[2]); g.Id = p[0]; g.Name = p[1]; list.Add(g); }
                    }
            }
            catch { }
            return list;
        }

        public static void SaveCustom(List<GameDef> list)
        {
            Store.WriteAtomic(File_, string.Concat(list.Select(g => g.Id + "\t" + Store.Esc(g.Name) + "\t" + Store.Esc(g.Path) + "\r\n")));
        }

        /// <summary>
        /// The name is the product name from the file's version data, else the file name; the Id
        /// comes from the file name, so adding the same EXE again gives the same Id.
        /// </summary>
        public static GameDef FromExe(string path)
        {
            string file = System.IO.Path.GetFileNameWithoutExtension(path), name = null;
            try { var v = FileVersionInfo.GetVersionInfo(path); name = string.IsNullOrWhiteSpace(v.ProductName) ? v.FileDescription : v.ProductName; } catch { }
            return new GameDef
            {
                Id = "exe:" + file.ToLowerInvariant(), Name = string.IsNullOrWhiteSpace(name) ? file : name.Trim(),
                Exe = System.IO.Path.GetFileName(path), ProcessName = file, Path = path, Custom = true
            };
        }
    }

    /// <summary>Регион (сервер) игры и его последний замер.</summary>
    internal class GameRegion
    {
        public string Id, Name, Host, Error;
        public double Median = double.NaN;
        public bool Ok { get { return Error == null && !double.IsNaN(Median); } }
    }

    /// <summary>
    /// Region lists and ICMP pings for Fortnite, CS2 and Dota 2. CS2 and Dota 2 take the Valve
    /// SDR config (setting "ping.sdr", a URL with {0} for the Steam app id), which is also kept as
    /// sdr_&lt;appid&gt;.json for BoostLib.Preset; Fortnite takes Epic's ping hosts (setting
    /// "ping.epic", a host name with {0} for the region id).
    /// </summary>
    internal static class GamePing
    {
        public const string SdrUrl = "https://api.steampowered.com/ISteamApps/GetSDRConfig/v1/?appid={0}";
        public const string EpicHost = "ping-{0}.ds.on.epicgames.com";

        public static readonly string[][] Epic =
        {
            new[] { "nae", "Северная Америка (восток)" }, new[] { "nac", "Северная Америка (центр)" },
            new[] { "naw", "Северная Америка (запад)" }, new[] { "eu", "Европа" }, new[] { "oce", "Океания" },
            new[] { "br", "Бразилия" }, new[] { "asia", "Азия" }, new[] { "me", "Ближний Восток" }
        };

        public static bool Supported(GameDef g) { return g != null && !g.Custom && (g.Id == "cs2" || g.Id == "dota2" || g.Id == "fortnite"); }

        static int AppId(string id) { return id == "cs2" ? 730 : 570; }

        static Config conf;     // настройки последней загрузки списка: SourceText рисуется каждый кадр
        public static string SourceText(string gameId)
        {
            var c = conf ?? (conf = Config.Load());
            return gameId == "fortnite" ? "узлы Epic: " + string.Format(c.Get("ping.epic", EpicHost), "*")
                : "конфигурация Valve SDR: " + string.Format(c.Get("ping.sdr", SdrUrl), AppId(gameId));
        }

        /// <summary>Never throws: a list that can't be had comes back empty.</summary>
        public static List<GameRegion> Regions(GameDef g)
        {
            var list = new List<GameRegion>();
            try
            {
                var c = conf = Config.Load();
                if (g.Id == "fortnite")
                {
                    foreach (var e in Epic) list.Add(new GameRegion { Id = e[0], Name = e[1], Host = string.Format(c.Get("ping.epic", EpicHost), e[0]) });
                    return list;
                }
                int app = AppId(g.Id);
                string json;
                using (var wc = new WebClient { Encoding = Encoding.UTF8 }) json = wc.DownloadString(string.Format(c.Get("ping.sdr", SdrUrl), app));
                // pops: код точки → { desc, relays: [ { ipv4, ... } ] }; точки без ретрансляторов пропускаем
                var pops = Relay.Parse(json)["pops"] as Dictionary<string, object>;
                foreach (var kv in pops.OrderBy(x => x.Key))
                {
                    var pop = kv.Value as Dictionary<string, object>;
                    var relays = pop == null ? null : (pop.ContainsKey("relays") ? pop["relays"] : null) as System.Collections.IEnumerable;
                    var first = relays == null ? null : relays.OfType<Dictionary<string, object>>().FirstOrDefault(r => r.ContainsKey("ipv4"));
                    if (first == null) continue;
                    list.Add(new GameRegion { Id = kv.Key, Name = pop.ContainsKey("desc") ? Convert.ToString(pop["desc"]) : kv.Key, Host = Convert.ToString(first["ipv4"]) });
                }
                Store.WriteAtomic(Store.P("sdr_" + app + ".json"), json);
            }
            catch { list.Clear(); }
            return list;
        }

        /// <summary>
        /// Pings every region `rounds` times (one thread per region, 1000 ms timeout) and sets
        /// Median over the replies, or Error when the host is not found or never answers.
        /// </summary>
        public static void Measure(List<GameRegion> list, int rounds, Func<bool> cancelled)
        {
            var threads = list.Select(r => new Thread(() =>
            {
                var rtt = new List<double>();
                string err = null;
                try
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(r.Host, out ip)) ip = Relay.Resolve(r.Host);
                    using (var ping = new Ping())
                        for (int i = 0; i < rounds && !cancelled(); i++)
                        {
                            try { var rep = ping.Send(ip, 1000); if (rep.Status == IPStatus.Success) rtt.Add(rep.RoundtripTime); } catch { }
                        }
                    if (rtt.Count == 0) err = "нет ответа";
                }
                catch { err = "адрес не найден"; }
                r.Median = Relay.Median(rtt);
                r.Error = err;
            }) { IsBackground = true }).ToList();
            foreach (var t in threads) t.Start();
            foreach (var t in threads) t.Join();
        }

        public static GameRegion Best(List<GameRegion> list)
        {
            return list == null ? null : list.Where(r => r.Ok).OrderBy(r => r.Median).FirstOrDefault();
        }

        /// <summary>Fortnite: the name from Epic; others: the place before "(", e.g. "Frankfurt".</summary>
        public static string ShortName(GameDef g, GameRegion r)
        {
            if (r == null) return "";
            var e = g != null && g.Id == "fortnite" ? Epic.FirstOrDefault(x => x[0] == r.Id) : null;
            return e != null ? e[1] : (r.Name ?? r.Id).Split('(')[0].Trim();
        }
    }
}
