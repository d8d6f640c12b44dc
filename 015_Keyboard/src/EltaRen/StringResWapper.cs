/*
 * Looks up a resource string by path and returns strDefault when the lookup throws, returns null
 * or returns an empty string.
 */
using System.Text;

namespace EltaRen {
    public class StringResWapper {
        public static string TryGetString(string strPath, string strDefault = "") {
            try {
                string ret = Plugin.GetString(strPath);
                if (!string.IsNullOrEmpty(ret)) {
                    return ret;
                }
            } catch (System.Exception) { }

            return strDefault;
        }
    }
}
