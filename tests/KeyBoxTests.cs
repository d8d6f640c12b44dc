using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>KeyBox through Host as the script host runs it, with the device stand-in (stubs/KeyBox) on a pseudo-terminal.</summary>
    public class KeyBoxTests
    {
        static string[] Run(string dir, string calls, bool notepadInFront)
        {
            string ports = Path.Combine(dir, "ports.txt");
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "KeyBox", "keybox.py");
            var device = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --id BOX-1 --port COM7 --ports ports.txt --typed typed.txt --password 2=AbC")
                { WorkingDirectory = dir, UseShellExecute = false });
            try
            {
                for (int i = 0; i < 50 && !File.Exists(ports); i++) Thread.Sleep(100);
                string desktop = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "desktop.txt"));
                File.WriteAllText(Path.Combine(dir, "desktop.txt"), notepadInFront ? desktop : desktop.Replace("\tforeground", "\t"));
                var info = new ProcessStartInfo("mono", "\"" + ProgramRunner.Output("Host.exe") + "\" KeyBox.KeyBoxAuto")
                    { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                info.EnvironmentVariables["STUB_SERIAL_PORTS"] = ports;
                info.EnvironmentVariables["STUB_DESKTOP"] = Path.Combine(dir, "desktop.txt");
                info.EnvironmentVariables["STUB_EVENTS"] = Path.Combine(dir, "events.txt");
                info.EnvironmentVariables["LD_PRELOAD"] = ProgramRunner.Output("libserialpty.so");
                using (var host = Process.Start(info))
                {
                    host.StandardInput.Write(calls);
                    host.StandardInput.Close();
                    string[] output = host.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    host.WaitForExit(30000);
                    return output;
                }
            }
            finally
            {
                device.Kill();
            }
        }

        static string Typed(string dir) => File.Exists(Path.Combine(dir, "typed.txt")) ? File.ReadAllText(Path.Combine(dir, "typed.txt")).Replace("\n", "") : "";

        [Fact]
        public void InputTypesTextWithCapsLockAndPasswordBySection()
        {
            string dir = ProgramRunner.NewWorkDir();
            Assert.Equal(new[] { "ok", "ok", "error: Exception in KeyBox.Input,no device." },
                Run(dir, "Input BOX-1 \"Hi yo\"\nInputPassword BOX-1 2\nInput BOX-9 x\n", true));
            Assert.Equal("hi yoabc", Typed(dir));
            // Caps Lock toggled (down and up) six times: on for H, off for i; on for A, off for b, on for C, back off.
            Assert.Equal(12, File.ReadAllLines(Path.Combine(dir, "events.txt")).Length);
        }

        [Fact]
        public void PasswordWithCheckTypesOnlyIntoTheForegroundWindow()
        {
            const string call = "InputPasswordWithCheck BOX-1 2 \"{\\\"wnd\\\":[{\\\"app\\\":\\\"notepad\\\",\\\"cls\\\":\\\"Notepad\\\"},{\\\"cls\\\":\\\"Edit\\\"}]}\"\n";
            string front = ProgramRunner.NewWorkDir(), behind = ProgramRunner.NewWorkDir();
            Run(front, call, true);
            Run(behind, call, false);
            Assert.Equal("abc", Typed(front));
            Assert.Equal("", Typed(behind));
        }
    }
}
