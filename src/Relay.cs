/*
 * Relay gets a ticket with a list of relay nodes from the service set in relay.server, measures
 * nodes by UDP echo or by asking a node to ping targets, and brings up an AmneziaWG tunnel that
 * carries only chosen networks. GetTicket caches the last good ticket for ten minutes, and Probe
 * and Up send its Token to the node's HTTP API at Host:Api. Up writes the config file, installs
 * the tunnel service and sets peerKey, UpAddress and UpNode. AddPrefixes needs those fields and
 * Down clears them. GetStats parses the awg dump and updates the routed subnet count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EvraBex
{
    /// <summary>Узлы ускорения: пропуск от сервиса узлов (адрес — настройка relay.server), замеры через
    /// API узла (Api: UDP-эхо и HTTP) и туннель AmneziaWG (amneziawg.exe ставит службу туннеля, awg.exe
    /// читает и меняет его).</summary>
    static class Relay
    {
        /// <summary>
        /// At is set when the ticket is created, and GetTicket compares it with the current time. A
        /// ticket with a non-null Error is never reused from the cache.
        /// </summary>
        public class Ticket { public string Error, Code, Token; public DateTime At = DateTime.Now; public List<RelayNode> Nodes = new List<RelayNode>(); }
        public class ProbeTarget { public string Ip; }
        public class Stats { public long Rx, Tx; public bool Ok; }

        const string Tunnel = "evrabex";        // имя туннеля = имя файла настроек
        public static Ticket LastTicket;
        /// <summary>
        /// Up sets this, Down clears it, and AddPrefixes does nothing while it is null.
        /// </summary>
        public static volatile RelayNode UpNode;
        public static string UpAddress;
        static string peerKey;
        /// <summary>
        /// Written by GetStats from the dump and reset to 0 by Down.
        /// </summary>
        static volatile int routed;
        /// <summary>Подсетей в туннеле по последнему чтению GetStats.</summary>
        public static int RoutedCount { get { return routed; } }

        public static Dictionary<string, object> Parse(string json)
        {
            // Returns null both when the text does not parse and when it parses to something other
            // than a JSON object. Http turns that null into an InvalidDataException.
            try { return new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; } catch { return null; }
        }

        /// <summary>Значение как текст; массив — через запятую.</summary>
        public static string S(Dictionary<string, object> j, string key)
        {
            object v;
            if (j == null || !j.TryGetValue(key, out v) || v == null) return null;
            var a = v as object[];
            // Values are formatted with the invariant culture, so the array [1, 2] gives "1,2".
            return a != null ? string.Join(",", a.Select(x => Convert.ToString(x, Store.Inv))) : Convert.ToString(v, Store.Inv);
        }

        /// <summary>
        /// Falls back to def when the key is missing or not an integer, so a node without "port"
        /// gets 51820.
        /// </summary>
        static int I(Dictionary<string, object> j, string key, int def) { int n; return int.TryParse(S(j, key), out n) ? n : def; }

        /// <summary>Адрес IPv4 в интернете: не частный, не петля, не link-local, не CGNAT, не multicast/резерв.</summary>
        public static bool IsPublic(IPAddress ip)
        {
            if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = ip.GetAddressBytes();
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224 || b[0] == 100 && (b[1] & 0xC0) == 64
                || b[0] == 169 && b[1] == 254 || b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168);
        }

        public static IPAddress Resolve(string host)
        {
            // First throws InvalidOperationException when the host has no IPv4 address.
            return Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        public static double Median(IEnumerable<double> v)
        {
            var s = v.OrderBy(x => x).ToList();
            if (s.Count == 0) return double.NaN;
            int m = s.Count / 2;
            // For {3,1,2,4} the sorted list is 1,2,3,4 and m is 2, which gives (2+3)/2 = 2.5. For
            // {5,1,9} the result is the middle value, 5.
            return s.Count % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2;
        }

        /// <summary>GET, or POST of body as JSON; the answer's JSON object (InvalidDataException when it is none).</summary>
        internal static Dictionary<string, object> Http(string url, object body, int ms)
        {
            var q = (HttpWebRequest)WebRequest.Create(url);
            // One value caps both waiting for the response and each read or write on the stream.
            q.Timeout = q.ReadWriteTimeout = ms;
            if (body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                q.Method = "POST"; q.ContentType = "application/json";
                using (Stream s = q.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            // An error HTTP status makes GetResponse throw a WebException, and callers turn that
            // into an error message.
            using (WebResponse r = q.GetResponse())
            using (var rd = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return Parse(rd.ReadToEnd()) ?? throw new InvalidDataException("неверный ответ");
        }

        static string Api(RelayNode n, string path) { return "http://" + n.Host + ":" + n.Api + "/" + path; }

        /// <summary>Пропуск WW со списком узлов; повторяется из памяти 10 минут. Не бывает null.</summary>
        public static Ticket GetTicket(bool refresh)
        {
            Ticket t = LastTicket;
            // The cache is used only without refresh, for a ticket that had no error and is
            // younger than 10 minutes.
            if (!refresh && t != null && t.Error == null && (DateTime.Now - t.At).TotalMinutes < 10) return t;
            t = new Ticket();
            try
            {
                string server = Config.Load().Get("relay.server", "");
                // This throw lands in the catch below, so a missing setting becomes the ticket's
                // Error text.
                if (server.Length == 0) throw new InvalidOperationException("не задан (relay.server)");
                var j = Http(server.TrimEnd('/') + "/ticket", null, 10000);
                t.Error = S(j, "error"); t.Code = S(j, "code"); t.Token = S(j, "token");
                object ns;
                // Nodes are read only when there is no error and "nodes" is an array. Entries that
                // are not objects are skipped, and missing ports default to 51820 and 51821.
                if (t.Error == null && j.TryGetValue("nodes", out ns) && ns is object[])
                    foreach (var n in ((object[])ns).OfType<Dictionary<string, object>>())
                        t.Nodes.Add(new RelayNode { Id = S(n, "id"), Name = S(n, "name"), Country = S(n, "country"), Host = S(n, "host"), Port = I(n, "port", 51820), Api = I(n, "api", 51821) });
            }
            catch (Exception e) { t.Error = "Сервис узлов недоступен: " + e.Message; }
            // Failed tickets are stored too, so LastTicket always shows the latest attempt, while
            // the check above keeps them from being reused.
            LastTicket = t;
            return t;
        }

        /// <summary>count эхо-запросов (UDP на Api узла); медиана RTT в мс, NaN — ни одного ответа.</summary>
        public static double Echo(RelayNode node, int count, out int lost)
        {
            var ms = new List<double>();
            try
            {
                using (var u = new UdpClient())
                {
                    // Each Receive waits at most 1 second. A timeout throws a SocketException,
                    // which the inner catch counts as one lost request.
                    u.Client.ReceiveTimeout = 1000;
                    u.Connect(node.Host, node.Api);
                    for (int i = 0; i < count; i++)
                        try
                        {
                            // The payload is the 4-byte sequence number i, and the loop below
                            // accepts only a reply that carries the same number.
                            byte[] b = BitConverter.GetBytes(i), r;
                            var sw = Stopwatch.StartNew();
                            u.Send(b, b.Length);
                            IPEndPoint from = null;
                            // ответы на прежние, опоздавшие запросы пропускаются
                            do r = u.Receive(ref from); while (r.Length < 4 || BitConverter.ToInt32(r, 0) != i);
                            // The elapsed time also includes any time spent skipping stale
                            // replies.
                            ms.Add(sw.Elapsed.TotalMilliseconds);
                        }
                        catch (SocketException) { }
                }
            }
            catch { }
            // If the socket setup itself fails, ms stays empty, so every request counts as lost
            // and the median is NaN.
            lost = count - ms.Count;
            return Median(ms);
        }

        /// <summary>Узел сам пингует цели count раз; мс на цель (NaN — нет ответа), null и err при отказе.</summary>
        public static double[] Probe(RelayNode node, Ticket tk, List<ProbeTarget> targets, int count, out string err)
        {
            try
            {
                // The body carries the ticket token, the count and the targets, which are
                // serialized as objects with an Ip field. The node gets 30 seconds to answer.
                var j = Http(Api(node, "probe"), new Dictionary<string, object> { { "token", tk.Token }, { "count", count }, { "targets", targets } }, 30000);
                object ms;
                err = S(j, "error");
                // A null entry in "ms" becomes NaN for that target.
                if (err == null && j.TryGetValue("ms", out ms) && ms is object[])
                    return ((object[])ms).Select(x => x == null ? double.NaN : Convert.ToDouble(x, Store.Inv)).ToArray();
                err = err ?? "узел не дал замер";
            }
            catch (Exception e) { err = "узел не отвечает: " + e.Message; }
            return null;
        }

        static string Prog(string exe)
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AmneziaWG", exe);
            // If AmneziaWG is not in Program Files, the bare file name is passed on.
            return File.Exists(p) ? p : exe;
        }

        /// <summary>Запуск программы AmneziaWG; rc = -1, если её нет.</summary>
        static string Run(string exe, string args, out int rc)
        {
            string o = "";
            // Any exception from starting the program gives rc = -1 and empty output.
            try { rc = Catalog.Exec(Prog(exe), args, out o); } catch (Exception) { rc = -1; }
            return o;
        }

        /// <summary>Туннель к узлу только для сетей nets: узел по пропуску выдаёт настройки,
        /// служба туннеля ставится из файла.</summary>
        public static bool Up(RelayNode node, Ticket tk, List<string> nets, out string err)
        {
            err = null;
            try
            {
                // A leftover tunnel with the same name is removed before the new service is
                // installed.
                if (IsInstalled()) Down();
                var j = Http(Api(node, "up"), new Dictionary<string, object> { { "token", tk.Token } }, 15000);
                string conf = S(j, "config");
                if (conf == null) { err = S(j, "error") ?? "узел не выдал настройки"; return false; }
                // AllowedIPs дописывается в конец секции [Peer], она последняя
                string file = Store.P(Tunnel + ".conf");
                File.WriteAllText(file, conf.TrimEnd() + "\r\nAllowedIPs = " + string.Join(", ", nets.Distinct()) + "\r\n");
                int rc;
                Run("amneziawg.exe", "/installtunnelservice \"" + file + "\"", out rc);
                // A negative rc means Run could not start the program at all.
                if (rc != 0) { err = rc < 0 ? "AmneziaWG не установлен" : "служба туннеля не запустилась (" + rc + ")"; return false; }
                // The first PublicKey in the config is kept as the peer key that AddPrefixes uses.
                // UpAddress is the first dotted IPv4 address after "Address".
                peerKey = Regex.Match(conf, @"PublicKey\s*=\s*(\S+)").Groups[1].Value;
                UpAddress = Regex.Match(conf, @"Address\s*=\s*([0-9.]+)").Groups[1].Value;
                UpNode = node;
                return true;
            }
            catch (Exception e) { err = e.Message; return false; }
        }

        public static void Down()
        {
            int rc;
            // The uninstall result is ignored, and the static state is cleared anyway.
            Run("amneziawg.exe", "/uninstalltunnelservice " + Tunnel, out rc);
            UpNode = null; UpAddress = null; routed = 0;
        }

        /// <summary>Есть ли туннель (в том числе оставшийся после сбоя).</summary>
        public static bool IsInstalled() { int rc; Run("awg.exe", "show " + Tunnel, out rc); return rc == 0; }

        /// <summary>
        /// Tunnel presence is the only test, the same as IsInstalled.
        /// </summary>
        public static bool IsRunning() { return IsInstalled(); }

        /// <summary>Счётчики туннеля; Ok — рукопожатие с узлом не старше 3 минут. Не бывает null.</summary>
        public static Stats GetStats()
        {
            var st = new Stats();
            int rc, n = 0;
            // dump: строка интерфейса, затем узлы: ключ, psk, endpoint, allowed-ips, рукопожатие, rx, tx, keepalive
            foreach (string[] f in Run("awg.exe", "show " + Tunnel + " dump", out rc).Split('\n').Skip(1).Select(l => l.Split('\t')).Where(f => f.Length >= 7))
            {
                long hs, rx, tx;
                // A field that fails to parse stays 0. Field 4 is the last handshake in Unix
                // seconds, and fields 5 and 6 are the received and sent bytes.
                long.TryParse(f[4], out hs); long.TryParse(f[5], out rx); long.TryParse(f[6], out tx);
                st.Rx += rx; st.Tx += tx;
                // A handshake 100 seconds old sets Ok. A value of 0 means no handshake yet and
                // never sets Ok.
                st.Ok |= hs > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - hs < 180;
                n += f[3] == "(none)" ? 0 : f[3].Split(',').Length;
            }
            routed = n;
            return st;
        }

        /// <summary>Добавить сети в работающий туннель (не бросает исключений).</summary>
        public static void AddPrefixes(IEnumerable<string> cidrs)
        {
            // The "+" prefix makes awg add these networks to the peer's allowed-ips instead of
            // replacing the list.
            var l = cidrs.Distinct().Select(c => "+" + c).ToList();
            // Nothing is sent without a tunnel raised by Up or when there are no networks.
            if (UpNode == null || peerKey == null || l.Count == 0) return;
            int rc;
            Run("awg.exe", "set " + Tunnel + " peer " + peerKey + " allowed-ips " + string.Join(",", l), out rc);
        }
    }
}
