// P/Invoke declarations of the kernel32 functions the code calls.
using System.Runtime.InteropServices;

namespace UIRobotCore
{
    public static class Kernel32
    {
        [DllImport("kernel32.dll")]
        public static extern int GetCurrentThreadId();
    }
}
