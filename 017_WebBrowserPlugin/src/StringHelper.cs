using System.Text.RegularExpressions;

namespace WebBrowserPlugin
{
    static class StringHelper
    {
        /// <summary>Whether text fits pattern, where * stands for any run of characters and ? for one; case is ignored.</summary>
        public static bool SimpleMatch(string text, string pattern)
        {
            if (text == null || pattern == null)
                return false;
            string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
