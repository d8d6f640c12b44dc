/*
 * Installs or removes a Windows credential provider. Install copies the provider DLL into
 * System32, registers it under the Credential Providers key and a CLSID entry, and sets the
 * DisableCAD policy so Ctrl+Alt+Del is not required at logon. Install always runs UnInstall first,
 * then DisableCAD, then the credential steps. UnInstall deletes the DLL, a saved login folder and
 * the Credential Providers key. Helpers also wrap a native input-driver installer and manage the
 * services it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;
using Microsoft.Win32;

using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

using System.Security.Principal;
using System.Diagnostics;
using UBUnlockInstaller.Properties;
using System.Threading;

namespace UBUnlockInstaller
{
    class SvcIns
    {
        static readonly string UBINPUT_SERVICENAME = "UBInput";
        /// <summary>
        /// Registration key under HKLM; the same GUID names the CLSID key written under HKCR.
        /// </summary>
        static readonly string CredentialRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers\{A5C4D6D0-7BC9-4958-8500-1FF4B5580CDB}";

        /// <summary>
        /// Both native entry points must resolve from UBInput.dll through the DLL search path, or
        /// the call throws.
        /// </summary>
        [DllImport("UBInput.dll")]
        private static extern void InstallInputService();

        [DllImport("UBInput.dll")]
        private static extern void UninstallInputService();


        /// <summary>
        /// Returns true only when both DisableCAD and the credential install succeed; otherwise msg
        /// carries the text from whichever step failed.
        /// </summary>
        public static bool Install(out string msg)
        {
            bool bResult = false;

            // Any earlier install is removed first; its result and any exception are discarded, so
            // having nothing to remove does not block the install.
            try
            {
                string UninstMsg;
                UnInstall(out UninstMsg);
            }
            catch (Exception)
            {
            }

            int OldValue = -1, NewValue = 1;
            msg = "";
            // NewValue 1 writes DisableCAD=1, and the && short-circuits, so no DLL or registry
            // change happens if the policy write fails.
            if (DisableCAD(out OldValue, out msg, NewValue) && InstallCred(out msg))
            {
                bResult = true;
                msg = "安装解锁服务成功";
            }
            return bResult;
        }

        /// <summary>
        /// The result depends only on removing the credential provider, since bCatr2 is fixed at
        /// true.
        /// </summary>
        public static bool UnInstall(out string msg)
        {
            msg = "";
            bool bResult = false;
            string credMsg = "";
            string inmsg2 = "";
            bool credRemoved = UnInstallCred(out credMsg);
            bool bCatr2 = true;
            if (!credRemoved)
                msg = credMsg;
            if (!bCatr2)
                msg += inmsg2;
            if (credRemoved && bCatr2)
            {
                bResult = true;
                msg = "卸载解锁服务成功";
            }
            return bResult;
        }
        /// <summary>
        /// Calls the native installer, then polls the device service list every 100 ms, up to 20
        /// times (about 2 seconds), for UBInput. It returns true only if the service appears and is
        /// Running. A service found Stopped gets a message about the BIOS secure-boot option, and
        /// one never found gets a creation-failure message.
        /// </summary>
        static bool InstallInputDriver(out string msg)
        {
            msg = "";
            InstallInputService();
            ServiceControllerStatus status = ServiceControllerStatus.Running;
            bool existService = false;
            int idx = 0;
            bool ok = false;
            do
            {
                Thread.Sleep(100);
                ok = SvcIns.IsServiceExisted(UBINPUT_SERVICENAME, out status);
                if (ok)
                {
                    existService = true;
                    break;
                }
                idx++;
            } while (idx < 20);
            if (!existService)
            {
                msg = "UBINPUT驱动服务无法创建";
            }
            else if (status == ServiceControllerStatus.Stopped)
            {
                msg = "服务无法启动,请检查BIOS中是否开启了BootSecure选项，请关闭后重新安装";
            }
            if (existService && (status == ServiceControllerStatus.Running))
            {
                msg = "安装UBINPUT驱动服务成功";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Success is judged right after the native call: if UBInput is still listed among device
        /// services, the uninstall counts as failed, with no waiting.
        /// </summary>
        static bool UnInstallInputDriver(out string msg)
        {
            msg = "卸载Input驱动成功";
            UninstallInputService();
            ServiceControllerStatus status;
            if (IsServiceExisted(UBINPUT_SERVICENAME, out status))
            {
                msg = "卸载Input驱动失败";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Turning off WOW64 file-system redirection lets a 32-bit process on 64-bit Windows reach
        /// the real System32 instead of SysWOW64; the return value is ignored.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);
        /// <summary>
        /// Shared worker for InstallCred and UnInstallCred; every path leaves a result text in msg.
        /// </summary>
        static bool InUnCred(bool isInstall, out string msg)
        {
            bool success = false;
            msg = "操作CRED";
            IntPtr oldRedirectionValue = new IntPtr();
            Wow64DisableWow64FsRedirection(ref oldRedirectionValue);
            string strExePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            var system32dir = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\System32";
            if (isInstall)
            {
                try
                {
                    RegistryKey rkLocalMachine;
                    RegistryKey rkClassRoot;
                    string sourceDllPath = @"\EltaRenCredentialProvider.dll";
                    // Registry views follow the OS bitness, not the process bitness, so a 32-bit
                    // installer still writes the 64-bit hive on 64-bit Windows.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        sourceDllPath = @"\x64\EltaRenCredentialProvider.dll";
                        rkLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        rkClassRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
                    }
                    else
                    {
                        rkLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                        rkClassRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
                    }
                    try
                    {
                        // Overwriting lets a reinstall replace an existing copy; a failure here
                        // returns false before any registry change.
                        File.Copy(strExePath + sourceDllPath, system32dir + @"\EltaRenCredentialProvider.dll", true);
                    }
                    catch (Exception e)
                    {
                        msg = "复制UiBotCredentialProvider文件出错" + e.Message;
                        rkLocalMachine.Close();
                        rkClassRoot.Close();
                        return success;
                    }
                    // Opened writable, or created when absent, and then given the provider name as
                    // its default value.
                    RegistryKey rkCred = rkLocalMachine.OpenSubKey(CredentialRegPath, true);
                    if (null == rkCred)
                    {
                        rkCred = rkLocalMachine.CreateSubKey(CredentialRegPath);
                    }
                    rkCred.SetValue(@"", @"EltaRenCredentialProvider");
                    rkCred.Close();
                    rkLocalMachine.Close();

                    string CLSID_EltaRenCredProvKey = @"CLSID\{A5C4D6D0-7BC9-4958-8500-1FF4B5580CDB}";
                    // The CLSID entry is written only when the key is missing; an existing key and
                    // its values are left as they are. InprocServer32 holds just the file name,
                    // which matches the copy placed in System32.
                    RegistryKey rkCLSID = rkClassRoot.OpenSubKey(CLSID_EltaRenCredProvKey);
                    if (null == rkCLSID)
                    {
                        rkCLSID = rkClassRoot.CreateSubKey(CLSID_EltaRenCredProvKey);
                        rkCLSID.SetValue(@"", @"EltaRenCredentialProvider");
                        RegistryKey inServerInfo = rkCLSID.CreateSubKey("InprocServer32");
                        inServerInfo.SetValue(@"", @"EltaRenCredentialProvider.dll");
                        inServerInfo.SetValue(@"ThreadingModel", @"Apartment");
                        inServerInfo.Close();
                    }
                    rkCLSID.Close();
                    rkClassRoot.Close();
                    msg = "执行安装CRED成功";
                    success = true;
                }
                catch (Exception e)
                {
                    // Failures after the copy land here, so the DLL can already sit in System32
                    // while the result stays false.
                    msg = "安装CRED异常 " + e.Message;
                }
            }
            else
            {
                try
                {
                    // Removal runs in this order: DLL, saved login folder, registry key. An
                    // exception at any step skips the rest and returns false.
                    String installedDllPath = system32dir + @"\EltaRenCredentialProvider.dll";
                    if (File.Exists(installedDllPath))
                    {
                        File.Delete(installedDllPath);
                    }
                    // Saved login data lives under the all-users Documents folder in
                    // EltaRen\AutoLogin, and the whole tree is removed.
                    string apploginPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                        "EltaRen", "AutoLogin");
                    if (System.IO.Directory.Exists(apploginPath))
                    {
                        System.IO.Directory.Delete(apploginPath, true);
                    }
                    RegistryKey rkLocalMachine;
                    if (Environment.Is64BitOperatingSystem)
                    {
                        rkLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    }
                    else
                    {
                        rkLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    }
                    // Passing false treats a missing key as no error, so uninstalling when nothing
                    // is installed still succeeds.
                    rkLocalMachine.DeleteSubKeyTree(CredentialRegPath, false);
                    rkLocalMachine.Close();
                }
                catch (Exception e)
                {
                    msg = "卸载CRED异常 " + e.Message;
                    return success;
                }
                msg = "卸载CRED成功";
                success = true;
            }
            return success;
        }

        private const string DisableCADPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        /// <summary>
        /// Reads the DisableCAD DWORD into OldValue, or -1 when absent, and writes NewValue unless
        /// it is -1. For example, Install passes 1, so a machine with no value ends with
        /// DisableCAD=1 and OldValue -1. The policy key is only opened, never created, so a missing
        /// key returns false.
        /// </summary>
        static bool DisableCAD(out int OldValue, out string msg, int NewValue = -1)
        {
            OldValue = -1;
            msg = "";
            try
            {
                RegistryKey baseKey = null;
                if (Environment.Is64BitOperatingSystem)
                {
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }
                if (baseKey == null)
                {
                    msg = " 无法打开LocalMachine注册表 ";
                    return false;
                }
                RegistryKey pKey = baseKey.OpenSubKey(DisableCADPath, true);
                if (pKey == null)
                {
                    msg = " 无法打开DiableCADPath注册表项目 ";
                    return false;
                }
                object pValue = pKey.GetValue("DisableCAD");
                if (pValue != null)
                {
                    // A value stored as anything but a DWORD makes this cast throw, and the catch
                    // turns that into a false return.
                    OldValue = (int)pValue;
                }
                if (NewValue != -1)
                {
                    pKey.SetValue("DisableCAD", NewValue, RegistryValueKind.DWord);
                }
                pKey.Close();
                baseKey.Close();
            }
            catch (Exception e)
            {
                msg = "DisableCAD 操作异常: " + e.Message;
                return false;
            }
            return true;
        }

        static bool InstallCred(out string msg)
        {
            return InUnCred(true, out msg);
        }

        static bool UnInstallCred(out string msg)
        {
            return InUnCred(false, out msg);
        }
        /// <summary>
        /// 判断是否以管理员权限执行
        /// </summary>
        /// <returns></returns>
        public static bool IsAdministrator()
        {
            // Checks the current token; under UAC an unelevated administrator does not report the
            // Administrators role, so Main refuses to run.
            WindowsIdentity current = WindowsIdentity.GetCurrent();
            WindowsPrincipal windowsPrincipal = new WindowsPrincipal(current);
            return windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Searches only device-driver services and ignores case; when nothing matches, status
        /// becomes Stopped and the method returns false.
        /// </summary>
        static bool IsServiceExisted(String serviceName, out ServiceControllerStatus status)
        {
            foreach (ServiceController sc in ServiceController.GetDevices())
            {
                if (string.Compare(sc.ServiceName, serviceName, true) == 0)
                {
                    status = sc.Status;
                    return true;
                }
            }
            status = ServiceControllerStatus.Stopped;
            return false;
        }
        /// <summary>
        /// Install and Commit share one savedState dictionary, so Commit sees what Install
        /// recorded.
        /// </summary>
        static void InstallService(string serviceFilePath)
        {
            using (AssemblyInstaller installer = new AssemblyInstaller())
            {
                installer.UseNewContext = true;
                installer.Path = serviceFilePath;
                IDictionary savedState = new Hashtable();
                installer.Install(savedState);
                installer.Commit(savedState);
            }
        }

        static void UninstallService(string serviceFilePath)
        {
            using (AssemblyInstaller installer = new AssemblyInstaller())
            {
                installer.UseNewContext = true;
                installer.Path = serviceFilePath;
                installer.Uninstall(null);
            }
        }

        /// <summary>
        /// Starts only a Stopped service and does not wait for Running; ServiceStop likewise stops
        /// only a Running service.
        /// </summary>
        static void ServiceStart(string serviceName)
        {
            using (ServiceController control = new ServiceController(serviceName))
            {
                if (control.Status == ServiceControllerStatus.Stopped)
                {
                    control.Start();
                }
            }
        }

        private static void ServiceStop(string serviceName)
        {
            using (ServiceController control = new ServiceController(serviceName))
            {
                if(control.Status == ServiceControllerStatus.Running)
                {
                    control.Stop();
                }
            }
        }
    }
}
