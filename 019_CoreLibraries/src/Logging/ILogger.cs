using System;
using System.Collections.Generic;

namespace CoreLibraries.Logging
{
    /// <summary>
    ///     Logger of debug information 
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        ///     Shows if error messages are enabled 
        /// </summary>
        bool IsErrorEnabled { get; }

        /// <summary>
        ///     Shows if fatal messages are enabled 
        /// </summary>
        bool IsFatalEnabled { get; }

        /// <summary>
        ///     Shows if info messages are enabled 
        /// </summary>
        bool IsInfoEnabled { get; }

        /// <summary>
        ///     Shows if trace messages are enabled 
        /// </summary>
        bool IsTraceEnabled { get; }

        /// <summary>
        ///     Shows if warn messages are enabled 
        /// </summary>
        bool IsWarnEnabled { get; }

        /// <summary>
        ///     Writes error log message 
        /// </summary>
        void Error(Exception ex, params KeyValuePair<string, object>[] args);

        /// <summary>
        ///     Writes fatal message into stream 
        /// </summary>
        void Fatal(Exception ex, params KeyValuePair<string, object>[] args);

        /// <summary>
        ///     Writes informational message into stream 
        /// </summary>
        void Info(string message, params KeyValuePair<string, object>[] args);

        /// <summary>
        ///     Writes trace message to the log 
        /// </summary>
        void Trace(string message, params KeyValuePair<string, object>[] args);

        /// <summary>
        ///     Writes warn message to the log 
        /// </summary>
        void Warn(string message, params KeyValuePair<string, object>[] args);

        /// <summary>
        /// Writes out any buffered log entries.
        /// </summary>
        void Flush();
    }
}
