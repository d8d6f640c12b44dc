/*
 * Writes level-tagged lines to standard error, each naming the owning type, e.g. "[Info]
 * {CallbackManager}] text". The static EnableLogging flag silences every Logger at once.
 */
using System;

namespace NorraVio
{
 public class Logger
 {
  public static Boolean EnableLogging = true;

  public Logger(Type t)
  {
   _loggerType = t;
  }

  public void Info(String message)
  {
   if (EnableLogging)
   {
    Console.Error.WriteLine("[Info] {" + _loggerType.Name + "}] " + message);
   }
  }

  public void Error(String message)
  {
   if (EnableLogging)
   {
    Console.Error.WriteLine("[Erro] {" + _loggerType.Name + "}] " + message);
   }
  }

  public void Debug(String message)
  {
   if (EnableLogging)
   {
    Console.Error.WriteLine("[Debg] {" + _loggerType.Name + "}] " + message);
   }
  }

  private readonly Type _loggerType;
 }
}
