using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace EvraBex
{
    // Reversible changes.  Every value is read before it is written and a backup entry is
    // kept; Restore puts the value back and only touches the entry it added.
    static class Journal
    {
        public static List<Tweak> All { get { return Catalog.All; } }
        public static List<Tweak> Extra = new List<Tweak>(); // tweaks registered outside the catalog
        public static Tweak Find(string id)
        {
            // "selftest" is answered outside the catalog, with a new TestTweak on every call.
            if (id == "selftest") return new TestTweak();
            // Catalog entries are searched before Extra, so the catalog wins if an Id appears in
            // both.
            return All.Concat(Extra).FirstOrDefault(t => t.Id == id);
        }

        static string File_ { get { return Store.P("changes.tsv"); } }
        // The parsed journal is cached for at most 3 s and never trusted across a change
        // made in this session.
        static List<JournalEntry> cached;
        static int cachedVer = -1;
        static DateTime cachedAt;
        static readonly object jlock = new object();
        static readonly List<JournalEntry> demoList = new List<JournalEntry>();
        static readonly object writeLock = new object();
        // Bumped by anything that rewrites the journal, so a cache entry taken a moment
        // earlier can never outlive the write that made it stale.
        public static int Version;

        // Demo mode: the real catalog, read-only system, writes landing in memory.
        public static bool Demo;

        public static List<JournalEntry> Load(bool strict = false)
        {
            // Demo mode never reads the file; callers get a copy, so they cannot alter demoList
            // through it.
            if (Demo) lock (demoList) return new List<JournalEntry>(demoList);
            lock (jlock)
            {
                // Reload when the cache is empty, a Save has bumped Version since it was filled,
                // or it is more than 3 s old.
                if (cached == null || cachedVer != Version || (DateTime.Now - cachedAt).TotalSeconds > 3)
                {
                    // A file that can't be read is not cached: readers see an empty journal, while
                    // Apply, Restore and RestoreAll (strict) fail rather than save over its entries.
                    var read = LoadFile();
                    if (read == null && strict) throw new IOException("журнал изменений не прочитан");
                    if (read == null) return new List<JournalEntry>();
                    cached = read;
                    cachedVer = Version;
                    cachedAt = DateTime.Now;
                }
                // A copy is returned because Apply and Restore edit the list before saving it, and
                // the cache must keep the saved state.
                return new List<JournalEntry>(cached);
            }
        }
        static List<JournalEntry> LoadFile()
        {
            var list = new List<JournalEntry>();
            try
            {
                if (System.IO.File.Exists(File_))
                    foreach (var line in System.IO.File.ReadAllLines(File_, System.Text.Encoding.UTF8))
                    {
                        var c = line.Split('\t');
                        // A line with fewer than five tab-separated fields is skipped. A time that
                        // can't be parsed is left empty, so the entry and its original value stay.
                        if (c.Length < 5) continue;
                        DateTime time;
                        DateTime.TryParse(c[3], Store.Inv, System.Globalization.DateTimeStyles.None, out time);
                        list.Add(new JournalEntry { Id = c[0], Original = c[1], Applied = c[2],
                            Time = time, Title = c[4] });
                    }
            }
            // A read that fails gives null, not a partial list.
            catch { return null; }
            return list;
        }
        static void Save(List<JournalEntry> list)
        {
            var sb = new StringBuilder();
            foreach (var e in list)
                sb.Append(e.Id).Append('\t').Append(e.Original).Append('\t').Append(e.Applied)
                  .Append('\t').Append(e.Time.ToString("o", Store.Inv)).Append('\t')
                  .Append(Store.Esc(e.Title)).Append("\r\n");
            // Bump and write under jlock, so a racing Load cannot cache the old file under the
            // new Version.
            lock (jlock) { Version++; Store.WriteAtomic(File_, sb.ToString()); }
        }

        public static bool IsApplied(string id)
        {
            if (Demo) lock (demoList) return demoList.Any(e => e.Id == id);
            return Load().Any(e => e.Id == id);
        }
        // Serialised so that two concurrent applies cannot both load the same journal
        // and have the later Save drop the entry the other had just added.
        public static string Apply(Tweak t)
        {
            lock (writeLock) return ApplyLocked(t);
        }
        static string ApplyLocked(Tweak t)
        {
            // One journal entry per Id. A second Apply would overwrite nothing and would record
            // the applied value as the original.
            if (IsApplied(t.Id)) return "уже применено EvraBex";
            if (t.Unavailable != null) return t.Unavailable;
            if (Demo)
            {
                System.Threading.Thread.Sleep(90);
                lock (demoList) demoList.Add(new JournalEntry { Id = t.Id, Original = "", Applied = t.Target ?? "", Time = DateTime.Now, Title = t.Title });
                Version++;
                return null;
            }
            if (t.NeedsAdmin && !FrameCapture.Elevated()) return "нужны права администратора";

            // The value before the change becomes Original. If it cannot be read, nothing is
            // journaled or written.
            string before = t.Read();
            if (before == null) return "не удалось прочитать текущее значение";
            string target = t.Target;
            if (t.AlreadyDone(before)) return "уже включено";

            // The entry is saved before the write, so if the process dies mid-write the original
            // value is still on disk for Restore.
            var j = Load(true);
            j.Add(new JournalEntry { Id = t.Id, Original = before, Applied = target, Time = DateTime.Now, Title = t.Title });
            Save(j);
            try { t.Write(target); }
            catch (Exception ex)
            {
                // The write failed, so the entry just added is removed again.
                j.RemoveAll(x => x.Id == t.Id); Save(j);
                return "Windows не дала изменить: " + ex.Message;
            }
            // A write that does not throw can still be ignored; the value read back must equal
            // Target exactly.
            if (t.Read() != target)
            {
                // If the old value can't be put back either, the entry holding it stays.
                try { t.Write(before); } catch { return "значение не применилось"; }
                j.RemoveAll(x => x.Id == t.Id); Save(j);
                return "значение не применилось";
            }
            return null;
        }

        // Restore one tweak.  If the value has been changed by someone/something else since
        // (by the user, Windows Update, a game, ...) leave it alone rather than clobber it.
        public class Result { public string Id, Title, Outcome; public bool Restored, SkippedUserChange; }
        public static Result Restore(string id)
        {
            lock (writeLock) return RestoreLocked(id);
        }
        static Result RestoreLocked(string id)
        {
            var j = Load(true);
            var e = j.FirstOrDefault(x => x.Id == id);
            var r = new Result { Id = id, Title = e == null ? id : e.Title };
            if (e == null) { r.Outcome = "нечего восстанавливать"; return r; }

            if (Demo)
            {
                System.Threading.Thread.Sleep(60);
                lock (demoList) demoList.RemoveAll(x => x.Id == id);
                Version++;
                r.Restored = true; r.Outcome = "восстановлено";
                return r;
            }
            var t = Find(id);
            string cur = t == null ? null : t.Read();
            // Transient object was closed after we set it.  There is nothing to unset and
            // nothing to clobber — drop the record instead of reporting a user change.
            if (t != null && cur == null && t.Transient)
            {
                j.RemoveAll(x => x.Id == id); Save(j);
                r.Restored = true; r.Outcome = "объект изменения уже закрыт — возвращать нечего";
                return r;
            }
            // The entry is kept so a later Restore can retry once the value is readable.
            if (t == null || cur == null) { r.Outcome = "не удалось прочитать значение — запись оставлена"; return r; }
            if (t.NeedsAdmin && !FrameCapture.Elevated()) { r.Outcome = "нужны права администратора — запись оставлена"; return r; }
            // The value differs from what was applied, so it is not written. The record is still
            // dropped below, so this entry will not be offered again.
            if (cur != e.Applied)
            {
                r.SkippedUserChange = true;
                r.Outcome = "значение изменено после EvraBex (" + t.Describe(cur) + ") — не трогаем";
            }
            else
            {
                try { t.Write(e.Original); }
                catch (Exception ex) { r.Outcome = "ошибка восстановления: " + ex.Message; return r; }
                // Success is judged by reading back. On mismatch the entry stays for another
                // attempt.
                r.Restored = t.Read() == e.Original;
                r.Outcome = r.Restored ? "восстановлено: " + t.Describe(e.Original) : "Windows не приняла исходное значение";
                if (!r.Restored) return r;
            }
            j.RemoveAll(x => x.Id == id); Save(j);
            return r;
        }
        public static List<Result> RestoreAll()
        {
            // Newest entries are restored first, undoing changes in reverse order. Each Restore
            // takes writeLock separately.
            return Load(true).AsEnumerable().Reverse().Select(e => Restore(e.Id)).ToList();
        }

        // The crash-recovery lock holds our pid and start time; if it is still there at the
        // next start, the previous session did not end cleanly.
        static string LockFile { get { return Store.P("session.lock"); } }
        public static void BeginSession()
        {
            // Checked before the new lock is written, since a file left by the last run means
            // EndSession never ran.
            PreviousSessionCrashed = System.IO.File.Exists(LockFile);
            try { System.IO.File.WriteAllText(LockFile, Process.GetCurrentProcess().Id + " " + DateTime.Now.ToString("o")); }
            catch { }
        }
        public static void EndSession()
        {
            try { System.IO.File.Delete(LockFile); } catch { }
        }
        public static bool PreviousSessionCrashed;
    }
}
