/*
 * Unpacks an Inno Setup executable with innounp via CmdHelper, returning cmd's output.
 */
using System;
using Updater.Cmd;

namespace Updater.DecompressionSetup.Inno
{
  public  class InnoDecompress:IDecompressionBase
    {
        public string Decompress(string exePath)
        {
            // Quotes are stripped from the path so it stays one quoted argument, and "&exit" lets
            // RunCmd's read finish.
            string command = string.Format("innounp -x -y \"{0}\"&exit", exePath?.Replace("\"", ""));
            return CmdHelper.RunCmd(command);
        }
    }
}
