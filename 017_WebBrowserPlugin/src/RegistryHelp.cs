using Microsoft.Win32;

namespace WebBrowserPlugin
{
    static class RegistryHelp
    {
        /// <summary>Reads value name of the key path under root; false (value untouched) when either is missing.</summary>
        public static bool GetRegQueryValue(RegistryKey root, string path, string name, ref object value)
        {
            using (RegistryKey key = root.OpenSubKey(path))
            {
                object found = key?.GetValue(name);
                if (found == null)
                    return false;
                value = found;
                return true;
            }
        }
    }
}
