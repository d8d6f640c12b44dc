/*
 * Passes a path to the native LuaApi GetString export as zero-terminated ASCII and decodes the
 * returned zero-terminated buffer as UTF-8.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace EltaRen
{
    public class Plugin
    {
        [DllImport("LuaApi.dll", EntryPoint = "GetString", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetString(byte[] lpPath);

        public static string GetString(string strPath)
        {
            IntPtr ip = GetString(Encoding.ASCII.GetBytes(strPath + "\0"));
            int len = 0;
            // The first pass counts the bytes before the terminator and the second copies them, so
            // the zero itself is left out of the decoded text.
            while (Marshal.ReadByte(ip + len) != 0)
            {
                len++;
            }
            byte[] buf = new byte[len];
            len--;
            while (len >= 0)
            {
                buf[len] = Marshal.ReadByte(ip + len);
                len--;
            }
            return Encoding.UTF8.GetString(buf);
        }
    }
}
