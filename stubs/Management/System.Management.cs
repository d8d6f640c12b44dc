// Stand-in for System.Management (WMI; Mono's throws NotImplementedException): the called members
// only. Win32_Process answers from the stand-in desktop description (STUB_DESKTOP), whose processes
// are not real ones; other classes have no instances here.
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
            return new ManagementObjectCollection(found);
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
