/*
 * Logging sink with one method per LogType; LogType orders Error, Info and Debug as 0 to 2.
 */
using System;

namespace Updater.Logging
{
    public interface ILog
    {
        void Error(LogMsg error);
        void ErrorException(Exception exception);
        void Info(LogMsg info);
        void Debug(LogMsg debug);
    }

    public enum LogType
    {
        Error,
        Info,
        Debug
    }
}
