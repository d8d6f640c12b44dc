// Host.exe deputy <port>: starts ServerPlugins' DeputyServer on the port as the script host does, and
// runs the host main thread's message loop for the thread messages the server posts (record begin and
// end, highlight). While recording, standard input stands for the host's mouse and keyboard hook:
// "click x y [startX startY]", "rightclick x y", "key code", and "move x y", which tells the server when
// the pointer enters another window (as click and rightclick do first) and prints the highlight rectangle
// there, "rect left,top,width,height". Enter on an empty line stops the server.
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ServerPlugins;
using UIRobotCore;

namespace Host
{
    static class Deputy
    {
        [DllImport("kernel32.dll")]
        static extern int GetCurrentThreadId();

        [DllImport("user32.dll")]
        static extern bool PostThreadMessage(int idThread, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [StructLayout(LayoutKind.Sequential)]
        struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam, lParam;
            public uint time;
            public int x, y;
        }

        const uint WM_QUIT = 0x0012;
        const uint WM_RECORD_QUIT = 1280;

        // The window the pointer was last in while recording.
        static IntPtr entered;

        public static int Serve(int port)
        {
            int thread = GetCurrentThreadId();
            DeputyServer deputy = DeputyServer.Instance;
            if (!deputy.OnStart(thread, port, 100))
                return 1;
            Console.WriteLine("deputy on port " + port);
            new Thread(() => Hook(thread)) { IsBackground = true }.Start();
            while (GetMessage(out MSG msg, IntPtr.Zero, 0, 0) > 0)
            {
                if (msg.message == (uint)DeputyMessages.WM_RECORD_STATUS)
                {
                    if (msg.wParam != IntPtr.Zero) { deputy.OnRecordBegin(); entered = IntPtr.Zero; } else deputy.OnRecordEnd();
                }
                else if (msg.message == WM_RECORD_QUIT)
                    deputy.OnRecordEnd();
                else if (msg.message == (uint)DeputyMessages.WM_HIGHLIGHT)
                    Console.WriteLine(msg.wParam != IntPtr.Zero ? "highlight " + deputy.HighLightRect : "highlight off");
            }
            deputy.OnStop();
            return 0;
        }

        static void Hook(int mainThread)
        {
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                string[] w = line.Split(' ');
                int[] n = Array.ConvertAll(w, s => int.TryParse(s, out int v) ? v : 0);
                if (w[0] == "click" || w[0] == "rightclick" || w[0] == "move")
                    Enter(n[1], n[2]);
                if (w[0] == "move" && DeputyServer.Instance.RecordStatus != RecordStatus.RecordStatusStop)
                    Console.WriteLine("rect " + string.Join(",", WSUtils.HighLightRect(n[1], n[2])));
                else if (w[0] == "click")
                    DeputyServer.Instance.OnClick(n[1], n[2], w.Length > 4 ? n[3] : n[1], w.Length > 4 ? n[4] : n[2]);
                else if (w[0] == "rightclick")
                    DeputyServer.Instance.OnRightClick(n[1], n[2]);
                else if (w[0] == "key")
                    DeputyServer.Instance.OnKey(n[1]);
            }
            PostThreadMessage(mainThread, WM_QUIT, 0, 0);
        }

        static string ClassName(IntPtr hWnd)
        {
            StringBuilder name = new StringBuilder(256);
            User32.GetClassName(hWnd, name, 256);
            return name.ToString();
        }

        // While recording: leaves the window the pointer was in and enters the one under the point, when they differ.
        static void Enter(int x, int y)
        {
            IntPtr hWnd = User32.WindowFromPhysicalPoint(x, y);
            if (hWnd == entered || DeputyServer.Instance.RecordStatus == RecordStatus.RecordStatusStop)
                return;
            if (entered != IntPtr.Zero)
                DeputyServer.Instance.OnLeaveSupportModules(entered, ClassName(entered));
            DeputyServer.Instance.OnEnterSupportModules(hWnd, ClassName(hWnd));
            entered = hWnd;
        }
    }
}
