using System;
using Microsoft.Win32;

namespace EvraBex
{
    /// <summary>Сводка о ПК для главной и отчёта: процессор, видеокарта, ОЗУ, Windows.</summary>
    internal static class SysInfo
    {
        public static string Cpu = "", Gpu = "", Ram = "", Windows = "";

        internal static string Reg(string key, string name)
        {
            try { using (var k = Registry.LocalMachine.OpenSubKey(key)) return Convert.ToString(k?.GetValue(name) ?? "").Trim(); } catch { return ""; }
        }

        public static void Load()
        {
            string cpu = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
            Cpu = (cpu == "" ? "Процессор" : cpu) + " · потоков " + Environment.ProcessorCount;
            Gpu = EvraBex.Gpu.Names();
            ulong total, avail; uint load;
            Ram = EvraBex.Ram.Status(out total, out avail, out load) ? Store.F(total / 1073741824.0, 0) + " ГБ" : "—";
            string os = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            Windows = (os == "" ? "Windows" : os) + (Catalog.BuildNumber > 0 ? " · сборка " + Catalog.BuildNumber : "");
        }
    }

    /// <summary>Процесс (или группа одноимённых) в снимке нагрузки. Cpu и Gpu — NaN, пока не замерены.</summary>
    internal class ProcInfo
    {
        public int Pid, Count;
        public string Name, Title, Keep;
        public double Cpu = double.NaN, Gpu = double.NaN, RamMb;
        public bool HasWindow;
    }
}
