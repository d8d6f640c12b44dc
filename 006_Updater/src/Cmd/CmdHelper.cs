/*
 * Runs one command line through a hidden cmd.exe whose working directory is the system temp
 * folder. It writes the command to standard input and returns everything cmd writes to standard
 * output as one string, or an empty string if starting or talking to the process throws.
 */
using System;
using System.Diagnostics;

namespace Updater.Cmd
{
    public class CmdHelper
    {
        /// <summary>
        /// ReadToEnd returns only once cmd closes its output, so the command has to make cmd exit;
        /// InnoDecompress appends "&amp;exit" for this.
        /// </summary>
        public static string RunCmd(string cmd)
        {

            Process p = null;
            try
            {
                p = new Process();
                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = "cmd.exe";         
                start.UseShellExecute = false;      
                start.WorkingDirectory =System.IO.Path.GetTempPath();
                start.RedirectStandardInput = true; 
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                start.CreateNoWindow = true;            
                p.StartInfo = start;

                p.Start();
                // Standard error is read asynchronously with no handler attached, so its text is
                // dropped rather than left to fill the pipe.
                p.BeginErrorReadLine();
                p.StandardInput.WriteLine(cmd);
                p.StandardInput.AutoFlush = true;
                return p.StandardOutput.ReadToEnd();
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                if (p != null)
                {
                    // On both the normal and the exception path, this waits for cmd to exit before
                    // releasing the process.
                    p.WaitForExit();
                    p.Close();
                }
            }
        }


    }
}
