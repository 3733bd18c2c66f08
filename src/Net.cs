using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EvraBex
{
    /// <summary>Одна цель сетевого теста: адрес и подпись.</summary>
    internal class TargetDef
    {
        public string Address, Label;
        public TargetDef(string address, string label) { Address = address; Label = label; }
    }

    /// <summary>
    /// One probed host of a run. Rtt has one entry per request, -1 for no reply. The figures are
    /// taken under the probe's lock, because NetProbe.Loop adds to Rtt from its own thread.
    /// </summary>
    internal class Probe
    {
        public string Role, Address, Label, Error;
        public string Type = NetProbe.ProbeType;
        public int IntervalMs = NetProbe.IntervalMs, TimeoutMs = NetProbe.TimeoutMs;
        public List<int> Rtt = new List<int>();

        public int Sent { get { lock (this) return Rtt.Count; } }
        public int Lost { get { lock (this) return Rtt.Count(x => x < 0); } }
        public double LossPct { get { lock (this) return Rtt.Count == 0 ? 0 : Rtt.Count(x => x < 0) * 100.0 / Rtt.Count; } }
        public List<int> Answered { get { lock (this) return Rtt.Where(x => x >= 0).ToList(); } }

        public double Median { get { return Relay.Median(Answered.Select(x => (double)x)); } }
        /// <summary>Nearest rank: the value at ceil(0.95·n) in sorted order.</summary>
        public double P95
        {
            get { var a = Answered; a.Sort(); return a.Count == 0 ? double.NaN : a[(int)Math.Ceiling(0.95 * a.Count) - 1]; }
        }
        /// <summary>Mean absolute step between neighbouring replies.</summary>
        public double Jitter
        {
            get
            {
                var a = Answered;
                if (a.Count == 0) return double.NaN;
                double s = 0; for (int i = 1; i < a.Count; i++) s += Math.Abs(a[i] - a[i - 1]);
                return a.Count < 2 ? 0 : s / (a.Count - 1);
            }
        }
        public Probe Copy() { lock (this) { var c = (Probe)MemberwiseClone(); c.Rtt = new List<int>(Rtt); return c; } }
    }

    /// <summary>Один сетевой тест: пробы до шлюза и до тестового хоста.</summary>
    internal class NetRun
    {
        public string Id, Adapter = "", GameId = "", GameName = "";
        public DateTime Time;
        public double SecondsPlanned, ThroughputMbps = double.NaN;
        public int Stage;
        public bool Offline, Finished, Cancelled, GameRunning;
        public List<Probe> Probes = new List<Probe>();

        public Probe Gateway { get { var p = Probes; return p == null ? null : p.FirstOrDefault(x => x.Role == "gateway"); } }
        public Probe External { get { var p = Probes; return p == null ? null : p.FirstOrDefault(x => x.Role == "external"); } }

        /// <summary>A snapshot the UI can read while the worker keeps adding replies.</summary>
        public NetRun Copy()
        {
            var c = (NetRun)MemberwiseClone();
            c.Probes = (Probes ?? new List<Probe>()).Select(p => p.Copy()).ToList();
            return c;
        }
    }

    /// <summary>
    /// Stored network tests: net_history.tsv in the data folder, one run a line: ten run fields,
    /// then eight fields per probe (Role, Address, Label, Error, Type, IntervalMs, TimeoutMs,
    /// RTTs joined by commas). An empty Error field stands for null.
    /// </summary>
    internal static class History
    {
        static string File_ { get { return Store.P("net_history.tsv"); } }

        public static List<NetRun> Load()
        {
            var list = new List<NetRun>();
            try
            {
                if (!File.Exists(File_)) return list;
                foreach (var line in File.ReadAllLines(File_, Encoding.UTF8)) { try { var r = Parse(line); if (r != null) list.Add(r); } catch { } }
            }
            catch { }
            return list;
        }

        public static void Append(NetRun r)
        {
            var f = new List<string> { r.Id, r.Time.ToString("o", Store.Inv), Store.Esc(r.Adapter), r.Offline ? "1" : "0", r.Cancelled ? "1" : "0",
                Store.F(r.ThroughputMbps, 3), Store.Esc(r.GameId), Store.Esc(r.GameName), r.GameRunning ? "1" : "0", Store.F(r.SecondsPlanned, 2) };
            foreach (var p in r.Copy().Probes)
                f.AddRange(new[] { p.Role, Store.Esc(p.Address), Store.Esc(p.Label), Store.Esc(p.Error), Store.Esc(p.Type),
                    p.IntervalMs.ToString(Store.Inv), p.TimeoutMs.ToString(Store.Inv), string.Join(",", p.Rtt) });
            File.AppendAllText(File_, string.Join("\t", f) + "\r\n", new UTF8Encoding(false));
        }

        static NetRun Parse(string l)
        {
            var p = l.Split('\t'); if (p.Length < 10) return null;
            var r = new NetRun
            {
                Id = p[0], Time = DateTime.Parse(p[1], Store.Inv, DateTimeStyles.RoundtripKind), Adapter = p[2], Offline = p[3] == "1", Cancelled = p[4] == "1",
                ThroughputMbps = double.Parse(p[5], Store.Inv), GameId = p[6], GameName = p[7], GameRunning = p[8] == "1",
                SecondsPlanned = double.Parse(p[9], Store.Inv), Stage = 3, Finished = true
            };
            for (int i = 10; i + 8 <= p.Length; i += 8)
                r.Probes.Add(new Probe { Role = p[i], Address = p[i + 1], Label = p[i + 2], Error = p[i + 3] == "" ? null : p[i + 3], Type = p[i + 4],
                    IntervalMs = int.Parse(p[i + 5], Store.Inv), TimeoutMs = int.Parse(p[i + 6], Store.Inv),
                    Rtt = p[i + 7] == "" ? new List<int>() : p[i + 7].Split(',').Select(x => int.Parse(x, Store.Inv)).ToList() });
            return r;
        }

        public static void Clear() { File.Delete(File_); }
    }
}
