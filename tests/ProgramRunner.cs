using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Starts one of the parts' programs under Mono as a user would, in a folder of its own.</summary>
    static class ProgramRunner
    {
        public static string Output(string exe) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);

        public static Process Start(string workDir, string exe, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Output(exe) + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["STUB_EVENTS"] = Path.Combine(workDir, "events.txt");
            return Process.Start(info);
        }

        public static string Run(string workDir, string exe, params string[] args)
        {
            using (var process = Start(workDir, exe, args))
            {
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(60000);
                return output;
            }
        }

        public static string NewWorkDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "parts-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
