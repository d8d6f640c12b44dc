using System.IO;

namespace Updater
{
    public static class StringExtensions
    {
        /// <summary>
        /// True when the string is null or empty.
        /// </summary>
        public static bool IsNull(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// File name (with extension) of a path.
        /// </summary>
        public static string FileName(this string path)
        {
            return string.IsNullOrEmpty(path) ? path : Path.GetFileName(path);
        }
    }
}
