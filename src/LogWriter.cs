using System;
using System.IO;

namespace LogWriterUtility
{
    /// <summary>
    /// Appends time-stamped lines to a log file kept beside the program. The form's tasks and its
    /// UI thread share one instance, so appends are serialised.
    /// </summary>
    public class LogWriter
    {
        private static readonly object sync = new object();
        private readonly string path;

        public LogWriter(string fileName)
        {
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        /// <summary>
        /// Appends one line; with echo set, the line is written to the console too.
        /// </summary>
        public void LogWrite(string logMessage, bool echo)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + logMessage;
            lock (sync)
                File.AppendAllText(path, line + Environment.NewLine);
            if (echo)
                Console.WriteLine(line);
        }
    }
}
