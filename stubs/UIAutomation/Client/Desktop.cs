// The stand-in desktop, managed side: reads the description file named by STUB_DESKTOP (the format is
// at the top of stubs/native/desktop.h, which the native user32 stand-in reads too), writes changes
// back to it, and appends what input did to the events file named by STUB_EVENTS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StubDesktop
{
    public class DesktopNode
    {
        public long Handle, Parent;
        public int Pid;
        public string Process, Class, Title, Aid, Type;
        public int X, Y, Width, Height;
        public string Value;
        public List<string> State = new List<string>();

        public bool Has(string flag) => State.Contains(flag);

        public void Set(string flag, bool on)
        {
            State.Remove(flag);
            if (on) State.Add(flag);
        }
    }

    public static class Desktop
    {
        public const long DesktopHandle = 0x10010;

        static string Path => Environment.GetEnvironmentVariable("STUB_DESKTOP");

        /// <summary>The nodes as the file holds them now, in file order.</summary>
        public static List<DesktopNode> Load()
        {
            var nodes = new List<DesktopNode>();
            if (string.IsNullOrEmpty(Path) || !File.Exists(Path))
                return nodes;
            foreach (string line in File.ReadAllLines(Path))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] f = line.Split('\t');
                Array.Resize(ref f, 14);
                nodes.Add(new DesktopNode
                {
                    Handle = long.Parse(f[0]), Parent = long.Parse(f[1]), Pid = int.Parse(f[2]), Process = f[3] ?? "",
                    Class = f[4] ?? "", Title = f[5] ?? "", Aid = f[6] ?? "", Type = f[7] ?? "",
                    X = int.Parse(f[8]), Y = int.Parse(f[9]), Width = int.Parse(f[10]), Height = int.Parse(f[11]),
                    Value = f[12] ?? "", State = (f[13] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                });
            }
            return nodes;
        }

        public static DesktopNode Find(long handle) => Load().FirstOrDefault(n => n.Handle == handle);

        /// <summary>Writes one node's changed value and state back into the file.</summary>
        public static void Save(DesktopNode node)
        {
            var lines = File.ReadAllLines(Path).Select(line =>
            {
                string[] f = line.Split('\t');
                if (line.StartsWith("#") || f.Length < 12 || f[0] != node.Handle.ToString())
                    return line;
                Array.Resize(ref f, 14);
                f[12] = node.Value;
                f[13] = string.Join(",", node.State);
                return string.Join("\t", f);
            }).ToArray();
            File.WriteAllLines(Path, lines);
        }

        /// <summary>Puts the content of another description file (named relative to this one) in place of the desktop.</summary>
        public static void Replace(string file)
        {
            File.Copy(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), file), Path, true);
            // The copy keeps the source's modification time: a new one, so the native side reads it again.
            File.SetLastWriteTimeUtc(Path, DateTime.UtcNow);
        }

        public static void Event(string text)
        {
            string events = Environment.GetEnvironmentVariable("STUB_EVENTS");
            if (!string.IsNullOrEmpty(events))
                File.AppendAllText(events, text + "\n");
        }
    }
}
