// Stand-in for System.Management (WMI; Mono's throws NotImplementedException): the called members
// only. Win32_Process answers from the stand-in desktop description (STUB_DESKTOP), whose processes
// are not real ones; Win32_SerialPort from the file named by STUB_SERIAL_PORTS (lines "Name<TAB>PNPDeviceID",
// written by the KeyBox device stand-in); other classes have no instances here.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementObject>();
            var m = Regex.Match(query, @"from\s+Win32_Process\s+where\s+ProcessID\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int pid = int.Parse(m.Groups[1].Value);
                var node = StubDesktop.Desktop.Load().FirstOrDefault(n => n.Pid == pid);
                if (node != null)
                {
                    found.Add(new ManagementObject(new Dictionary<string, object>
                    {
                        ["Name"] = node.Process + ".exe",
                        ["ProcessId"] = pid,
                        ["ExecutablePath"] = node.Process + ".exe",
                    }));
                }
            }
            m = Regex.Match(query, @"from\s+Win32_SerialPort\s+where\s+PNPDeviceID\s+LIKE\s+'(.*)'", RegexOptions.IgnoreCase);
            string ports = Environment.GetEnvironmentVariable("STUB_SERIAL_PORTS");
            if (m.Success && !string.IsNullOrEmpty(ports) && System.IO.File.Exists(ports))
            {
                var like = new Regex(Like(m.Groups[1].Value), RegexOptions.IgnoreCase);
                foreach (string line in System.IO.File.ReadAllLines(ports))
                {
                    string[] f = line.Split('\t');
                    if (f.Length == 2 && like.IsMatch(f[1]))
                        found.Add(new ManagementObject(new Dictionary<string, object> { ["Name"] = f[0], ["PNPDeviceID"] = f[1] }));
                }
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>WQL LIKE as a regular expression: % any run, _ any one character, [..] a set.</summary>
        static string Like(string pattern)
        {
            var sb = new System.Text.StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                int close = c == '[' ? pattern.IndexOf(']', i) : -1;
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (close > i) { sb.Append('[').Append(Regex.Escape(pattern.Substring(i + 1, close - i - 1))).Append(']'); i = close; }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return sb.Append('$').ToString();
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public int Count => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }

        public object this[string propertyName] => properties.TryGetValue(propertyName, out object v) ? v : null;

        public void Dispose() { }
    }
}
