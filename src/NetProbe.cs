/*
 * Measures connection quality by sending timed ICMP echo requests to the default gateway and to an
 * external target, then turns the samples into findings and run-to-run comparisons. Run takes the
 * adapter from Link and pings the gateway on one background thread. It releases the external
 * thread only once the gateway has sent LocalRequests probes, or at once if the gateway cannot be
 * pinged. Adapter byte counters read before and after the probes give a traffic estimate.
 * Interpret, Stable and Jumpy classify a finished NetRun, and CanCompare should return null before
 * Compare and Summary are used on two runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace EvraBex
{
	internal static class NetProbe
	{
		public const string ProbeType = "ICMP echo, 32 байта";
		public const int IntervalMs = 250;
		public const int TimeoutMs = 1000;
		/// <summary>
		/// Gateway-only requests sent before the external series starts; they are also counted in
		/// the planned duration, e.g. count 40 gives (12 + 40) * 250 / 1000 = 13 seconds.
		/// </summary>
		public const int LocalRequests = 12;

		public const double HighLoadMbps = 10.0;

		/// <summary>
		/// When set, Link returns an empty LinkInfo, so Run takes its offline path without reading
		/// any adapter.
		/// </summary>
		public static bool SimulateOffline;

		public class LinkInfo
		{
			public bool Up;
			public string Gateway;
			public string Name = "";
			public NetworkInterface Nic;
			public long Speed;
		}

		/// <summary>
		/// Picks the first interface that is up, is not loopback or tunnel, and has an IPv4 gateway
		/// other than 0.0.0.0. If no interface has such a gateway, Up still reports whether any
		/// qualifying interface is up while Gateway stays null; Run uses this to choose between "no
		/// gateway" and "no network". An exception keeps whatever the result held at that point.
		/// </summary>
		public static LinkInfo Link()
		{
			var r = new LinkInfo();
			if (SimulateOffline) return r;
			try
			{
				if (!NetworkInterface.GetIsNetworkAvailable()) return r;
				foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (n.OperationalStatus != OperationalStatus.Up) continue;
					if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
					if (n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
					var gw = n.GetIPProperties().GatewayAddresses.Select(a => a.Address)
						.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
					if (gw == null) continue;
					r.Up = true;
					r.Gateway = gw.ToString();
					r.Nic = n;
					r.Name = n.Name;
					r.Speed = n.Speed;
					return r;
				}
				r.Up = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
					&& n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
			}
			catch { }
			return r;
		}

		/// <summary>
		/// Returns -1 when the counters cannot be read, which makes Run skip the throughput
		/// estimate.
		/// </summary>
		static long Bytes(NetworkInterface nic)
		{
			try
			{
				var s = nic.GetIPv4Statistics();
				return s.BytesReceived + s.BytesSent;
			}
			catch { return -1; }
		}

		/// <summary>
		/// Blocks until the external series ends or is cancelled. progress is also called from the
		/// probe threads, so it can run off the calling thread.
		/// </summary>
		public static NetRun Run(TargetDef external, int count, bool withGateway, Func<bool> cancelled, Action<NetRun> progress)
		{
			var r = new NetRun
			{
				Id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"),
				Time = DateTime.Now,
				SecondsPlanned = (LocalRequests + count) * IntervalMs / 1000.0
			};
			r.Stage = 1;
			var link = Link();
			r.Adapter = link.Name;
			var probes = new List<Probe>();
			// A gateway probe that already carries an Error is never pinged, and it makes
			// startExternal begin signalled.
			if (withGateway) probes.Add(new Probe { Role = "gateway", Address = link.Gateway ?? "—", Label = "Шлюз (локальный участок)",
				Error = link.Gateway == null ? (link.Up ? "Шлюз по умолчанию не найден" : "Нет подключения к сети") : null });
			probes.Add(new Probe { Role = "external", Address = external.Address, Label = external.Label });
			r.Probes = probes;
			if (progress != null) progress(r);

			// Offline runs give every probe the same error and finish at stage 3 with no samples.
			if (!link.Up)
			{
				r.Offline = true;
				foreach (var p in probes) p.Error = "Нет подключения к сети";
				r.Stage = 3;
				r.Finished = true;
				return r;
			}

			long b0 = link.Nic != null ? Bytes(link.Nic) : -1;
			DateTime t0 = DateTime.UtcNow;

			var gw = probes.FirstOrDefault(p => p.Role == "gateway");
			var ext = probes.First(p => p.Role == "external");
			// Starts signalled when there is no usable gateway probe, so the external series
			// begins immediately.
			var startExternal = new ManualResetEvent(gw == null || gw.Error != null);
			Thread gatewayThread = null;
			if (gw != null && gw.Error == null)
			{
				gatewayThread = new Thread(() =>
				{
					Loop(gw, LocalRequests + count, cancelled, () =>
					{
						// Releases the external thread once the gateway has sent LocalRequests
						// probes; repeating Set on later ticks changes nothing.
						if (gw.Sent >= LocalRequests) startExternal.Set();
						if (progress != null) progress(r);
					});
					// Also signalled when the gateway loop ends early (DNS failure, cancellation),
					// so the external thread is not left waiting.
					startExternal.Set();
				});
				gatewayThread.IsBackground = true;
				gatewayThread.Name = "probe-gateway";
				gatewayThread.Start();
			}
			var externalThread = new Thread(() =>
			{
				while (!startExternal.WaitOne(50)) if (cancelled()) return;
				if (cancelled()) return;
				r.Stage = 2;
				if (progress != null) progress(r);
				Loop(ext, count, cancelled, () => { if (progress != null) progress(r); });
			});
			externalThread.IsBackground = true;
			externalThread.Name = "probe-external";
			externalThread.Start();

			// The gateway keeps pinging until the external series is done, then stopGateway ends
			// it. The flag is static and shared by all runs, so it is reset after the join.
			externalThread.Join();
			stopGateway = true;
			if (gatewayThread != null) gatewayThread.Join();
			stopGateway = false;
			// Both threads have finished by now, so no Set can reach a closed event.
			startExternal.Close();

			double secs = (DateTime.UtcNow - t0).TotalSeconds;
			long b1 = link.Nic != null ? Bytes(link.Nic) : -1;
			// Counts all adapter traffic, the pings included. Example: 15,000,000 bytes over 12 s
			// is 15e6 * 8 / 1e6 / 12 = 10 Mbit/s, which reaches HighLoadMbps. The value is skipped
			// for runs under 0.5 s or when the counters went backwards.
			if (b0 >= 0 && b1 >= b0 && secs > 0.5) r.ThroughputMbps = (b1 - b0) * 8.0 / 1000000.0 / secs;

			r.Cancelled = cancelled();
			r.Stage = 3;
			r.Finished = true;
			return r;
		}

		/// <summary>
		/// Resolves a host name to its first IPv4 address and sends count echoes on a fixed
		/// schedule. Request i waits until i * IntervalMs after start, so after a slow reply the
		/// next requests go out at once until the schedule catches up. A failed or timed-out
		/// request records -1. Cancellation during the wait returns without a final tick.
		/// </summary>
		static void Loop(Probe pr, int count, Func<bool> cancelled, Action tick)
		{
			IPAddress ip;
			if (!IPAddress.TryParse(pr.Address, out ip))
			{
				try { ip = Dns.GetHostAddresses(pr.Address).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork); }
				catch { lock (pr) { pr.Error = "Адрес не найден (DNS)"; }; tick(); return; }
			}
			var payload = new byte[32];
			// 32 bytes of repeating letters 'a' through 'w', matching the size named in ProbeType.
			for (int i = 0; i < payload.Length; i++) payload[i] = (byte)('a' + (i % 23));
			var sw = Stopwatch.StartNew();
			using (var ping = new Ping())
			{
				for (int i = 0; i < count; i++)
				{
					if (cancelled()) break;
					if (stopGateway && pr.Role == "gateway") break;
					long target = (long)i * IntervalMs;
					while (sw.ElapsedMilliseconds < target)
					{
						if (cancelled()) return;
						// Sleeps between 1 and 20 ms, so cancellation is checked often while
						// waiting.
						Thread.Sleep((int)Math.Min(20, Math.Max(1, target - sw.ElapsedMilliseconds)));
					}
					int rtt = -1;
					try
					{
						// TTL 64 with the don't-fragment flag set.
						var reply = ping.Send(ip, TimeoutMs, payload, new PingOptions(64, true));
						if (reply.Status == IPStatus.Success) rtt = (int)reply.RoundtripTime;
					}
					catch { rtt = -1; }
					// Samples are appended under the probe's lock, the same lock used when the DNS
					// error is set.
					lock (pr) pr.Rtt.Add(rtt);
					tick();
				}
			}
		}

		static volatile bool stopGateway;

		/// <summary>
		/// Thresholds: loss under 1 %, p95 at most 10 ms above the median, jitter at most 3 ms.
		/// Example: median 12, p95 20, jitter 2, no loss is stable. Values between these limits and
		/// Jumpy's (e.g. jitter 4 ms) are neither stable nor jumpy.
		/// </summary>
		public static bool Stable(Probe p)
		{
			return p != null && p.Error == null && p.Sent > 0
				&& p.LossPct < 1.0
				&& !double.IsNaN(p.P95) && (p.P95 - p.Median) <= 10.0
				&& p.Jitter <= 3.0;
		}

		public static bool Jumpy(Probe p)
		{
			if (p == null || p.Error != null || p.Sent == 0) return false;
			return p.LossPct >= 2.0
				|| (!double.IsNaN(p.P95) && (p.P95 - p.Median) >= 20.0)
				|| p.Jitter >= 5.0;
		}

		public class Finding
		{
			public string Level;
			public string Title;
			public string Text;
			public Finding(string level, string title, string text) { Level = level; Title = title; Text = text; }
		}

		/// <summary>
		/// Findings are added in a fixed order. Total external loss with a responsive gateway
		/// points past the local network. The "good" or "info" finding appears only when nothing
		/// was added earlier, and a cancelled run gets its note inserted first.
		/// </summary>
		public static List<Finding> Interpret(NetRun run)
		{
			var f = new List<Finding>();
			var gw = run.Gateway;
			var ext = run.External;

			if (run.Offline)
			{
				f.Add(new Finding("bad", "Нет подключения к сети",
					"Сетевой тест не выполнен: Windows не видит активного подключения. Локальные функции EvraBex работают."));
				return f;
			}
			if (ext != null && ext.Error != null) f.Add(new Finding("bad", "Внешняя цель недоступна", ext.Error + "."));
			if (gw != null && gw.Error != null) f.Add(new Finding("warn", "Шлюз не проверен", gw.Error + "."));

			// Down means every sent request went unanswered. Probes with an Error are excluded
			// because they never sent.
			bool extDown = ext != null && ext.Error == null && ext.Sent > 0 && ext.Lost == ext.Sent;
			bool gwDown = gw != null && gw.Error == null && gw.Sent > 0 && gw.Lost == gw.Sent;

			if (extDown && gw != null && gw.Error == null && !gwDown) f.Add(new Finding("bad", "Внешняя цель не ответила ни на один запрос",
				"Шлюз отвечает, значит локальная сеть работает. Нет выхода в интернет, либо цель " + ext.Address + " не отвечает на ICMP. Попробуйте другую цель."));
			else if (extDown) f.Add(new Finding("bad", "Ни одного ответа от " + ext.Address,
				"Все " + ext.Sent + " запросов остались без ответа за " + TimeoutMs + " мс."));

			if (gwDown) f.Add(new Finding("warn", "Шлюз не отвечает на ICMP",
				"Некоторые роутеры не отвечают на пинг. Сравнить локальный участок по этому тесту нельзя."));

			if (!extDown && Stable(gw) && Jumpy(ext))
				f.Add(new Finding("warn", "Скачки за пределами локального участка",
					"До шлюза задержка ровная, а до " + ext.Address + " скачет. Скачки видны за пределами локального участка; по этому тесту их точную причину определить нельзя."));

			if (!gwDown && gw != null && gw.Error == null && Jumpy(gw))
				f.Add(new Finding("warn", "Нестабильно уже до роутера",
					"Скачки или потери есть на участке ПК → шлюз (Wi-Fi, кабель, роутер). Если это Wi-Fi, попробуйте кабель или ближе к роутеру и повторите тест."));

			if (!double.IsNaN(run.ThroughputMbps) && run.ThroughputMbps >= HighLoadMbps)
				f.Add(new Finding("warn", "Соединение загружено",
					"Во время теста через адаптер шло " + Store.F(run.ThroughputMbps, 1) + " Мбит/с. Проверьте активные загрузки (Steam, браузер, торренты, обновления) и повторите тест после паузы."));

			if (f.Count == 0 && Stable(ext))
				f.Add(new Finding("good", "Соединение стабильно по этому тесту", "Потерь нет, разброс задержки небольшой."));
			else if (f.Count == 0) f.Add(new Finding("info", "Заметных проблем не найдено", "Отдельные отклонения есть, но они не выходят за пороги EvraBex."));

			if (run.Cancelled)
				f.Insert(0, new Finding("info", "Тест остановлен", "Показаны результаты до отмены: " + (ext != null ? ext.Sent : 0) + " запросов."));
			return f;
		}

		/// <summary>
		/// Returns null when the two runs are comparable, otherwise the reason. Example: 40 and 50
		/// requests give a ratio of 1.25, which is allowed; 40 and 51 give 1.275, which is
		/// rejected.
		/// </summary>
		public static string CanCompare(NetRun a, NetRun b)
		{
			if (a == null || b == null) return "Выберите два теста.";
			var ea = a.External;
			var eb = b.External;
			if (ea == null || eb == null) return "В одном из тестов нет внешней цели.";
			if (ea.Address != eb.Address) return "Разные цели: " + ea.Address + " и " + eb.Address + ". Сравниваются только тесты до одной цели.";
			if (ea.Type != eb.Type || ea.IntervalMs != eb.IntervalMs || ea.TimeoutMs != eb.TimeoutMs) return "Разный тип проб — сравнение было бы некорректным.";
			if (ea.Sent < 5 || eb.Sent < 5) return "В одном из тестов меньше 5 запросов.";
			double ratio = (double)Math.Max(ea.Sent, eb.Sent) / Math.Min(ea.Sent, eb.Sent);
			if (ratio > 1.25) return "Длительность несопоставима: " + ea.Sent + " и " + eb.Sent + " запросов (допустимо до ±25 %).";
			if (a.Offline || b.Offline) return "Один из тестов выполнен без сети.";
			return null;
		}

		public class Delta
		{
			public string Metric;
			public string Unit;
			public double A, B;
			public string Verdict;
		}

		/// <summary>
		/// Lower values count as better. The threshold is the larger of the absolute and relative
		/// limits. Example: median 20 vs 24 with relTh 0.10 gives max(2, 2.4) = 2.4; the difference
		/// of 4 exceeds it and b is larger, so the verdict is "worse".
		/// </summary>
		static Delta D(string m, string unit, double a, double b, double absTh, double relTh)
		{
			var x = new Delta { Metric = m, Unit = unit, A = a, B = b };
			if (double.IsNaN(a) || double.IsNaN(b)) { x.Verdict = "n/a"; return x; }
			double th = Math.Max(absTh, relTh * Math.Max(Math.Abs(a), Math.Abs(b)));
			x.Verdict = Math.Abs(b - a) < th ? "same" : (b < a ? "better" : "worse");
			return x;
		}

		public static List<Delta> Compare(NetRun a, NetRun b)
		{
			var ea = a.External;
			var eb = b.External;
			var res = new List<Delta>
			{
				D("Медиана RTT", "мс", ea.Median, eb.Median, 2, 0.10),
				D("p95 RTT", "мс", ea.P95, eb.P95, 5, 0.20),
				D("Джиттер", "мс", ea.Jitter, eb.Jitter, 2, 0.30)
			};
			var loss = new Delta { Metric = "Без ответа", Unit = "%", A = ea.LossPct, B = eb.LossPct };
			// Loss changes only when the difference is at least 1 percentage point and at least 2
			// lost requests, so one dropped reply in a short run counts as "same".
			loss.Verdict = Math.Abs(eb.LossPct - ea.LossPct) >= 1.0 && Math.Abs(ea.Lost - eb.Lost) >= 2
				? (eb.LossPct < ea.LossPct ? "better" : "worse") : "same";
			res.Add(loss);
			return res;
		}

		public static readonly TargetDef[] Presets = new[]
		{
			new TargetDef("1.1.1.1", "Тестовый хост · Cloudflare DNS"),
			new TargetDef("8.8.8.8", "Тестовый хост · Google DNS"),
			new TargetDef("9.9.9.9", "Тестовый хост · Quad9 DNS")
		};

		/// <summary>
		/// Any mix of better and worse verdicts is reported as mixed; "n/a" verdicts are ignored.
		/// </summary>
		public static string Summary(List<Delta> d)
		{
			int better = d.Count(x => x.Verdict == "better"), worse = d.Count(x => x.Verdict == "worse");
			if (better == 0 && worse == 0) return "Заметной разницы нет";
			if (worse == 0) return "Стало лучше";
			if (better == 0) return "Стало хуже";
			return "Смешанный результат";
		}
	}
}
