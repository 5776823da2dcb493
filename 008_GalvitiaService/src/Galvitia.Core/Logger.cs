using System;
using System.IO;

namespace Galvitia.Core
{
    /// <summary>
    /// Appends timestamped lines to log files in the cache folder: the program's own log, and
    /// separate logs for the whiteboard link and AirServer output.
    /// </summary>
    public static class Logger
    {
        private const string MainLog = "Galvitia.log";
        private const string WhiteboardLog = "Whiteboard.log";
        private const string AirserverLog = "AirServer.log";

        private static readonly object _lock = new object();

        public static void Debug(string message) => Write(MainLog, "DEBUG", message);

        public static void Info(string message) => Write(MainLog, "INFO", message);

        public static void Warn(string message) => Write(MainLog, "WARN", message);

        public static void Error(Exception exception, string message) => Write(MainLog, "ERROR", message, exception);

        public static void Fatal(Exception exception, string message) => Write(MainLog, "FATAL", message, exception);

        public static void Memory(string message) => Write(MainLog, "MEMORY", message);

        public static void DebugWhiteboard(string message) => Write(WhiteboardLog, "DEBUG", message);

        public static void InfoWhiteboard(string message) => Write(WhiteboardLog, "INFO", message);

        public static void WarnWhiteboard(string message) => Write(WhiteboardLog, "WARN", message);

        public static void ErrorWhiteboard(Exception exception, string message) => Write(WhiteboardLog, "ERROR", message, exception);

        public static void InfoAirserver(string message) => Write(AirserverLog, "INFO", message);

        public static void ErrorAirserver(string message) => Write(AirserverLog, "ERROR", message);

        /// <summary>
        /// Logging never throws: a line that cannot be written is dropped.
        /// </summary>
        private static void Write(string fileName, string level, string message, Exception exception = null)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
                if (exception != null)
                {
                    line += Environment.NewLine + exception;
                }

                lock (_lock)
                {
                    Directory.CreateDirectory(ConstantData.CacheFolder);
                    File.AppendAllText(Path.Combine(ConstantData.CacheFolder, fileName), line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
