/*
 * Defines the log levels and the logger contract that parsers and the console write through. The
 * generic logger sends every message, with its level and tag, to standard error. Info and Warning
 * are shortcuts to Log.
 */
using System;

namespace CALRIVIO.Parsers.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
    }

    public interface ICalrivioLogger
    {
        void Log(LogLevel level, string tag, string text, Exception exception);
        void Info(string tag, string text);
        void Warning(string tag, string text, Exception exception);
    }

    /// <summary>Writes each message to standard error with its level and tag.</summary>
    public class CalrivioGenericLogger : ICalrivioLogger
    {
        public void Log(LogLevel level, string tag, string text, Exception exception)
        {
            // The lock keeps messages from several threads on separate lines. Example: "[Error]
            // CalrivioConsole: No parser recognizes the input".
            lock (Console.Error)
                Console.Error.WriteLine(exception == null ? $"[{level}] {tag}: {text}" : $"[{level}] {tag}: {text}: {exception}");
        }

        /// <summary>
        /// Info never carries an exception.
        /// </summary>
        public void Info(string tag, string text) => Log(LogLevel.Info, tag, text, null);

        public void Warning(string tag, string text, Exception exception) => Log(LogLevel.Warning, tag, text, exception);
    }
}
