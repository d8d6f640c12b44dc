using System.IO;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class UBUnlockInstallerTests
    {
        const string ProviderKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{A5C4D6D0-7BC9-4958-8500-1FF4B5580CDB}";
        static readonly string ProviderFile = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows) + "/System32/EltaRenCredentialProvider.dll";

        static RegistryKey Machine() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        static string Install(string dir)
        {
            // The key exists on every real machine; the installer only writes into it.
            Machine().CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System").Close();
            Directory.CreateDirectory(Path.GetDirectoryName(ProviderFile));
            return ProgramRunner.Run(dir, "UBUnlockInstaller.exe", "-i");
        }

        [Fact]
        public void InstallCopiesProviderAndRegistersIt()
        {
            string output = Install(ProgramRunner.NewWorkDir());

            Assert.Contains("安装解锁服务成功", output);
            Assert.True(File.Exists(ProviderFile));
            using (var key = Machine().OpenSubKey(ProviderKey))
                Assert.Equal("EltaRenCredentialProvider", key.GetValue(""));
            using (var policy = Machine().OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                Assert.Equal(1, policy.GetValue("DisableCAD"));
        }

        [Fact]
        public void UninstallRemovesProviderLoginDataAndKey()
        {
            string dir = ProgramRunner.NewWorkDir();
            Install(dir);
            // Mono has no common documents folder: the saved login data lies below the working folder.
            Directory.CreateDirectory(Path.Combine(dir, "EltaRen", "AutoLogin"));

            string output = ProgramRunner.Run(dir, "UBUnlockInstaller.exe", "-u");

            Assert.Contains("卸载解锁服务成功", output);
            Assert.False(File.Exists(ProviderFile));
            Assert.False(Directory.Exists(Path.Combine(dir, "EltaRen", "AutoLogin")));
            Assert.Null(Machine().OpenSubKey(ProviderKey));
        }
    }

    public class UnlockScreenTests
    {
        [Theory]
        [InlineData("alice", "")]
        [InlineData(@"EXAMPLE\\alice", "EXAMPLE")] // EXAMPLE\alice: Mono reads the command line as a shell does
        public void UnlockWritesInfoForProviderAndSendsCtrlAltDel(string user, string domain)
        {
            string dir = ProgramRunner.NewWorkDir();
            string info = Path.Combine(dir, "EltaRen", "AutoLogin", "1-Info.json");
            using (var process = ProgramRunner.Start(dir, "UnlockScreen.exe", "-u", user, "-p", "secret", "-t", "0"))
            {
                for (int i = 0; i < 100 && !File.Exists(info); i++)
                    Thread.Sleep(100);
                Thread.Sleep(300);
                var json = JObject.Parse(File.ReadAllText(info));
                File.Delete(info); // the provider consumes the file
                Assert.True(process.WaitForExit(30000));

                Assert.Equal("alice", (string)json["User"]);
                if (domain != "")
                    Assert.Equal(domain, (string)json["Domain"]);
                Assert.Equal("secret", System.Text.Encoding.UTF8.GetString(json["Pass"].ToObject<byte[]>()));
            }
            Assert.Equal(new[] { "18 0", "17 0", "46 0", "46 1", "18 1", "17 1" },
                System.Array.ConvertAll(File.ReadAllLines(Path.Combine(dir, "events.txt")), l => l.Substring("UBInput.KeyboardButton ".Length)));
        }

        [Fact]
        public void UnknownSwitchIsRefused()
        {
            string dir = ProgramRunner.NewWorkDir();
            Assert.Equal("unknow params.", ProgramRunner.Run(dir, "UnlockScreen.exe", "-x").Trim());
            Assert.False(Directory.Exists(Path.Combine(dir, "EltaRen")));
        }
    }
}
