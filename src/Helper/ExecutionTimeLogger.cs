/*
 * Logs the start of an operation when constructed, then times it with a stopwatch started after
 * that log entry. The end is logged with the elapsed time when Stop is called, or on Dispose if
 * the stopwatch is still running, so a using block logs the end once.
 */
using System;
using System.Diagnostics;

using Rendario.Applications.Perseus.Plugin.TEM.Manager.Properties;

using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
    public sealed class ExecutionTimeLogger : IDisposable
    {
        public ExecutionTimeLogger(string operationDescription, string loggingOriginator)
        {
            operationToLog = operationDescription;
            logOriginator = loggingOriginator;
            Log.Info(this, string.Format(Resources.ExecutionTimeLogger_ExecutionTimeLogger_Starting, operationToLog));
            stopwatch = Stopwatch.StartNew();
        }

        public void Stop()
        {
            stopwatch.Stop();

            string formattedTime = Format(stopwatch.Elapsed);

            Log.Info(this, string.Format(Resources.ExecutionTimeLogger_Stop_Ended, operationToLog, formattedTime));
        }

        public TimeSpan ExecutionTime => stopwatch.Elapsed;

        public void Dispose()
        {
            // After an explicit Stop this check skips a second end entry.
            if (stopwatch.IsRunning)
            {
                Stop();
            }
        }

        internal static string Format(TimeSpan timeSpan)
        {
            // Hours are not wrapped at 24: 1 day, 2 h, 3 min, 4.005 s formats as "26:03:04.005".
            return $"{(int)timeSpan.TotalHours:00}:{timeSpan.Minutes:00}:{timeSpan.Seconds:00}.{timeSpan.Milliseconds:000}";
        }

        private readonly string logOriginator;
        private readonly string operationToLog;
        private readonly Stopwatch stopwatch;
    }
}
