/*
 * Picks and applies the fastest public DNS resolver for the active network connection. DnsProbe
 * supplies a fixed provider list, times hand-built UDP queries against each primary address on its
 * own thread, and reads which adapters have an IPv4 default gateway and what servers the registry
 * holds for them. DnsTweak plugs this into the tweak framework. Read returns the current static
 * servers per adapter joined by ';', Target builds the same shape from the chosen provider, and
 * Write pushes such a value through netsh and flushes the resolver cache. The adapter list is
 * cached once per DnsTweak instance, so Read, Target and Write all line up by the same index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace EvraBex
{
    // Быстрый DNS
    // ===================================================================================================
    // Быстрый DNS (секция «Ping & Buffer»). Замер — вручную собранные A-запросы UDP/53 по 5 быстрым
    // публичным доменам (медианный отклик); запись — netsh на активном подключении;
    // текущие серверы — из реестра Services\Tcpip\Parameters\Interfaces.

    class DnsServer
    {
        public string Name;
        public string Primary;
        public string Secondary;
        /// <summary>
        /// NaN means no reply was timed successfully; Ok reads this, so a provider whose queries
        /// all failed stays not Ok.
        /// </summary>
        public double Ms = double.NaN;
        /// <summary>
        /// Counts timed-out or unmatched replies across both rounds, so at most ten per
        /// measurement.
        /// </summary>
        public int Fails;
        public bool Ok { get { return !double.IsNaN(Ms); } }
    }

    static class DnsProbe
    {
        /// <summary>
        /// Builds a fresh list on each call, so callers can fill in Ms and Fails without sharing
        /// state between runs.
        /// </summary>
        public static List<DnsServer> Providers()
        {
            var list = new List<DnsServer> {
                new DnsServer { Name = "Cloudflare", Primary = "1.1.1.1", Secondary = "1.0.0.1" },
                new DnsServer { Name = "Google", Primary = "8.8.8.8", Secondary = "8.8.4.4" },
                new DnsServer { Name = "Quad9", Primary = "9.9.9.9", Secondary = "149.112.112.112" },
                new DnsServer { Name = "OpenDNS", Primary = "208.67.222.222", Secondary = "208.67.220.220" },
                new DnsServer { Name = "AdGuard", Primary = "94.140.14.14", Secondary = "94.140.15.15" },
                new DnsServer { Name = "Яндекс", Primary = "77.88.8.8", Secondary = "77.88.8.1" },
                new DnsServer { Name = "Comodo", Primary = "8.26.56.26", Secondary = "8.20.247.20" } };
            // EVRABEX_DNS=a.b.c (проверочный прогон): i-й провайдер → a.b.c.(2i+1) · a.b.c.(2i+2), наружу ничего не уходит
            string testPrefix = Environment.GetEnvironmentVariable("EVRABEX_DNS");
            if (!string.IsNullOrEmpty(testPrefix)) for (int i = 0; i < list.Count; i++)
                { list[i].Primary = testPrefix + "." + (2 * i + 1); list[i].Secondary = testPrefix + "." + (2 * i + 2); }
            return list;
        }

        /// <summary>
        /// Each measurement round queries every name here once; two rounds give ten samples per
        /// provider.
        /// </summary>
        static readonly string[] Domains = { "epicgames.com", "steampowered.com", "google.com",
                                             "discord.com", "riotgames.com" };

        /// Один запрос; возвращает миллисекунды или NaN (таймаут / отказ)
        static double Query(IPAddress server, string domain, ushort id)
        {
            // 12-byte DNS header: two-byte transaction id, flags with recursion desired, one
            // question and zero answer, authority and additional records.
            var packet = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00,
                                          0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // Each dot-separated label is written as a length byte and then its ASCII bytes, so
            // google.com becomes 6 'google' 3 'com'.
            foreach (var lab in domain.Split('.'))
            { packet.Add((byte)lab.Length); packet.AddRange(Encoding.ASCII.GetBytes(lab)); }
            // Zero byte ends the name, followed by QTYPE 1 (A record) and QCLASS 1 (Internet).
            packet.AddRange(new byte[] { 0x00, 0x00, 0x01, 0x00, 0x01 });
            using (var udp = new UdpClient(server.AddressFamily))
            {
                // Receive blocks for at most 1200 ms; a timeout throws, and the empty catch turns
                // that into NaN.
                udp.Client.ReceiveTimeout = 1200;
                // The stopwatch starts before Send, so the time covers the full round trip
                // including the send call.
                var sw = Stopwatch.StartNew();
                try
                {
                    udp.Send(packet.ToArray(), packet.Count, new IPEndPoint(server, 53));
                    IPEndPoint from = null;
                    byte[] resp = udp.Receive(ref from);
                    // Only the header length and the echoed id are checked, so any reply with a
                    // matching id counts as success whatever its response code.
                    if (resp.Length >= 12 && resp[0] == (byte)(id >> 8) && resp[1] == (byte)id)
                        return sw.Elapsed.TotalMilliseconds;
                }
                catch { }
                return double.NaN;
            }
        }

        /// Замеряет всех провайдеров; меняет Ms/Fails. Параллельно: каждый в своём потоке
        public static void Measure(List<DnsServer> list)
        {
            // Each provider gets its own background thread, and each thread writes only to its own
            // DnsServer entry.
            var threads = new List<Thread>();
            var rnd = new Random();
            foreach (var srv in list)
            {
                var th = new Thread(() =>
                {
                    var times = new List<double>();
                    IPAddress addr;
                    // A primary that does not parse as an address leaves Ms as NaN and Fails at
                    // zero.
                    if (!IPAddress.TryParse(srv.Primary, out addr)) return;
                    for (int round = 0; round < 2; round++)
                        foreach (string d in Domains)
                        {
                            double t = Query(addr, d, (ushort)rnd.Next(1, 65535));
                            if (double.IsNaN(t)) srv.Fails++; else times.Add(t);
                            // Short pause between queries so the ten requests to one server are
                            // not sent back to back.
                            Thread.Sleep(40);
                        }
                    // Median by sorting: with 10 samples index 5 takes the upper of the two middle
                    // values; with 7 samples index 3 is the exact middle.
                    if (times.Count > 0) { times.Sort(); srv.Ms = times[times.Count / 2]; }
                });
                th.IsBackground = true; th.Start(); threads.Add(th);
            }
            // Joins threads in turn with a 20 s limit each; one thread needs at most about 10 ×
            // (1.2 s + 0.04 s) = 12.4 s, so the limit normally isn't reached.
            foreach (var th in threads) th.Join(20000);
        }

        /// Активные (по маршруту по умолчанию) интерфейсы: id + отображаемое имя
        public static List<Tuple<string, string>> ActiveAdapters()
        {
            var list = new List<Tuple<string, string>>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    bool hasGw = ni.GetIPProperties().GatewayAddresses.Any(g =>
                        g.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !g.Address.ToString().StartsWith("0."));
                    // Item1 is the interface id used as the registry subkey; Item2 is the display
                    // name that netsh later uses.
                    if (hasGw) list.Add(Tuple.Create(ni.Id, ni.Name));
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Describes only the first active adapter. fromDhcp starts true and turns false only when
        /// a static NameServer value is present.
        /// </summary>
        public static string CurrentText(out bool fromDhcp)
        {
            fromDhcp = true;
            var first = ActiveAdapters().FirstOrDefault();
            if (first == null) return "нет активного подключения";
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + first.Item1))
                {
                    string staticServers = k == null ? "" : Convert.ToString(k.GetValue("NameServer") ?? "");
                    // A static NameServer value takes priority over any server the adapter got
                    // from DHCP.
                    if (staticServers.Trim().Length > 0) { fromDhcp = false; return staticServers.Replace(",", ", ").Replace(" ", " ").Trim(); }
                    string dhcp = k == null ? "" : Convert.ToString(k.GetValue("DhcpNameServer") ?? "");
                    // DhcpNameServer is space-separated, so "a b" is shown as "a, b"; an empty
                    // value falls back to the generic automatic text.
                    return dhcp.Trim().Length > 0 ? dhcp.Trim().Replace(" ", ", ") : "автоматически (DHCP)";
                }
            }
            catch { return "неизвестно"; }
        }
    }

    /// <summary>
    /// Singleton tweak: the constructor is private and the only instance is exposed through
    /// Instance.
    /// </summary>
    class DnsTweak : Tweak
    {
        DnsTweak()
        {
            Id = "net.dnsserver"; Section = "ping"; NeedsAdmin = true;
            Title = "DNS-сервер";
            Desc = "Самый быстрый DNS для активного подключения";
            Detail = "netsh interface ipv4 set dnsservers для активного подключения; исходные серверы (или «автоматически») " +
                     "сохраняются в журнале и возвращаются одной кнопкой.";
        }
        public static readonly DnsTweak Instance = new DnsTweak();

        public string ChoicePrimary, ChoiceSecondary; // выбранный провайдер
        List<Tuple<string, string>> adapters;
        /// <summary>
        /// Fills the adapter list on first use and keeps it for the life of the singleton, so
        /// adapters that come up later are not seen.
        /// </summary>
        List<Tuple<string, string>> Adapters() { return adapters ?? (adapters = DnsProbe.ActiveAdapters()); }

        /// <summary>
        /// One entry per adapter in list order: the static NameServer value with spaces turned into
        /// commas, or empty for DHCP or a missing key. A registry error anywhere, or having no
        /// adapters, makes the result null.
        /// </summary>
        public override string Read()
        {
            var parts = new List<string>();
            foreach (var a in Adapters())
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + a.Item1))
                        parts.Add(k == null ? "" : Convert.ToString(k.GetValue("NameServer") ?? "").Replace(" ", ",").Trim(','));
                }
                catch { return null; }
            return parts.Count == 0 ? null : string.Join(";", parts.ToArray());
        }

        public override string Target
        {
            get
            {
                // No provider chosen yet means there is no target to apply.
                if (ChoicePrimary == null) return null;
                string v = ChoicePrimary + (ChoiceSecondary != null ? "," + ChoiceSecondary : "");
                return string.Join(";", Adapters().Select(a => v).ToArray());
            }
        }

        /// <summary>
        /// Drains stdout before waiting so a full output pipe cannot stall netsh; a non-zero exit
        /// code throws and stops the rest of Write.
        /// </summary>
        static void Netsh(string args)
        {
            var psi = new ProcessStartInfo("netsh.exe", args) { UseShellExecute = false, CreateNoWindow = true,
                                                                RedirectStandardOutput = true };
            using (var p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(15000);
                if (p.ExitCode != 0) throw new Exception("netsh: код " + p.ExitCode); }
        }

        static bool IsIp(string s) { IPAddress ip; return IPAddress.TryParse(s, out ip); }

        public override void Write(string value)
        {
            // value: серверы по адаптерам через ";", внутри — через ","; пусто — автоматически (DHCP)
            var adpts = Adapters();
            var parts = value.Split(';');
            // Entries pair with adapters by index; extra entries or extra adapters are left
            // untouched.
            for (int i = 0; i < adpts.Count && i < parts.Length; i++)
            {
                // Quotes are removed from the name and it is wrapped in quotes, so a name with
                // spaces reaches netsh as one argument.
                string name = "\"" + adpts[i].Item2.Replace("\"", "") + "\"";
                // Tokens that are not IP addresses are dropped; an entry left with none puts the
                // adapter back on DHCP.
                var servers = parts[i].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(IsIp).ToArray();
                if (servers.Length == 0)
                {
                    Netsh("interface ipv4 set dnsservers name=" + name + " source=dhcp");
                    continue;
                }
                // The first server replaces the adapter's list; validate=no skips netsh's
                // reachability check for the address.
                Netsh("interface ipv4 set dnsservers name=" + name + " static " + servers[0] + " primary validate=no");
                // Remaining servers are appended in order at index 2, 3 and so on after the
                // primary.
                for (int k = 1; k < servers.Length; k++)
                    Netsh("interface ipv4 add dnsservers name=" + name + " " + servers[k] + " index=" + (k + 1) + " validate=no");
            }
            // сброс кэша DNS, чтобы подействовало сразу
            try
            {
                // Failure to flush is ignored because the server change has already been applied
                // by then.
                var psi = new ProcessStartInfo("ipconfig.exe", "/flushdns") { UseShellExecute = false, CreateNoWindow = true,
                                                                              RedirectStandardOutput = true };
                using (var q = Process.Start(psi)) { q.StandardOutput.ReadToEnd(); q.WaitForExit(5000); }
            }
            catch { }
        }

        public override string Describe(string value)
        {
            if (value == null) return "неизвестно";
            string first = value.Split(';')[0];
            if (first.Length == 0) return "автоматически (DHCP)";
            var p = DnsProbe.Providers().FirstOrDefault(x => first.StartsWith(x.Primary));
            return (p != null ? p.Name + " · " : "") + first.Replace(",", ", ");
        }

        public override string Unavailable
        {
            // Unavailable when no adapter is up with an IPv4 gateway; null means the tweak can be
            // used.
            get { return Adapters().Count == 0 ? "Нет активного подключения" : null; }
        }
    }
}
