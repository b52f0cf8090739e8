/*
 * Appends timestamped lines to spiro_export.log in the given directory, opening and closing the
 * file on every call.
 */
using System;
using System.IO;

namespace LanroFen
{
    public class Logger
    {
        private string programDataDir;

        public Logger(string dir)
        {
            programDataDir = dir;
        }

        public void LogMessage(string msg)
        {
            StreamWriter sw = null;

            if (!System.IO.File.Exists(programDataDir + @"\spiro_export.log"))
            {
                sw = new System.IO.StreamWriter(programDataDir + @"\spiro_export.log");
            }
            else
            {
                sw = File.AppendText(programDataDir + @"\spiro_export.log");
            }

            using (sw)
            {
                // The prefix uses a 12-hour clock with an AM/PM marker, and K adds the local UTC
                // offset.
                sw.Write(DateTime.Now.ToString("[MM/dd/yyyy hh:mm:ss tt K] "));
                sw.WriteLine(msg);
            }
        }
    }
}
