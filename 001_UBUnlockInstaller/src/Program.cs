/*
 * Entry point that chooses GUI or console mode from the arguments, stops unless the process runs
 * as administrator, and runs the install or uninstall through Exec. CmdMode is shared state:
 * argument parsing sets it, and msginfo reads it later to choose between writing to the console
 * and showing a message box.
 */
using System;
using System.Windows.Forms;

namespace UBUnlockInstaller
{
    static class Program
    {
        static bool CmdMode = false;
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]

        static void Main(string[] args)
        {
            bool install = true;
            // Only -i and -u are recognised, and the last one given wins; with neither, the form
            // is shown instead.
            foreach(string arg in args)
            {
                if(arg == "-i")
                {
                    CmdMode = true;
                    install = true;
                }
                else if(arg =="-u")
                {
                    CmdMode = true;
                    install = false;
                }
            }
            if (!SvcIns.IsAdministrator())
            {
                msginfo("错误", "需要右键以管理员身份运行");
                return;
            }
            if (!CmdMode)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new InstallerForm() { StartPosition = FormStartPosition.CenterScreen });
            }
            else
            {
                Exec(install);
            }

        }
        /// <summary>
        /// Reports the outcome and then ends the process with exit code 0 whether the step
        /// succeeded or failed, which also closes the form in GUI mode.
        /// </summary>
        public static void Exec(bool install)
        {
            bool bResult = false;
            string msg = "OK";
            string title = "成功";

            if (install)
            {
                bResult = SvcIns.Install(out msg);
            }
            else
            {
                bResult = SvcIns.UnInstall(out msg);
            }
            if (bResult)
            {
                title = "执行成功";
            }
            else
            {
                title = "执行失败";
            }
            msginfo(title, msg);
            Environment.Exit(0);
        }

        public static void msginfo(string title,string msg)
        {
            if (CmdMode)
            {
                Console.WriteLine(title + " : "+msg);
            }
            else
            {
                MessageBox.Show(msg, title);
            }
        }
    }
}
