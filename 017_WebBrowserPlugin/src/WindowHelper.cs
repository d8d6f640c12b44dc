using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace UiDrv
{
    /// <summary>Finding and raising the top windows of a program.</summary>
    static class WindowHelper
    {
        delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        static extern bool NativeSetForegroundWindow(IntPtr hWnd);

        /// <summary>The top windows of the class that belong to a process of the name (without ".exe").</summary>
        public static void FindProcessWindow(string processName, string className, ref List<IntPtr> windows)
        {
            var found = new List<IntPtr>();
            EnumWindows((hWnd, lParam) =>
            {
                var cls = new StringBuilder(256);
                GetClassName(hWnd, cls, cls.Capacity);
                GetWindowThreadProcessId(hWnd, out int pid);
                if (cls.ToString() == className && ProcessName(pid) == processName)
                    found.Add(hWnd);
                return true;
            }, IntPtr.Zero);
            windows = found;
        }

        static string ProcessName(int pid)
        {
            try
            {
                return Process.GetProcessById(pid).ProcessName;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            return NativeSetForegroundWindow(hWnd);
        }
    }
}
