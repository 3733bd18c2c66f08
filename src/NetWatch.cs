/*
 * Collects per-process IPv4 destination metadata from a real-time ETW session. Start creates the
 * session, enables one provider and opens a consumer whose callback is OnEvent, then runs
 * ProcessTrace on a background thread until the trace closes. OnEvent reads PID, byte count,
 * remote address and port from each event and aggregates them in byPid under sync. Watch sets the
 * target PIDs, and OnNew fires on a watched PID's first public destination. Addresses are stored
 * as big-endian uint values, the form IpText and IsPublic expect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net;

namespace EvraBex
{
	/// <summary>
	/// Метаданные TCP/UDP IPv4 без перехвата трафика и без стороннего кода.
	/// </summary>
	internal static class NetWatch
	{
		private static readonly Guid Provider = new Guid("7DD42A49-5329-4832-8DFD-43D979153A88");
		private const string SessionName = "EvraBex NetWatch";
		private static readonly object sync = new object();
		/// <summary>
		/// PID → remote address → aggregate. Entries are keyed by address only, so different ports
		/// to one address share an entry that keeps the first port seen.
		/// </summary>
		private static readonly Dictionary<int, Dictionary<uint, Dest>> byPid = new Dictionary<int, Dictionary<uint, Dest>>();
		/// <summary>
		/// Replaced as a whole set under sync rather than modified in place.
		/// </summary>
		private static HashSet<int> watched = new HashSet<int>();

		private static Thread thread;
		private static ulong session, trace;
		/// <summary>
		/// Kept in a static field so the delegate behind the native function pointer is not
		/// collected while the trace runs.
		/// </summary>
		private static EventRecordCallback callback;
		public static volatile bool Running;
		public static string Error;
		/// <summary>
		/// Incremented with Interlocked from the trace thread.
		/// </summary>
		public static long Events;
		/// <summary>
		/// Invoked on the trace thread, outside the lock.
		/// </summary>
		public static Action<int, uint> OnNew;

		public class Dest
		{
			public uint Ip; public ushort Port; public bool Udp;
			public long Bytes; public int Packets;
			public DateTime First, Last;
		}

		public static void Watch(IEnumerable<int> pids)
		{
			lock (sync) watched = new HashSet<int>(pids);
		}

		public static List<Dest> Destinations(IEnumerable<int> pids)
		{
			var r = new List<Dest>();
			lock (sync)
			{
				foreach (int pid in pids)
				{
					Dictionary<uint, Dest> d;
					if (byPid.TryGetValue(pid, out d)) r.AddRange(d.Values);
				}
			}
			return r;
		}

		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		delegate void EventRecordCallback(IntPtr record);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern int StartTrace(out ulong handle, string name, IntPtr props);
		[DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
		static extern int ControlTrace(ulong handle, string name, IntPtr props, int code);
		[DllImport("advapi32.dll")]
		static extern int EnableTraceEx2(ulong handle, ref Guid provider, int control,
			byte level, ulong any, ulong all, int timeout, IntPtr param);
		[DllImport("advapi32.dll", EntryPoint = "OpenTraceW", SetLastError = true)]
		static extern ulong OpenTrace(IntPtr logfile);
		[DllImport("advapi32.dll")]
		static extern int ProcessTrace(ulong[] handles, int count, IntPtr start, IntPtr end);
		[DllImport("advapi32.dll")]
		static extern int CloseTrace(ulong handle);

		/// <summary>
		/// Returns true at once if already running. StopSession runs first, so a leftover session
		/// with the same name does not make StartTrace fail.
		/// </summary>
		public static bool Start()
		{
			if (Running) return true;
			Error = null;
			try
			{
				StopSession();
				// EVENT_TRACE_PROPERTIES(120) + имя (UTF-16, \0)
				int sz = 120 + 2 * (SessionName.Length + 1);
				IntPtr p = Marshal.AllocHGlobal(sz);
				try
				{
					Zero(p, sz);
					Marshal.WriteInt32(p, 0, sz);
					Marshal.WriteInt32(p, 40, 1);                 // Wnode.ClientContext = QPC
					Marshal.WriteInt32(p, 44, 0x00020000);        // Wnode.Flags = WNODE_FLAG_TRACED_GUID
					Marshal.WriteInt32(p, 48, 64);                // BufferSize KB
					Marshal.WriteInt32(p, 52, 4);                 // MinimumBuffers
					Marshal.WriteInt32(p, 56, 16);                // MaximumBuffers
					Marshal.WriteInt32(p, 64, 256);               // LogFileMode = EVENT_TRACE_REAL_TIME_MODE
					Marshal.WriteInt32(p, 68, 1);                 // FlushTimer sec
					Marshal.WriteInt32(p, 116, 120);              // LoggerNameOffset
					int rc = StartTrace(out session, SessionName, p);
					if (rc != 0) { Error = "StartTrace " + rc; return false; }
				}
				finally { Marshal.FreeHGlobal(p); }

				// уровень 4 = Informational
				Guid g = Provider;
				// If enabling fails, the session is stopped so none is left behind.
				int rc2 = EnableTraceEx2(session, ref g, 1, 4, 0x0000000000000010UL, 0, 0, IntPtr.Zero);
				if (rc2 != 0) { Error = "EnableTraceEx2 " + rc2; StopSession(); return false; }

				callback = OnEvent;
				// EVENT_TRACE_LOGFILE
				IntPtr lf = Marshal.AllocHGlobal(448);
				Zero(lf, 448);
				IntPtr nm = Marshal.StringToHGlobalUni(SessionName);
				Marshal.WriteIntPtr(lf, 8, nm);                                    // LoggerName
				Marshal.WriteInt32(lf, 28, 0x10000100);            // PROCESS_TRACE_MODE_EVENT_RECORD | REAL_TIME
				Marshal.WriteIntPtr(lf, 424, Marshal.GetFunctionPointerForDelegate(callback));  // EventRecordCallback
				trace = OpenTrace(lf);
				Marshal.FreeHGlobal(lf); Marshal.FreeHGlobal(nm);
				// OpenTrace reports failure as an all-ones or zero handle.
				if (trace == ulong.MaxValue || trace == 0) { Error = "OpenTrace " + Marshal.GetLastWin32Error(); StopSession(); return false; }

				Running = true;
				thread = new Thread(() =>
				{
					var ht = new ulong[] { trace };
					// Blocks until the trace is closed by Stop or the session ends, then clears
					// Running.
					ProcessTrace(ht, 1, IntPtr.Zero, IntPtr.Zero);
					Running = false;
				});
				thread.IsBackground = true;
				thread.Name = "NetWatch";
				thread.Start();
				return true;
			}
			catch (Exception e)
			{
				Error = e.Message;
				Running = false;
				return false;
			}
		}

		/// <summary>
		/// Closes the consumer first, then stops the session and discards all collected
		/// destinations. The processing thread is not joined.
		/// </summary>
		public static void Stop()
		{
			try { if (trace != 0) CloseTrace(trace); } catch {}
			trace = 0;
			StopSession();
			Running = false;
			lock (sync) byPid.Clear();
		}

		/// <summary>
		/// Stops the session by name with handle 0, so it also works when no handle from this
		/// process exists.
		/// </summary>
		static void StopSession()
		{
			int sz = 120 + 2 * (SessionName.Length + 1);
			IntPtr p = Marshal.AllocHGlobal(sz);
			try
			{
				Zero(p, sz);
				Marshal.WriteInt32(p, 0, sz);
				Marshal.WriteInt32(p, 116, 120);
				ControlTrace(0, SessionName, p, 1); // EVENT_TRACE_CONTROL_STOP
			}
			catch {}
			finally { Marshal.FreeHGlobal(p); }
			session = 0;
		}

		/// <summary>
		/// Handles only event ids 10, 12 and 42; id 42 marks the destination as UDP. At least 20
		/// bytes of user data are needed. Example: address bytes 192, 168, 1, 10 become 0xC0A8010A,
		/// and port bytes 0x01, 0xBB become 443.
		/// </summary>
		static void OnEvent(IntPtr rec)
		{
			try
			{
				// EVENT_RECORD: EventDescriptor.Id(40), UserDataLength(86), UserData(96)
				ushort id = (ushort)Marshal.ReadInt16(rec, 40);
				if (id != 10 && id != 12 && id != 42) return;
				Interlocked.Increment(ref Events);
				ushort ulen = (ushort)Marshal.ReadInt16(rec, 86);
				IntPtr data = Marshal.ReadIntPtr(rec, 96);
				if (ulen < 20 || data == IntPtr.Zero) return;
				// PID(0), size(4), daddr(8), dport(16), сетевой порядок байт
				int pid = Marshal.ReadInt32(data, 0);
				int payload = Marshal.ReadInt32(data, 4);
				uint addr = (uint)(Marshal.ReadByte(data, 8) << 24 | Marshal.ReadByte(data, 9) << 16
					| Marshal.ReadByte(data, 10) << 8 | Marshal.ReadByte(data, 11));
				ushort port = (ushort)(Marshal.ReadByte(data, 16) << 8 | Marshal.ReadByte(data, 17));
				bool fresh = false;
				lock (sync)
				{
					// Once more than 512 PIDs are tracked, new unwatched PIDs are dropped. Each
					// PID keeps at most about 4096 addresses.
					if (!watched.Contains(pid) && byPid.Count > 512) return; // защита от переполнения
					Dictionary<uint, Dest> d; if (!byPid.TryGetValue(pid, out d)) byPid[pid] = d = new Dictionary<uint, Dest>();
					Dest x;
					if (!d.TryGetValue(addr, out x))
					{
						if (d.Count > 4096) return;
						d[addr] = x = new Dest { Ip = addr, Port = port, Udp = id == 42, First = DateTime.Now };
						// первая новая цель целевого процесса — событие для авто-диагностики
						if (watched.Contains(pid)) fresh = true;
					}
					// A negative size adds nothing to Bytes but still counts as a packet.
					x.Bytes += Math.Max(0, payload); x.Packets++; x.Last = DateTime.Now;
					if (id == 42) x.Udp = true;
				}
				// Fired outside the lock, and only for a first destination that IsPublic accepts.
				if (fresh && OnNew != null && IsPublic(addr)) OnNew(pid, addr);
			}
			catch {}
		}

		public static bool IsPublic(uint ip)
		{
			// Splits the big-endian value back into its four address bytes.
			return Relay.IsPublic(new IPAddress(new byte[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip }));
		}

		public static string IpText(uint ip)
		{
			return (ip >> 24) + "." + ((ip >> 16) & 0xFF) + "." + ((ip >> 8) & 0xFF) + "." + (ip & 0xFF);
		}

		/// <summary>Экземпляры процесса с именем exe, чей MainModule равен exe или недоступен.</summary>
		public static List<int> Pids(string exe)
		{
			// Matches processes by file name without extension. A process is kept when its
			// MainModule cannot be read, equals exe ignoring case, or when exe itself does not
			// exist.
			var r = new List<int>();
			if (string.IsNullOrEmpty(exe)) return r;
			string name = Path.GetFileNameWithoutExtension(exe);
			foreach (var p in Process.GetProcessesByName(name))
				using (p) try
				{
					string f = null; try { f = p.MainModule.FileName; } catch {}
					if (f == null || string.Equals(f, exe, StringComparison.OrdinalIgnoreCase) || !File.Exists(exe)) r.Add(p.Id);
				}
				catch {}
			return r;
		}

		/// <summary>
		/// Clears the buffer one byte at a time, since AllocHGlobal memory is not zeroed.
		/// </summary>
		static void Zero(IntPtr p, int n) { for (int i = 0; i < n; i++) Marshal.WriteByte(p, i, 0); }
	}
}
