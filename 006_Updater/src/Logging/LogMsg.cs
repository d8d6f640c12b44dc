/*
 * A log entry built as an Exception so it can carry the exception that caused it; LogType picks
 * where it is written.
 */
using System;

namespace Updater.Logging
{
    public class LogMsg : Exception
    {
        public LogMsg(string msg, LogType logType, Exception exception = null) : base(msg, exception)
        {
            Msg = msg;
            LogType = logType;
        }

        public LogType LogType { get; set; }
        public string Msg { get; set; }
    }
}
