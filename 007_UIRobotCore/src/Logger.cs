using System;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;

namespace UIRobotCore
{
    class Logger
    {
        private static readonly object _lock = new object();
        public static readonly Logger Instance = new Logger();

        private Logger()
        {
        }

        /// <summary>
        /// The single output point for both levels.
        /// </summary>
        private void writeLog(string s)
        {
            Console.WriteLine(s);
        }

        public void D(string module, string message, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string fileName = "")
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(module);

            sb.Append("[DEBUG],");
            // Only the file name is kept, not the caller's full source path.
            sb.Append(Path.GetFileName(fileName));
            sb.Append("(");
            sb.Append(lineNumber);
            sb.Append(")");
            sb.Append(":");
            sb.Append(message);
            writeLog(sb.ToString());
        }

        public void E(string module, string message, [CallerLineNumber] int lineNumber = 0, [CallerFilePath] string fileName = "")
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(module);

            sb.Append("[ERROR],");
            sb.Append(Path.GetFileName(fileName));
            sb.Append("(");
            sb.Append(lineNumber);
            sb.Append(")");
            sb.Append(":");
            sb.Append(message);
            writeLog(sb.ToString());
        }
    }
}
