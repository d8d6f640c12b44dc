using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Lays a fresh copy of a stand-in desktop description (tests/data) and an empty events file,
    /// and points STUB_DESKTOP and STUB_EVENTS of this process at them.
    /// </summary>
    static class StandInDesktop
    {
        public static string Events => Environment.GetEnvironmentVariable("STUB_EVENTS");

        public static void Lay(string description = "desktop.txt")
        {
            string dir = ProgramRunner.NewWorkDir();
            string desktop = Path.Combine(dir, description);
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("STUB_DESKTOP", desktop);
            Environment.SetEnvironmentVariable("STUB_EVENTS", Path.Combine(dir, "events.txt"));
            File.WriteAllText(Events, "");
        }

        public static string[] EventLines() => File.ReadAllLines(Events);

        /// <summary>
        /// Copies a description into the folder with each of its processes running (a copy of sleep
        /// named as the process), its pids put in, for code that asks the system for a window's process.
        /// </summary>
        public static string LayRunning(string dir, string description = "desktop.txt")
        {
            var lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", description));
            var running = new System.Collections.Generic.Dictionary<string, string>();
            for (int i = 0; i < lines.Length; i++)
            {
                string[] f = lines[i].Split('\t');
                if (lines[i].StartsWith("#") || f.Length < 4)
                    continue;
                if (!running.TryGetValue(f[2], out string pid))
                {
                    string app = Path.Combine(dir, f[3]);
                    File.Copy("/bin/sleep", app, true);
                    var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(app, "600") { UseShellExecute = false });
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { process.Kill(); } catch (Exception) { } };
                    running[f[2]] = pid = process.Id.ToString();
                }
                f[2] = pid;
                lines[i] = string.Join("\t", f);
            }
            string path = Path.Combine(dir, description);
            File.WriteAllLines(path, lines);
            return path;
        }
    }

    /// <summary>The tests that use the stand-in desktop share this process's environment: one at a time.</summary>
    [CollectionDefinition("desktop", DisableParallelization = true)]
    public class DesktopCollection { }
}
