using System;
using Microsoft.Win32;

namespace EvraBex
{
    /// <summary>
    /// One reversible change to Windows. Read gives the current state as text in the same form as
    /// Target and the journal's values; null means the state is unknown.
    /// </summary>
    abstract class Tweak
    {
        public string Id, Section, Title, Desc, Detail, Warn, Note, Tag;
        public bool NeedsAdmin, Experimental, Security;

        public abstract string Read();
        public abstract string Target { get; }
        public abstract void Write(string value);
        public virtual string Describe(string value) { return value ?? "неизвестно"; }
        public virtual bool AlreadyDone(string cur) { return cur != null && cur == Target; }
        public virtual bool Partial(string cur) { return false; }
        public virtual string Unavailable { get { return null; } }
        public virtual bool Transient { get { return false; } }

        /// <summary>
        /// Applies the tweak through the journal: true when it was changed, false when there was
        /// nothing to do, an exception with the journal's reason otherwise.
        /// </summary>
        public bool Apply()
        {
            var e = Journal.Apply(this);
            if (e == null) return true;
            if (e == "уже включено" || e == "уже применено EvraBex") return false;
            throw new Exception(e);
        }
    }

    /// <summary>
    /// Self-test of the apply → journal → restore path: a harmless value under HKCU\Software\EvraBex.
    /// </summary>
    class TestTweak : RegTweak
    {
        public TestTweak() : base("selftest", "system", "Проверка журнала",
            "Пробное изменение без влияния на систему: записывается и возвращается через журнал.")
        {
            Add(Registry.CurrentUser, @"Software\EvraBex", "SelfTest", "1", RegistryValueKind.String);
        }
    }

    class RegEntry
    {
        public RegistryKey Hive;
        public string Key, Name, Value, DeleteKeyWhenAbsent;
        public RegistryValueKind Kind;
    }

    class JournalEntry
    {
        public string Id, Original, Applied, Title;
        public DateTime Time;
    }
}
