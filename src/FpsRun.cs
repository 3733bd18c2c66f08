/*
 * Keeps frame-timing results as tab-separated lines in fps.tsv, one run per line. Serialize writes
 * twelve fields in a fixed order that Parse reads back by index. LoadAll reads every line and
 * skips any line it cannot parse, and Append adds one line without rewriting the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace EvraBex
{
    /// <summary>Результат одного замера кадров: средний FPS, 95-й процентиль времени кадра
    /// и 1% low. Хранится строкой в fps.tsv.</summary>
    internal class FpsRun
    {
        public string Id, GameId, GameName, Label, Source, Column;
        public DateTime Time;
        public int Seconds, Frames;
        public double AvgFps, P95Ms, Low1Fps;

        public string Serialize()
        {
            // The time uses the round-trip "o" format so Parse can restore it with RoundtripKind.
            // The averages are formatted with 2 decimals and P95Ms with 3, through Store.F.
            return string.Join("\t", new[] { Id, Time.ToString("o", Store.Inv), Store.Esc(GameId), Store.Esc(GameName),
                Store.Esc(Label), Seconds.ToString(), Frames.ToString(), Store.F(AvgFps, 2), Store.F(P95Ms, 3), Store.F(Low1Fps, 2), Store.Esc(Source), Store.Esc(Column) });
        }
        public static FpsRun Parse(string l)
        {
            // A line with fewer than twelve fields returns null. Malformed numbers or times throw,
            // and LoadAll catches those line by line.
            var p = l.Split('\t'); if (p.Length < 12) return null;
            return new FpsRun
            {
                Id = p[0], Time = DateTime.Parse(p[1], Store.Inv, DateTimeStyles.RoundtripKind), GameId = p[2], GameName = p[3], Label = p[4],
                Seconds = int.Parse(p[5]), Frames = int.Parse(p[6]), AvgFps = double.Parse(p[7], Store.Inv),
                P95Ms = double.Parse(p[8], Store.Inv), Low1Fps = double.Parse(p[9], Store.Inv), Source = p[10], Column = p[11]
            };
        }
        public static List<FpsRun> LoadAll()
        {
            var list = new List<FpsRun>();
            try
            {
                string f = Store.P("fps.tsv");
                if (!File.Exists(f)) return list;
                foreach (var line in File.ReadAllLines(f, Encoding.UTF8)) { try { var r = Parse(line); if (r != null) list.Add(r); } catch { } }
            }
            catch { }
            return list;
        }
        /// <summary>
        /// Writes UTF-8 without a BOM and ends the line with CRLF.
        /// </summary>
        public static void Append(FpsRun run) { File.AppendAllText(Store.P("fps.tsv"), run.Serialize() + "\r\n", new UTF8Encoding(false)); }
    }
}
