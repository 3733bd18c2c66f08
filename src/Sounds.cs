using System;
using System.IO;
using System.Media;

namespace EvraBex
{
    // Короткие звуки интерфейса: синтезируются в памяти как WAV и играются асинхронно.
    // Без звуковой карты воспроизведение молча не происходит.
    internal static class Sounds
    {
        public static bool Enabled = true;
        public static readonly string[] SetNames = { "Мягкий", "Клик", "Стекло", "Ретро" };

        static int set;
        static float vol = 0.6f;
        static byte[] click, hover;
        static SoundPlayer player;

        public static void Init() { Configure(set, (int)(vol * 100)); }

        public static void Configure(int soundSet, int volume)
        {
            set = Math.Max(0, Math.Min(SetNames.Length - 1, soundSet));
            vol = Math.Max(0, Math.Min(100, volume)) / 100f;
            // частота, длительность (мс) нажатия; наведение — выше, короче и тише
            float[] f = { 620, 1800, 1400, 880 }, ms = { 45, 12, 70, 40 };
            click = Wav(f[set], ms[set], vol * 0.5f);
            hover = Wav(f[set] * 1.5f, ms[set] * 0.5f, vol * 0.16f);
        }

        public static void Click() { if (Enabled) Play(click); }
        public static void Hover() { if (Enabled) Play(hover); }
        public static void Preview() { if (Enabled) Play(click); }

        public static void Stop()
        {
            try { if (player != null) player.Stop(); } catch { }
        }

        static void Play(byte[] wav)
        {
            if (wav == null || vol <= 0) return;
            try
            {
                Stop();
                player = new SoundPlayer(new MemoryStream(wav));
                player.Play();
            }
            catch { }
        }

        // 16-бит моно 22050 Гц: тон набора с быстрой атакой и экспоненциальным затуханием
        static byte[] Wav(float freq, float ms, float amp)
        {
            const int rate = 22050;
            int n = (int)(rate * ms / 1000);
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(0x46464952); w.Write(36 + n * 2); w.Write(0x45564157);
            w.Write(0x20746D66); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(0x61746164); w.Write(n * 2);
            var rnd = new Random(1);
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / rate, ph = 2 * Math.PI * freq * t, v;
                if (set == 1) v = Math.Sin(ph) * 0.6 + (rnd.NextDouble() - 0.5) * 0.8;
                else if (set == 2) v = Math.Sin(ph) * 0.6 + Math.Sin(ph * 1.5) * 0.3 + Math.Sin(ph * 2.01) * 0.2;
                else if (set == 3) v = Math.Sign(Math.Sin(ph)) * 0.5;
                else v = Math.Sin(ph);
                double env = Math.Min(1, i / (rate * 0.002)) * Math.Exp(-5.0 * i / n);
                w.Write((short)(v * env * amp * short.MaxValue));
            }
            w.Flush();
            return m.ToArray();
        }
    }
}
