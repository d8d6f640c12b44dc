using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The updater (006) as a user runs it: its window under the test's X display, clicked with xdotool;
    /// the package served over local HTTP. One class, run apart from the other parts' tests (with the
    /// browser tests, one at a time), so that one window is up at a time and the machine is not loaded.
    /// </summary>
    [Collection("browser")]
    public class UpdaterTests : IDisposable
    {
        const string HostScript = "#!/bin/sh\necho started >> \"$(dirname \"$0\")/started.txt\"\n";
        readonly string dir = ProgramRunner.NewWorkDir();
        readonly LocalHttpServer server;
        readonly string url;
        Process updater;
        string checksum = "";

        string App(string file = "") => Path.Combine(dir, "app", file);

        public UpdaterTests()
        {
            Directory.CreateDirectory(App());
            Directory.CreateDirectory(Path.Combine(dir, "srv"));
            Directory.CreateDirectory(Path.Combine(dir, "tmp"));
            // The updater starts the host only when no process has its name: one no other test runs.
            File.WriteAllText(App("updated-app.sh"), HostScript);
            Process.Start("chmod", "+x " + App("updated-app.sh")).WaitForExit();
            File.WriteAllText(App("data.txt"), "old");
            File.WriteAllText(App("channel.ini"), "keep");
            File.WriteAllText(App("updater.txt"), "1.0");
            server = new LocalHttpServer(Path.Combine(dir, "srv"));
            url = server.Url + "package.zip";
        }

        public void Dispose()
        {
            server.Dispose();
            if (updater != null && !updater.HasExited)
                updater.Kill();
        }

        void Package(bool unpacks)
        {
            string package = Path.Combine(dir, "srv", "package.zip");
            if (!unpacks)
            {
                File.WriteAllText(package, "not a setup");
                return;
            }
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                var host = zip.CreateEntry("updated-app.sh");
                host.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using (var writer = new StreamWriter(host.Open()))
                    writer.Write(HostScript);
                using (var writer = new StreamWriter(zip.CreateEntry("data.txt").Open()))
                    writer.Write("new");
            }
        }

        void Start(string version = "1.0,1.1", string host = "updated-app.sh")
        {
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "Updater"));
            var info = new ProcessStartInfo("mono", string.Join(" ", "\"" + ProgramRunner.Output("Updater.exe") + "\"",
                "Host_Exec_Path=" + App(), "Backup_File_Path=" + App("backup_autoupdate_directory"),
                "Host_Name_Full_Path=" + App(host), "DOWNLOAD_URL=" + url, "VERSION=" + version,
                "WORKER_TYPE=1", "\"Channel_Log=fixed\nfaster\"", "CHECKSUM=" + checksum))
            {
                WorkingDirectory = dir, UseShellExecute = false,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(dir, "tmp");
            // Not on the stand-in desktop that other tests lay.
            info.EnvironmentVariables.Remove("STUB_DESKTOP");
            info.EnvironmentVariables.Remove("STUB_EVENTS");
            info.EnvironmentVariables["PATH"] = stubs + ":" + info.EnvironmentVariables["PATH"];
            // The pointer is put out of the window's way: Mono's Windows Forms fails on a new window that
            // is shown under it (XplatUIX11.SetCursor), and then disposes the window.
            Xdotool("mousemove 1279 1023");
            updater = Process.Start(info);
        }

        /// <summary>
        /// Starts the updater and waits for its window to show its controls; under a loaded test run
        /// Mono's window at times stays bare, and then the updater is started once more.
        /// </summary>
        void StartShown()
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                Start();
                if (WaitFor(() => Texts().Any(t => t.StartsWith("—>新版本")), 30))
                    return;
                // It may have ended already (at times Mono cannot open the display).
                if (!updater.HasExited)
                    updater.Kill();
                updater.WaitForExit();
            }
        }

        static string Xdotool(string args)
        {
            var info = new ProcessStartInfo("xdotool", args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string[] Split(string lines) => lines.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>The texts of the visible windows and controls (Mono's WM_NAME is not UTF-8, so names are read one by one).</summary>
        static string[] Texts() => Split(Xdotool("search --onlyvisible --name . getwindowname %@"));

        static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            for (int i = 0; i < seconds * 4 && !condition(); i++)
                Thread.Sleep(250);
            return condition();
        }

        /// <summary>Clicks at a point of the updater's window (520x441; the buttons lie at y 399) once it shows the versions.</summary>
        static void Click(int x, int y)
        {
            Assert.True(WaitFor(() => Texts().Any(t => t.StartsWith("—>新版本"))));
            string window = null;
            Assert.True(WaitFor(() => (window = Split(Xdotool("search --onlyvisible --name ."))
                .FirstOrDefault(w => Xdotool("getwindowname " + w).Trim() == "自动更新")) != null));
            Xdotool($"mousemove --window {window} {x} {y} click 1");
        }

        [Fact]
        public void UpdateReplacesFilesKeepsIgnoredOnesWritesVersionAndRestartsHost()
        {
            Package(unpacks: true);
            using (var sha = System.Security.Cryptography.SHA1.Create())
                checksum = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(Path.Combine(dir, "srv", "package.zip")))).Replace("-", "").ToLowerInvariant();
            StartShown();
            // Both versions, once the window's controls are all shown (the change log's text box does not
            // always name its text to the X server, so its lines are not looked for).
            Assert.True(WaitFor(() => new[] { "现版本1.0", "—>新版本1.1" }.All(Texts().Contains)));

            Click(191, 399);
            Assert.True(WaitFor(() => Texts().Contains("立即体验")));
            Assert.Equal("1.1", File.ReadAllText(App("updater.txt")));
            Assert.Equal("new", File.ReadAllText(App("data.txt")));
            Assert.Equal("old", File.ReadAllText(App("backup_autoupdate_directory/data.txt")));
            Assert.Equal("keep", File.ReadAllText(App("channel.ini")));
            Assert.False(File.Exists(App("backup_autoupdate_directory/channel.ini")));

            Click(191, 399);
            Assert.True(updater.WaitForExit(30000));
            Assert.True(File.Exists(App("started.txt")));
            Assert.False(Directory.Exists(App("backup_autoupdate_directory")));
        }

        [Theory]
        [InlineData(false, "", "临时文件夹没有解包目录")]
        [InlineData(true, "0000000000000000000000000000000000000000", "更新包校验失败")]
        public void PackageThatDoesNotUnpackOrMatchItsChecksumLeavesAppAndRestartsHost(bool unpacks, string sum, string message)
        {
            Package(unpacks);
            checksum = sum;
            StartShown();
            Click(191, 399);

            Assert.True(updater.WaitForExit(60000));
            Assert.True(File.Exists(App("started.txt")));
            Assert.Equal("old", File.ReadAllText(App("data.txt")));
            Assert.Equal("1.0", File.ReadAllText(App("updater.txt")));
            Assert.Contains(message, File.ReadAllText(Directory.GetFiles(App("autoupdate_log/Error")).Single()));
        }

        [Theory]
        [InlineData(352, 399)] // 暂不更新 (not now)
        [InlineData(502, 17)]  // the close box
        public void NotNowAndCloseExitWithoutChangeOrStart(int x, int y)
        {
            Package(unpacks: true);
            StartShown();
            Click(x, y);
            // A click that lands while the window is still busy under load is given once more, as a user would.
            if (!updater.WaitForExit(15000))
                Click(x, y);

            Assert.True(updater.WaitForExit(30000));
            Assert.False(File.Exists(App("started.txt")));
            Assert.Equal("old", File.ReadAllText(App("data.txt")));
            Assert.Equal("1.0", File.ReadAllText(App("updater.txt")));
        }

        [Theory]
        [InlineData("1.0", "updated-app.sh", "版本参数错误")]
        [InlineData("1.0,1.1", "missing.sh", "host主程为null或者不包含这个文件")]
        public void ArgumentMistakeGivesTheCodesMessage(string version, string host, string message)
        {
            Start(version, host);

            string errors = App("autoupdate_log/Error");
            Assert.True(WaitFor(() => Directory.Exists(errors) && Directory.GetFiles(errors)
                .Any(f => File.ReadAllText(f).Contains(message))));
        }
    }
}
