using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Updater
{
    /// <summary>
    /// Runs Sysinternals handle.exe (released to the temp folder, or found next to the program)
    /// to list the processes holding handles under a path.
    /// </summary>
    public static class HandleProcessHelper
    {
        // e.g. "explorer.exe       pid: 1234   type: File           1A4: C:\dir\file.dll"
        private static readonly Regex LineRegex = new Regex(
            @"^\s*(?<name>.+?)\s+pid:\s*(?<pid>\d+)\s+type:\s*(?<type>\S+)\s+(?:(?<user>.+?)\s+)?(?<handle>[0-9A-Fa-f]+):\s*(?<path>.*)$",
            RegexOptions.Compiled);

        private static string FindHandleExe()
        {
            var candidates = new[]
            {
                Path.Combine(Path.GetTempPath(), "handle.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "handle.exe")
            };
            foreach (var c in candidates)
            {
                if (File.Exists(c))
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// The names of the processes holding handles under <paramref name="path"/>, keyed by process id.
        /// Empty when the tool is missing or fails.
        /// </summary>
        public static Dictionary<int, string> GetRunProcessInfos(string path)
        {
            var result = new Dictionary<int, string>();
            if (string.IsNullOrEmpty(path))
            {
                return result;
            }

            try
            {
                var exe = FindHandleExe();
                if (exe == null)
                {
                    return result;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = $"-accepteula -nobanner \"{path.TrimEnd('\\', '/')}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                string output;
                using (var p = Process.Start(psi))
                {
                    if (p == null)
                    {
                        return result;
                    }
                    // Drain stderr asynchronously so neither pipe can block the tool.
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginErrorReadLine();
                    output = p.StandardOutput.ReadToEnd();
                    if (!p.WaitForExit(30000))
                    {
                        try { p.Kill(); } catch { }
                    }
                }

                if (string.IsNullOrEmpty(output))
                {
                    return result;
                }

                foreach (var raw in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var m = LineRegex.Match(raw);
                    if (!m.Success)
                    {
                        continue;
                    }
                    int pid;
                    if (!int.TryParse(m.Groups["pid"].Value, out pid) || result.ContainsKey(pid))
                    {
                        continue;
                    }
                    result.Add(pid, m.Groups["name"].Value.Trim());
                }
            }
            catch (Exception)
            {
                // Tool missing, not runnable (e.g. on Linux) or failed: report nothing.
                result.Clear();
            }

            return result;
        }
    }
}
