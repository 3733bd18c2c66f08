/*
 * Gets two window-message ids by name, so every instance of the program gets the same values. It
 * also lets a window accept those messages from lower-integrity processes.
 */
using System;
using System.Runtime.InteropServices;

namespace EvraBex
{
    internal static class Tray
    {
        // Строковое имя общего для обоих экземпляров сообщения — регистрируется в обоих
        // образах и даёт одинаковый id.
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessage(string s);
        [DllImport("user32.dll")] private static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, int msg, int action, IntPtr info);

        public static readonly int ShowMessage = RegisterWindowMessage("EvraBex_ShowWindow");
        public static readonly int ExitMessage = RegisterWindowMessage("EvraBex_ExitForUpdate");

        /// <summary>
        /// Action 1 allows the message through the window's filter. Failures are swallowed.
        /// </summary>
        public static void AllowFromLowerIntegrity(IntPtr hwnd)
        {
            try
            {
                ChangeWindowMessageFilterEx(hwnd, ShowMessage, 1, IntPtr.Zero);
                ChangeWindowMessageFilterEx(hwnd, ExitMessage, 1, IntPtr.Zero);
            }
            catch { }
        }
    }
}
