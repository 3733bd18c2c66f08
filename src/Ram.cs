/*
 * Frees physical memory without stopping anything. It trims the working set of every process it
 * may touch and, when elevated, asks the kernel to flush the modified page list and purge the
 * standby list. Status wraps GlobalMemoryStatusEx and is read before and after, so the freed
 * figure is the change in available memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace EvraBex
{
    /// Очистка памяти: отдать лишнее активных процессов + сбросить кэш страниц standby-списка.
    /// Ничего не останавливаем и не закрываем.
    static class Ram
    {
        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MemStatus m);
        [DllImport("psapi.dll")] static extern bool EmptyWorkingSet(IntPtr h);
        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("ntdll.dll")] static extern int NtSetSystemInformation(int infoClass, ref int info, int length);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LookupPrivilegeValue(string system, string name, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokPriv priv, int len, IntPtr prev, IntPtr retLen);

        [StructLayout(LayoutKind.Sequential)]
        class MemStatus
        {
            /// <summary>
            /// Must hold the structure size before the call, or GlobalMemoryStatusEx fails.
            /// </summary>
            public uint Length = 64; // sizeof(MEMORYSTATUSEX)
            public uint Load; // загрузка, %
            public ulong Total, Avail, TotalPage, AvailPage, TotalVirt, AvailVirt, AvailExt;
        }
        /// <summary>
        /// Pack = 1 keeps the 4 + 8 + 4 byte layout with no padding before the 8-byte Luid,
        /// matching a one-entry privilege list.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct TokPriv { public int Count; public long Luid; public int Attr; }

        /// Системные процессы и себя не трогаем
        public static readonly string[] Protected =
            { "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
              "dwm", "audiodg", "fontdrvhost", "memory compression", "secure system", "evrabex", "evrabex", "evrabex.dev" };

        /// Диагностика загруженности памяти (ОЗУ):
        /// total — объём RAM; avail — свободно сейчас; load — загрузка 0..100 %;
        /// Возвращает false, если статус не получен (поля нулевые).
        public static bool Status(out ulong total, out ulong avail, out uint load)
        {
            var m = new MemStatus();
            bool ok = false; try { ok = GlobalMemoryStatusEx(m); } catch { }
            total = ok ? m.Total : 0;
            avail = ok ? m.Avail : 0;
            load = ok ? m.Load : 0;
            return ok;
        }

        /// <summary>
        /// Best effort with every failure silent; whether the privilege took effect shows only in
        /// the later NtSetSystemInformation status.
        /// </summary>
        static void EnablePrivilege(string name)
        {
            try
            {
                IntPtr tok;
                if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x28 /*ADJUST|QUERY*/, out tok)) return;
                long luid;
                if (LookupPrivilegeValue(null, name, out luid))
                {
                    var tp = new TokPriv { Count = 1, Luid = luid, Attr = 2 /*SE_PRIVILEGE_ENABLED*/ };
                    AdjustTokenPrivileges(tok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                }
                CloseHandle(tok);
            }
            catch { }
        }

        public class Result { public long FreedBytes; public int Trimmed; public bool Standby; public string Note; }

        /// keep — дополнительные имена процессов, которые не трогаем
        public static Result Clean(ICollection<string> keep)
        {
            var res = new Result();
            ulong t, avail0, avail1; uint load;
            // Baseline of available memory, compared after the cleanup.
            Status(out t, out avail0, out load);

            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            using (p)
                try
                {
                    string nm = p.ProcessName.ToLowerInvariant();
                    // Skips this process, pids up to 4, protected names and the caller's keep
                    // list; names are lower-cased first, so keep must hold lower-case names.
                    if (p.Id == self || p.Id <= 4 || Protected.Contains(nm) ||
                        keep.Contains(nm)) continue;
                    // Asks only for quota and query rights, which EmptyWorkingSet needs; processes
                    // that refuse them are skipped.
                    IntPtr h = OpenProcess(0x0100 /*SET_QUOTA*/ | 0x0400 /*QUERY_INFO*/, false, p.Id);
                    if (h == IntPtr.Zero) continue;
                    if (EmptyWorkingSet(h)) res.Trimmed++;
                    CloseHandle(h);
                }
                catch { }

            if (FrameCapture.Elevated())
            {
                EnablePrivilege("SeProfileSingleProcessPrivilege");
                EnablePrivilege("SeIncreaseQuotaPrivilege");
                int cmd = 3; // MemoryFlushModifiedList
                NtSetSystemInformation(80, ref cmd, 4);
                cmd = 4; // MemoryPurgeStandbyList
                // Standby is true only when the purge call returns status 0.
                res.Standby = NtSetSystemInformation(80, ref cmd, 4) == 0;
            }

            // Short pause so the memory counters settle before the second reading.
            System.Threading.Thread.Sleep(400);
            ulong t1; Status(out t1, out avail1, out load);
            // Signed difference, so the result is negative if other programs allocated in between;
            // 3.0 GB available before and 3.5 GB after gives about 0.5 GB.
            res.FreedBytes = (long)avail1 - (long)avail0;
            return res;
        }
    }
}
