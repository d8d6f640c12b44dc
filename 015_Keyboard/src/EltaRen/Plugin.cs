/*
 * Fetches a string by path from the native LuaApi library and decodes it as UTF-8. It reads the
 * returned pointer byte by byte up to the first zero byte.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace EltaRen {
    public class Plugin {

        [DllImport("LuaApi.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern System.IntPtr GetString(byte[] lpPath);

        public static string GetString(string strPath) {
            System.IntPtr ptr = GetString(Encoding.ASCII.GetBytes(strPath + "\0"));
            int i = 0;
            // Counts bytes up to the terminator, so an immediately terminated result leaves i at
            // 0.
            for (; Marshal.ReadByte(ptr + i) != '\0'; i++) ;
            byte[] bytes = new byte[i];

            // Copies from the last byte backwards; with i at 0 the loop body never runs and the
            // result is an empty string.
            for (--i; i >= 0; --i)
                bytes[i] = Marshal.ReadByte(ptr + i);

            return Encoding.UTF8.GetString(bytes);
        }
    }
}
