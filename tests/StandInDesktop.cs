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
    }

    /// <summary>The tests that use the stand-in desktop share this process's environment: one at a time.</summary>
    [CollectionDefinition("desktop", DisableParallelization = true)]
    public class DesktopCollection { }
}
