/*
 * Wraps Plugin.GetString so that lookup exceptions are swallowed; an exception, or a null or empty
 * result, returns strDefault instead.
 */
using System;

namespace EltaRen
{
    public class StringResWapper
    {
        public static string TryGetString( string strPath, string strDefault = "" )
        {
            try
            {
                string strRes = Plugin.GetString(strPath);
                if (!string.IsNullOrEmpty(strRes))
                {
                    return strRes;
                }
            }
            catch (Exception)
            {
            
            }  
            return strDefault;
        }
    }
}
