/*
 * Describes one action: its texts, admin and background flags, button label, preview and run
 * callbacks.
 */
using System;

namespace EvraBex {
    class QuickAction {
        public string Id, Section, Title, Desc, Confirm;
        public bool NeedsAdmin;
        public bool Background;
        public string Button = "Выполнить";
        public Func<string> Preview;
        public Func<string> Run;
    }
}
