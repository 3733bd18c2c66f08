/*
 * Draws named line icons defined on a 24×24 grid, scaled evenly to fit and centred inside a target
 * rectangle. Draw sets anti-aliasing and a translate-then-scale transform, builds a round-capped
 * pen and a solid brush of one colour, and passes them to Paint, which picks shapes by name. All
 * of Paint's coordinates are in grid units. The graphics state is saved before this and restored
 * after, so the caller's transform and smoothing mode come back unchanged. A name with no matching
 * case draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EvraBex
{
    // Линейные иконки на сетке 24×24, вписанные в прямоугольник; толщина линии — в единицах раскладки.
    internal static class Icons
    {
        public static void Draw(Graphics g, string name, RectangleF r, Color c, float stroke)
        {
            // A null name or an empty or negative rectangle returns before Save, so the graphics
            // object is left untouched.
            if (name == null || r.Width <= 0 || r.Height <= 0) return;
            // The shorter side sets the scale so the icon stays square; a 48×32 rectangle gives s
            // = 32/24 ≈ 1.33, and the grid becomes 32×32 units.
            float s = Math.Min(r.Width, r.Height) / 24f;
            var st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // This centres the square along the longer side; for 48×32 at (0,0) the offset is
            // ((48−32)/2, 0) = (8, 0). Translating before scaling keeps the offset in layout
            // units, while everything drawn later is in grid units.
            g.TranslateTransform(r.X + (r.Width - 24 * s) / 2, r.Y + (r.Height - 24 * s) / 2);
            g.ScaleTransform(s, s);
            // The pen width is scaled by the transform, so it is divided by s first; stroke 2 at s
            // = 2 gives a 1-unit grid pen that is drawn 2 units wide. Round caps and joins soften
            // polyline ends and corners.
            using (var p = new Pen(c, stroke / s) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var b = new SolidBrush(c))
                Paint(g, name, p, b);
            g.Restore(st);
        }

        /// <summary>
        /// Pairs a flat x,y list into points: {12,5,12,19} becomes (12,5),(12,19). Integer division
        /// drops an odd trailing value.
        /// </summary>
        internal static PointF[] P(params float[] v)
        {
            var a = new PointF[v.Length / 2];
            for (int i = 0; i < a.Length; i++) a[i] = new PointF(v[2 * i], v[2 * i + 1]);
            return a;
        }

        static void Paint(Graphics g, string name, Pen p, Brush b)
        {
            // L draws an open polyline and Z a closed polygon. O outlines a circle and D fills a
            // dot, both given by centre and radius. Arc takes centre, radius, start angle and
            // sweep. Box outlines the path from Fx.Round for a rectangle and corner radius.
            Action<float[]> L = v => g.DrawLines(p, P(v));
            Action<float[]> Z = v => g.DrawPolygon(p, P(v));
            Action<float, float, float> O = (x, y, rr) => g.DrawEllipse(p, x - rr, y - rr, 2 * rr, 2 * rr);
            Action<float, float, float> D = (x, y, rr) => g.FillEllipse(b, x - rr, y - rr, 2 * rr, 2 * rr);
            // GDI+ angles are in degrees, clockwise from +x, because y grows downward. So Arc(12,
            // 21, 8, 180, 180) in "user" draws the upper half of a circle centred at y = 21, which
            // gives the shoulders.
            Action<float, float, float, float, float> Arc = (x, y, rr, a0, sw) => g.DrawArc(p, x - rr, y - rr, 2 * rr, 2 * rr, a0, sw);
            Action<float, float, float, float, float> Box = (x, y, w, h, rr) => { using (var q = Fx.Round(new RectangleF(x, y, w, h), rr)) g.DrawPath(p, q); };
            // Names are matched exactly, with case. Stacked case labels make aliases that share
            // one drawing.
            switch (name)
            {
                case "plus": L(new[] { 12f, 5, 12, 19 }); L(new[] { 5f, 12, 19, 12 }); break;
                case "dash": case "min": L(new[] { 5f, 12, 19, 12 }); break;
                case "x": case "close": L(new[] { 6f, 6, 18, 18 }); L(new[] { 18f, 6, 6, 18 }); break;
                case "check": L(new[] { 4.5f, 12.5f, 9.5f, 17.5f, 19.5f, 6.5f }); break;
                case "chevdown": L(new[] { 6f, 9, 12, 15, 18, 9 }); break;
                case "chevright": L(new[] { 9f, 6, 15, 12, 9, 18 }); break;
                case "back": L(new[] { 19f, 12, 5, 12 }); L(new[] { 11f, 6, 5, 12, 11, 18 }); break;
                case "forward": L(new[] { 5f, 12, 19, 12 }); L(new[] { 13f, 6, 19, 12, 13, 18 }); break;
                case "compare": L(new[] { 4f, 8, 20, 8 }); L(new[] { 16f, 4, 20, 8, 16, 12 }); L(new[] { 20f, 16, 4, 16 }); L(new[] { 8f, 12, 4, 16, 8, 20 }); break;
                // The triangle is filled and then outlined, so its corners get the pen's rounded
                // joins and width.
                case "play": g.FillPolygon(b, P(7, 5, 19, 12, 7, 19)); Z(new[] { 7f, 5, 19, 12, 7, 19 }); break;
                case "stop": using (var q = Fx.Round(new RectangleF(6, 6, 12, 12), 2.5f)) { g.FillPath(b, q); g.DrawPath(p, q); } break;
                case "info": O(12, 12, 9); L(new[] { 12f, 11, 12, 16.5f }); D(12, 7.8f, 1.2f); break;
                case "warn": Z(new[] { 12f, 3.5f, 21.5f, 20, 2.5f, 20 }); L(new[] { 12f, 9.5f, 12, 13.5f }); D(12, 16.7f, 1.1f); break;
                case "target": O(12, 12, 9); O(12, 12, 5); D(12, 12, 1.5f); break;
                case "globe": O(12, 12, 9); g.DrawEllipse(p, 8, 3, 8, 18); L(new[] { 3f, 12, 21, 12 }); break;
                case "user": case "profile": O(12, 8, 4); Arc(12, 21, 8, 180, 180); break;
                case "home": L(new[] { 3f, 11.5f, 12, 4, 21, 11.5f }); L(new[] { 5.5f, 9.5f, 5.5f, 20, 18.5f, 20, 18.5f, 9.5f }); L(new[] { 10f, 20, 10, 14, 14, 14, 14, 20 }); break;
                case "bolt": Z(new[] { 13.5f, 2.5f, 4.5f, 13.5f, 11.5f, 13.5f, 10.5f, 21.5f, 19.5f, 10.5f, 12.5f, 10.5f }); break;
                case "pc": Box(3, 4, 18, 12, 2); L(new[] { 12f, 16, 12, 20 }); L(new[] { 8f, 20, 16, 20 }); break;
                case "net": L(new[] { 5f, 19, 5, 16 }); L(new[] { 10f, 19, 10, 12 }); L(new[] { 15f, 19, 15, 8 }); L(new[] { 20f, 19, 20, 4 }); break;
                case "fps": Arc(12, 15, 9, 180, 180); L(new[] { 3f, 15, 21, 15 }); L(new[] { 12f, 15, 16.5f, 9.5f }); D(12, 15, 1.4f); break;
                case "cpu":
                    Box(6, 6, 12, 12, 2); Box(9.5f, 9.5f, 5, 5, 1);
                    // Two pins sit at 9.5 and 14.5 on each side, running from the outer edge (3 or
                    // 21) to the chip outline (6 or 18).
                    foreach (float k in new[] { 9.5f, 14.5f })
                    {
                        L(new[] { k, 3, k, 6 }); L(new[] { k, 18, k, 21 }); L(new[] { 3, k, 6, k }); L(new[] { 18, k, 21, k });
                    }
                    break;
                case "input": Box(6.5f, 3, 11, 18, 5.5f); L(new[] { 12f, 7, 12, 10.5f }); break;
                // Starting at −55° and sweeping 290° leaves a 70° gap centred on 270°, the top.
                // The stem from (12,3) to (12,12) stands in that gap.
                case "power": Arc(12, 13, 8, -55, 290); L(new[] { 12f, 3, 12, 12 }); break;
                case "apps": Box(4, 4, 7, 7, 1.5f); Box(13, 4, 7, 7, 1.5f); Box(4, 13, 7, 7, 1.5f); Box(13, 13, 7, 7, 1.5f); break;
                case "settings":
                    O(12, 12, 3); O(12, 12, 7);
                    // Eight spokes sit every 45°, from radius 7 (the outer ring) out to 9.5; for i
                    // = 2, a = π/2, and the spoke runs from (12,19) to (12,21.5).
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        L(new[] { 12 + 7 * (float)Math.Cos(a), 12 + 7 * (float)Math.Sin(a), 12 + 9.5f * (float)Math.Cos(a), 12 + 9.5f * (float)Math.Sin(a) });
                    }
                    break;
                case "folder": Z(new[] { 3f, 5, 9.5f, 5, 11.5f, 7.5f, 21, 7.5f, 21, 19, 3, 19 }); break;
                case "report": Z(new[] { 6f, 3, 14, 3, 18, 7, 18, 21, 6, 21 }); L(new[] { 9f, 11, 15, 11 }); L(new[] { 9f, 14.5f, 15, 14.5f }); L(new[] { 9f, 18, 13, 18 }); break;
                case "history": Arc(12, 12, 8.5f, 150, 300); L(new[] { 3.5f, 9.5f, 4.6f, 16.3f, 9.5f, 14.5f }); L(new[] { 12f, 7.5f, 12, 12, 15, 14 }); break;
                case "restore": Arc(12, 12, 8.5f, 200, 290); L(new[] { 3.5f, 4.5f, 4, 9.3f, 8.8f, 8.8f }); break;
                case "send": Z(new[] { 21f, 3, 3, 10.5f, 10.5f, 13.5f, 13.5f, 21 }); L(new[] { 21f, 3, 10.5f, 13.5f }); break;
                case "sound": Z(new[] { 4f, 9, 8, 9, 13, 5, 13, 19, 8, 15, 4, 15 }); Arc(13, 12, 4.5f, -45, 90); Arc(13, 12, 8, -50, 100); break;
                case "palette": O(12, 12, 9); D(8, 10, 1.4f); D(12, 7.5f, 1.4f); D(16, 10, 1.4f); D(9, 14.5f, 1.4f); break;
                case "key": O(8, 16, 4.5f); L(new[] { 11.2f, 12.8f, 20, 4 }); L(new[] { 17f, 7, 19.5f, 9.5f }); L(new[] { 14.5f, 9.5f, 16.5f, 11.5f }); break;
                case "trash": L(new[] { 4f, 6.5f, 20, 6.5f }); L(new[] { 9f, 6.5f, 9, 3.5f, 15, 3.5f, 15, 6.5f }); Z(new[] { 6f, 6.5f, 7, 21, 17, 21, 18, 6.5f }); L(new[] { 10f, 10.5f, 10, 17 }); L(new[] { 14f, 10.5f, 14, 17 }); break;
                case "route": O(6, 18, 2.5f); O(18, 6, 2.5f); L(new[] { 6f, 15.5f, 6, 12, 18, 12, 18, 8.5f }); break;
                case "router": Box(3, 13, 18, 7, 2); D(7, 16.5f, 1.1f); D(10.5f, 16.5f, 1.1f); L(new[] { 16f, 13, 18, 5 }); Arc(18, 5, 3, 200, 140); break;
                case "ram": Box(3, 7, 18, 10, 1.5f); g.DrawRectangle(p, 6, 10, 3, 4); g.DrawRectangle(p, 10.5f, 10, 3, 4); g.DrawRectangle(p, 15, 10, 3, 4);
                    // Four legs at x = 6, 10, 14 and 18 hang from the module's bottom edge at y =
                    // 17 down to y = 20.
                    foreach (float k in new[] { 6f, 10, 14, 18 }) L(new[] { k, 17, k, 20 });
                    break;
            }
        }
    }
}
