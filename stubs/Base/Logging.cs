// Stand-in for the maker's logging libraries: Maps.LoggingService (Log.Info/Warning/Error/Trace) and Maps.Common.Utils.Logging (Log.Write/WriteException, LogSeverity). Each entry is one line on standard error.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Maps.LoggingService
{
    /// <summary>The application log. <paramref name="sender"/> is the object (or type) that logs.</summary>
    public static class Log
    {
        public static void Trace(object sender, string message, [CallerMemberName] string methodName = null, params object[] args) =>
            LogLine.Write("TRACE", sender, methodName, message, args, null);

        public static void Info(object sender, string message, [CallerMemberName] string methodName = null, params object[] args) =>
            LogLine.Write("INFO", sender, methodName, message, args, null);

        public static void Warning(object sender, string message, Exception exception = null, [CallerMemberName] string methodName = null, params object[] args) =>
            LogLine.Write("WARNING", sender, methodName, message, args, exception);

        public static void Error(object sender, string message, Exception exception = null, [CallerMemberName] string methodName = null, params object[] args) =>
            LogLine.Write("ERROR", sender, methodName, message, args, exception);
    }

    internal static class LogLine
    {
        /// <summary>Writes "time LEVEL [source.method] message | exception" as one line.</summary>
        public static void Write(string level, object sender, string methodName, string message, object[] args, Exception exception)
        {
            string text = message ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try
                {
                    text = string.Format(CultureInfo.CurrentCulture, text, args);
                }
                catch (FormatException)
                {
                    text = text + " " + string.Join(", ", args);
                }
            }

            string source = sender == null ? null : sender is Type type ? type.Name : sender is string s ? s : sender.GetType().Name;
            if (!string.IsNullOrEmpty(methodName))
            {
                source = source == null ? methodName : source + "." + methodName;
            }

            WriteRaw(level, source, text, exception);
        }

        public static void WriteRaw(string level, string source, string text, Exception exception)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level
                          + (string.IsNullOrEmpty(source) ? string.Empty : " [" + source + "]") + " " + text;
            if (exception != null)
            {
                line += " | " + exception.GetType().Name + ": " + exception.Message;
            }

            Console.Error.WriteLine(line.Replace("\r", " ").Replace("\n", " "));
        }
    }
}

namespace Maps.Common.Utils.Logging
{
    /// <summary>Severity of a log entry.</summary>
    public enum LogSeverity
    {
        Critical,
        Error,
        Warning,
        Information
    }

    /// <summary>The general-purpose log.</summary>
    public static class Log
    {
        public static void Write(string message, LogSeverity severity, string category = null, string source = null) =>
            Maps.LoggingService.LogLine.WriteRaw(severity.ToString().ToUpperInvariant(), Join(category, source), message, null);

        public static void WriteException(string message, string category, string source, Exception exception) =>
            Maps.LoggingService.LogLine.WriteRaw("ERROR", Join(category, source), message, exception);

        private static string Join(string category, string source) =>
            string.IsNullOrEmpty(category) ? source : string.IsNullOrEmpty(source) ? category : category + "/" + source;
    }
}
