/*
 * Looks up a text resource in the native LuaApi library by path. The path is sent as a
 * zero-terminated ASCII byte array, and the zero-terminated bytes the library returns are copied
 * into managed memory and decoded as UTF-8.
 */
using System.Runtime.InteropServices;
using System;
using System.Text;

namespace EltaRen
{
    public class Plugin
    {
        [DllImport("LuaApi.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetString(byte[] lpPath);
        public static string GetString(string strPath)
        {
            // ASCII encoding turns any non-ASCII character in the path into '?'.
            IntPtr ptr = GetString(Encoding.ASCII.GetBytes(strPath + "\0"));
            int len = 0;
            while (Marshal.ReadByte(ptr + len) != 0) len++;
            // 转换为正常字符串
            byte[] retBytes = new byte[len];
            len--;
            while (len >= 0)
            {
                retBytes[len] = Marshal.ReadByte(ptr + len);
                len--;
            }
            return Encoding.UTF8.GetString(retBytes);
        }

        /// <summary>The text of a key under a path: the two joined, e.g. "WebBrowser/EltaRen/" and "RunJSErr".</summary>
        public static string GetString(string strPath, string strKey)
        {
            return GetString(strPath + strKey);
        }
    }
}
