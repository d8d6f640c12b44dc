using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace WebBrowserPlugin
{
    /// <summary>The native calls of the browser controls: the script host's stop flag and user32.</summary>
    static class NativeMethods
    {
        public const int WS_VISIBLE = 0x10000000;

        public enum GWL
        {
            GWL_STYLE = -16
        }

        public enum GetWindowCmds : uint
        {
            GW_HWNDNEXT = 2
        }

        [Flags]
        public enum SetWindowPosFlags : uint
        {
            SWP_NOMOVE = 0x0002,
            SWP_NOZORDER = 0x0004,
            SWP_NOOWNERZORDER = 0x0200
        }

        /// <summary>Whether the script host asks the running command to stop.</summary>
        [DllImport("BotScript.dll")]
        public static extern bool IsStop();

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, GWL nIndex);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, GetWindowCmds uCmd);

        [DllImport("user32.dll")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, ref int lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void OutputDebugString(string lpOutputString);

        /// <summary>
        /// Saves the screen between the inclusive corners to the file (its extension names the
        /// format); 0 when saved, -1 when not.
        /// </summary>
        public static int CreateImage(string filename, int iLeft, int iTop, int iRight, int iBottom)
        {
            try
            {
                using (var image = new Bitmap(iRight - iLeft + 1, iBottom - iTop + 1))
                {
                    using (var g = Graphics.FromImage(image))
                    {
                        g.CopyFromScreen(iLeft, iTop, 0, 0, image.Size);
                    }
                    // The image is written natively, past Mono's mapping of backslash paths.
                    filename = filename.Replace('\\', System.IO.Path.DirectorySeparatorChar);
                    image.Save(filename, UIRobotCore.Common.GuessImageFormat(filename));
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
