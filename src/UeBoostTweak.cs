/*
 * Turns a marked block of engine settings on or off in the user Engine.ini of each game found
 * under the local application data folder, or under RootOverride when it is set. Games finds each
 * game folder whose Saved\Config profile holds a GameUserSettings.ini and returns its display name
 * and Engine.ini path. Read, Target and Write all encode state as one "on" or "∅" token per found
 * game, joined by "|" in the order Games returns. Write matches tokens to files by position in a
 * fresh Games() call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EvraBex
{
    class UeBoostTweak : Tweak
    {
        /// <summary>
        /// Has and Write detect the block by this line as a substring, so any file that already
        /// contains it counts as enabled.
        /// </summary>
        const string Begin = "; >>> EvraBex: Unreal Engine accelerator";
        const string End = "; <<< EvraBex";
        public UeBoostTweak()
        {
            Id = "fps.unreal"; Section = "fps"; Experimental = true; Tag = "бета";
            Title = "Ускоритель Unreal Engine";
            Desc = "Меньше фризов и выше FPS в играх на Unreal Engine 4 и 5";
            Warn = "Перед включением запустите игру хотя бы раз";
            Note = "со следующего запуска игры";
        }

        // Installed games that use Unreal Engine, as { friendly name, engine.ini next to their settings }.
        public static List<Tuple<string, string>> Games()
        {
            var r = new List<Tuple<string, string>>();
            string root = RootOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            try
            {
                foreach (string d in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(d);
                    // Folder names are lowercased before the lookup because every Skip entry is
                    // lowercase.
                    if (Array.IndexOf(Skip, name.ToLowerInvariant()) >= 0) continue;
                    string cfg = Path.Combine(d, @"Saved\Config");
                    if (!Directory.Exists(cfg)) continue;
                    // Profile folders are tried in this order, and the break after the first match
                    // gives each game at most one entry.
                    foreach (string p in new[] { "WindowsClient", "Windows", "WindowsNoEditor" })
                    {
                        string pd = Path.Combine(cfg, p);
                        if (!File.Exists(Path.Combine(pd, "GameUserSettings.ini"))) continue;
                        string friendly;
                        if (!Names.TryGetValue(name, out friendly)) friendly = name;
                        r.Add(Tuple.Create(friendly, Path.Combine(pd, "Engine.ini")));
                        break;
                    }
                }
            }
            catch { }
            // If listing the folders throws, the games collected up to that point are still
            // returned.
            return r;
        }
        static bool Has(string file)
        {
            try { return File.Exists(file) && File.ReadAllText(file).Contains(Begin); }
            catch { return false; }
        }
        public override string Read()
        {
            var g = Games();
            if (g.Count == 0) return null;
            var states = new List<string>();
            // Example: with three games where only the second has the block, this gives "∅|on|∅".
            foreach (var x in g) states.Add(Has(x.Item2) ? "on" : "∅");
            return string.Join("|", states.ToArray());
        }
        public override string Target
        {
            get
            {
                var g = Games();
                if (g.Count == 0) return null;
                var states = new List<string>();
                foreach (var x in g) states.Add("on");
                return string.Join("|", states.ToArray());
            }
        }
        /// <summary>
        /// True only for a mix, as in "on|∅"; an all-"on" or all-"∅" value is not partial.
        /// </summary>
        public override bool Partial(string cur) { return cur != null && cur.Contains("on") && cur.Contains("∅"); }

        public override void Write(string value)
        {
            var g = Games();
            string[] states = value.Split('|');
            // The loop stops at whichever is shorter, so games beyond the token count are left
            // untouched.
            for (int i = 0; i < g.Count && i < states.Length; i++)
            {
                string file = g[i].Item2;
                bool want = states[i] == "on";
                string text = File.Exists(file) ? File.ReadAllText(file) : "";
                bool have = text.Contains(Begin);
                if (want == have) continue; // no touch if unchanged
                // The attributes are saved here so that a read-only flag, cleared for the write,
                // can be set again afterwards.
                FileAttributes fa = File.Exists(file) ? File.GetAttributes(file) : FileAttributes.Normal;
                if (File.Exists(file) && (fa & FileAttributes.ReadOnly) != 0) File.SetAttributes(file, fa & ~FileAttributes.ReadOnly);

                if (want)
                {
                    // The block is appended after the trimmed existing text, separated by a blank
                    // line unless the file was empty.
                    var sb = new StringBuilder(text.TrimEnd());
                    if (sb.Length > 0) sb.Append("\r\n\r\n");
                    sb.Append(Begin).Append("\r\n").Append(string.Join("\r\n", Lines)).Append("\r\n").Append(End).Append("\r\n");
                    File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false)); // UTF8 without BOM
                }
                else
                {
                    int a = text.IndexOf(Begin);
                    // End is searched for from Begin onward, so an End line earlier in the file is
                    // ignored, and nothing is removed unless both markers are found in order.
                    int b = text.IndexOf(End, Math.Max(0, a));
                    // The text before and after the block is joined with one line break, and the
                    // whole result is trimmed.
                    if (a >= 0 && b > a) text = (text.Substring(0, a).TrimEnd() + "\r\n" + text.Substring(b + End.Length).TrimStart()).Trim();
                    // After trimming, empty text means the file held only the block, so the file
                    // is deleted instead of written.
                    if (text.Length == 0) File.Delete(file); // nothing but our block was in it — remove the file
                    else File.WriteAllText(file, text + "\r\n", new UTF8Encoding(false));
                }
                if (File.Exists(file) && (fa & FileAttributes.ReadOnly) != 0) File.SetAttributes(file, fa);
            }
        }

        public override string Describe(string value)
        {
            if (value == null) return "игры на Unreal Engine не найдены";
            var g = Games();
            string[] states = value.Split('|');
            int on = 0; foreach (var s in states) if (s == "on") on++;
            if (on == 0) return "выключен";
            // Example: "on|on|∅" gives "включён в 2 из 3"; when every token is on, the names come
            // from the current Games list, not from the value.
            return on == states.Length ? "включён: " + string.Join(", ", g.ConvertAll(x => x.Item1).ToArray()) : "включён в " + on + " из " + states.Length;
        }
        public override string Unavailable
        {
            get
            {
                // With no games found this is non-null, and Journal's Apply returns it before
                // reading anything.
                if (Games().Count > 0) return null;
                return "Запустите игру на Unreal Engine хотя бы раз — EvraBex найдёт её настройки";
            }
        }
        public static string DetailText()
        {
            var g = Games();
            // Skip(1) leaves the section header out of the listed settings.
            return "В пользовательский Engine.ini каждой найденной игры на Unreal Engine (" + (g.Count == 0 ? "пока ни одной" : string.Join(", ", g.ConvertAll(x => x.Item1).ToArray())) + ") добавляется помеченный блок [SystemSettings]: " + string.Join(", ", Lines.Skip(1).ToArray()) + ". Откат удаляет только этот блок (и сам файл, если его создал EvraBex). VALORANT не трогается.";
        }

        static readonly string[] Lines = new string[] { "[SystemSettings]", "r.CreateShadersOnLoad=1", "r.ShaderPipelineCache.Enabled=1", "r.ShaderPipelineCache.StartupMode=1", "r.Streaming.LimitPoolSizeToVRAM=1", "r.GTSyncType=1", "r.OneFrameThreadLag=1", "r.MotionBlurQuality=0", "r.DefaultFeature.MotionBlur=0", "r.SceneColorFringeQuality=0" };
        static readonly string[] Skip = new string[] { "valorant", "epicgameslauncher", "crashreportclient", "unrealengine", "unrealenginelauncher", "unrealversionselector" };
        /// <summary>
        /// Case-insensitive map from folder name to display name; a folder with no entry keeps its
        /// own name.
        /// </summary>
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "FortniteGame", "Fortnite" }, { "Discovery", "THE FINALS" }, { "ShooterGame", "Shooter" },
            { "Marvel", "Marvel Rivals" }, { "PUBG", "PUBG" }, { "TslGame", "PUBG" }
        };
        public static string RootOverride; // scans this folder instead of LocalAppData when set
    }
}
