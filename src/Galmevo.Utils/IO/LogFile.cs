using System;
using System.IO;

namespace Galmevo.Utils.IO
{
    public enum LogLevel
    {
        DEBUG,
        INFO,
        ERROR
    }

    /// <summary>
    /// A plain text log: one line per entry, with the time and the level, appended to <see cref="FileName"/>.
    /// </summary>
    public static class LogFile
    {
        private static readonly object _Lock = new object();

        /// <summary>The log file; by default EVLibrary.log in the user's temporary folder.</summary>
        public static string FileName { get; } = Path.Combine(Path.GetTempPath(), "EVLibrary.log");

        public static void Add(LogLevel level, string message)
        {
            lock (_Lock)
            {
                try
                {
                    File.AppendAllText(FileName, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
                }
                catch (IOException)
                {
                    // a log that can't be written must not stop the program
                }
            }
        }
    }
}
