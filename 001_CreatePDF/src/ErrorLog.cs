/*
 * Appends one error entry (local timestamp and title, message, stack trace, then a blank line) to
 * a text file, discarding any failure to write.
 */
using System;
using System.IO;

namespace SignLog
{
    public static class ErrorLog
    {
        /// <summary>Appends an entry to the log file; never throws.</summary>
        public static void WriteToErrorLog(string path, string message, string stackTrace, string title)
        {
            try
            {
                // AppendAllText creates the file when it is absent; the date is day/month/year in
                // 24-hour time.
                File.AppendAllText(path, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + title + Environment.NewLine
                    + message + Environment.NewLine + stackTrace + Environment.NewLine + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
