/*
 * Formats each log line with the time, a padded level and the managed thread id, sends it to Trace
 * and appends it to ElbeZo.log under Settings.RootDirectory. Debug, Info and Error all go through
 * Write; ExceptionPublisher logs through Error, and DebugTimer reports elapsed milliseconds
 * through Debug.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Writes log lines to ElbeZo.log in Settings.RootDirectory and to Trace.</summary>
    public static class VPLogger
    {
        /// <summary>
        /// Shared by every Write so that appends from several threads of this process do not
        /// interleave in the file.
        /// </summary>
        private static readonly object fileLock = new object();

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(Exception ex)
        {
            // A null exception still logs a line, because string.Format renders the null message
            // as empty text.
            Write("ERROR", ex?.ToString());
        }

        private static void Write(string level, string message)
        {
            // {1,-5} pads the level to five characters, so messages line up after DEBUG, INFO and
            // ERROR.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}] {3}", DateTime.Now, level,
                Thread.CurrentThread.ManagedThreadId, message);
            Trace.WriteLine(line);
            lock (fileLock)
                File.AppendAllText(Settings.RootDirectory + "ElbeZo.log", line + Environment.NewLine);
        }
    }

    public static class ExceptionPublisher
    {
        /// <summary>Logs an exception, each inner exception of an AggregateException on its own.</summary>
        public static void PublishEx(Exception ex)
        {
            if (ex is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.Flatten().InnerExceptions)
                {
                    VPLogger.Error(inner);
                }
            }
            else
            {
                VPLogger.Error(ex);
            }
        }
    }

    /// <summary>Measures a step and logs its duration when stopped.</summary>
    public class DebugTimer
    {
        private readonly string name;
        private readonly Stopwatch watch = Stopwatch.StartNew();

        public DebugTimer(string name)
        {
            this.name = name;
        }

        public void Stop()
        {
            watch.Stop();
            VPLogger.Debug(name + ": " + watch.ElapsedMilliseconds + " ms");
        }
    }
}
