/*
 * Appends log entries to text files under LogPath, with one subfolder per LogType and one file per
 * day. Each write builds a header with the current time, the message and, for errors, a stack
 * trace, then appends it under a lock so writers on different threads do not interleave within one
 * instance. Write failures are swallowed, but folder creation happens before the try and can
 * throw.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;

namespace Updater.Logging
{
    public class Log : ILog
    {
        private readonly object _async_log = new object();
        /// <summary>
        /// The default folder is autoupdate_log beside CommonConst.Host_Exec_Path, or beside the
        /// app's base directory when that is null.
        /// </summary>
        public string LogPath { get; set; } = Path.Combine(CommonConst.Host_Exec_Path ?? AppDomain.CurrentDomain.BaseDirectory, "autoupdate_log");
        public Log(string logPath)
        {
            this.LogPath = logPath;
            if (!Directory.Exists(LogPath))
            {
                Directory.CreateDirectory(LogPath);
            }
        }
        public Log()
        {

        }
        /// <summary>
        /// Picks the LogPath\Error, Info or Debug folder and creates it if needed. It names the
        /// file by today's date in yyyy-MM-dd form, so all entries of one day and type share a
        /// file.
        /// </summary>
        private string GetFileName(LogType logType)
        {
            // A folder passed to the constructor or set on LogPath is kept; only a null one falls back.
            LogPath = LogPath ?? Path.Combine(CommonConst.Host_Exec_Path ?? AppDomain.CurrentDomain.BaseDirectory, "autoupdate_log");

            string complete_path = string.Empty;

            switch (logType)
            {
                case LogType.Error:
                    complete_path = Path.Combine(this.LogPath, "Error");
                    break;
                case LogType.Info:
                    complete_path = Path.Combine(this.LogPath, "Info");
                    break;
                case LogType.Debug:
                    complete_path = Path.Combine(this.LogPath, "Debug");
                    break;

            }
            if (!Directory.Exists(complete_path))
            {
                Directory.CreateDirectory(complete_path);
            }
            return Path.Combine(complete_path, DateTime.Now.Date.ToString("yyyy-MM-dd") + ".log");
        }

        private void WriteLog(LogMsg msg, LogType logType)
        {
            lock (_async_log)
            {
                string fileName = GetFileName(logType);
                try
                {
                    StringBuilder msgSb = new StringBuilder();
                    msgSb.Append(Environment.NewLine);
                    msgSb.Append($"-------------------------------------- 当前时间：{DateTime.Now} --------------------------------- ");
                    msgSb.Append($" {Environment.NewLine}  msg: {msg.Msg} {Environment.NewLine}");
                    if (logType == LogType.Error)
                    {
                        // The stack trace comes from the exception passed into LogMsg and is blank
                        // when there was none.
                        msgSb.Append($" exception ： {msg?.InnerException?.StackTrace} {Environment.NewLine}");
                    }
                    // AppendText creates the file on the first write of each day.
                    using (StreamWriter sw = File.AppendText(fileName))
                    {
                        sw.WriteLine(msgSb.ToString());
                    }
                }
                catch (Exception)
                {
                }
            }
        }


        public void Debug(LogMsg debug)
        {
            WriteLog(debug, LogType.Debug);
        }

        public void Error(LogMsg error)
        {
            WriteLog(error, LogType.Error);
        }

        public void ErrorException(Exception exception)
        {
        }

        public void Info(LogMsg info)
        {
            WriteLog(info, LogType.Info);
        }
    }
}
