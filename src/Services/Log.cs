using System;
using System.Globalization;
using System.IO;

namespace Bririto.Addin.Services
{
    /// <summary>
    /// Appends one line per entry to a log file in the user's local application data folder.
    /// Logging never throws: a line that cannot be written is dropped.
    /// </summary>
    public static class Log
    {
        private static readonly object Sync = new object();

        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bririto", "Bririto.log");

        public static void Write(string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " " + message + Environment.NewLine;
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line);
                }
            }
            catch
            {
            }
        }

        public static void Error(string context, Exception ex)
        {
            Write("ERROR " + context + ": " + ex);
        }
    }
}
