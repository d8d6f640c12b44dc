/*
 * Fetches a string by path from a native library and decodes it. TryGetString wraps the lookup and
 * returns the caller's default when the call throws or yields an empty string. Plugin.GetString
 * sends the path as a zero-terminated ASCII byte array, measures the returned native text up to
 * its first zero byte, copies those bytes and decodes them as UTF-8.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace EltaRen
{
    public class StringResWapper
    {
        /// <summary>
        /// Any exception is swallowed, so a missing library or entry point ends in strDefault, as
        /// an empty result does.
        /// </summary>
        public static String TryGetString(string strPath, string strDefault = "")
        {
            try
            {
                String strResult = Plugin.GetString(strPath);
                if (!String.IsNullOrEmpty(strResult))
                {
                    return strResult;
                }
            }
            catch (Exception)
            {
            }
            return strDefault;
        }
    }

    public class Plugin
    {
        [DllImport("LuaApi.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetString(byte[] lpPath);
        public static string GetString(string strPath)
        {
            IntPtr ptr = GetString(Encoding.ASCII.GetBytes(strPath + "\0"));
            int i = 0;
            for(; Marshal.ReadByte(ptr + i) != 0; i++)
            {
            }
            // i now counts the bytes before the terminator, so the zero byte is not copied; for an
            // empty native string the buffer is empty and the copy loop below does not run.
            byte[] buffer = new byte[i];
            --i;
            for (; i >= 0; i--)
            {
                buffer[i] = Marshal.ReadByte(ptr + i);
            }
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
