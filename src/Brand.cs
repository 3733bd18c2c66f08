using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EvraBex
{
    // Знак «W»: 40 единиц в высоту, 54.67 в ширину, начало — левый верхний угол.
    internal static class Brand
    {
        static readonly float[] W =
        {
            0, 0, 10, 0, 16, 26, 23, 6, 31.67f, 6, 38.67f, 26, 44.67f, 0, 54.67f, 0,
            44, 40, 35, 40, 27.33f, 17, 19.67f, 40, 10.67f, 40
        };

        // Новый путь на каждый вызов: вызывающие трансформируют и освобождают его сами
        public static GraphicsPath MarkPath()
        {
            var p = new GraphicsPath();
            p.AddPolygon(Icons.P(W));
            return p;
        }

        public static float MarkWidth(float h) { return h * 54.67f / 40f; }

        // Знак высотой size·0.6 по центру полосы заголовка и надпись справа от него
        public static void DrawHeaderLogo(Graphics g, float x, float headerH, float size, Color c)
        {
            float h = size * 0.6f, y = (headerH - h) / 2;
            var r = new RectangleF(x, y, MarkWidth(h), h);
            using (var p = MarkPath())
            using (var m = new Matrix())
            {
                m.Translate(x, y);
                m.Scale(h / 40f, h / 40f);
                p.Transform(m);
                using (var b = new LinearGradientBrush(r, Fx.Mix(Fx.Accent, Color.White, 0.2f), Fx.Accent, 90f)) g.FillPath(b, p);
            }
            Fx.Line(g, "EvraBex", Fx.Bold(size * 0.62f), c, new RectangleF(r.Right + 10, 0, 200, headerH));
        }

        // Значок окна и трея из знака, рисуется при запуске
        public static Icon AppIcon()
        {
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    var r = new RectangleF(0, 0, 32, 32);
                    using (var p = Fx.Round(r, 8))
                    using (var b = new LinearGradientBrush(r, Fx.Mix(Fx.Accent, Color.White, 0.15f), Fx.Mix(Fx.Accent, Color.Black, 0.25f), 90f))
                        g.FillPath(b, p);
                    using (var p = MarkPath())
                    using (var m = new Matrix())
                    {
                        m.Translate(5f, 8f);
                        m.Scale(0.4f, 0.4f);
                        p.Transform(m);
                        g.FillPath(Brushes.White, p);
                    }
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
