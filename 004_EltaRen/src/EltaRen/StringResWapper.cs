/*
 * Wraps Plugin.GetString so callers always get text: an exception from the native lookup, or a
 * null or empty result, yields strDefault, which is empty unless given.
 */
using System;

namespace EltaRen
{
    public class StringResWapper
    {
        public static string TryGetString(string strPath, string strDefault = "")
        {
            try
            {
                string strRet = Plugin.GetString(strPath);
                if (!string.IsNullOrEmpty(strRet))
                {
                    return strRet;
                }
            }
            catch (Exception)
            {
            }
            return strDefault;
        }
    }
}
