using System;
using System.Windows.Forms;

namespace Updater
{
    static class Program
    {
        /// <summary>
        /// Each argument NAME=value sets the CommonConst field of that name (for example
        /// VERSION=1.0,1.1 Host_Name_Full_Path=C:\app\host.exe WORKER_TYPE=1); the form gets them all too.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                var field = eq > 0 ? typeof(CommonConst).GetField(arg.Substring(0, eq)) : null;
                if (field != null)
                {
                    field.SetValue(null, Convert.ChangeType(arg.Substring(eq + 1), field.FieldType));
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FmUpdate(args));
        }
    }
}
