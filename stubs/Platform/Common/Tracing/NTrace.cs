// Stand-in for ZENMETRA.Common's tracing (outside platform code, not available here).
using System;
using System.IO;
using System.Threading;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Types.Utils.Process;
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.Common.Utils.Diagnostics.Tracing
{
    public class NTraceSettings
    {
    }

    public static class NTraceUtils
    {
        public static string GetBaseExceptionMessage(Exception ex)
        {
            return ex.GetBaseExceptionMessage();
        }
    }

    /// <summary>
    /// Writes every entry to the console with its time and level and, once configured, to
    /// NTrace.log under RootPath. The thread's process context, when one is set, goes with it.
    /// </summary>
    public class NTrace : NSingleton<NTrace>
    {
        private readonly object _lock = new object();
        private string _logFile;

        public static string RootPath { get; set; }

        public static NTraceSettings TraceSettings { get; set; }

        /// <summary>
        /// Points the log file at RootPath; without force an earlier configuration is kept.
        /// </summary>
        public void Configure(bool force)
        {
            lock (_lock)
            {
                if ((force || _logFile.NotAssigned()) && RootPath.Assigned())
                {
                    _logFile = Path.Combine(RootPath, "NTrace.log");
                }
            }
        }

        /// <param name="withThreadId">whether the entry names the managed thread that wrote it</param>
        public void Info(string message, bool withThreadId = true)
        {
            Write("INFO", message, withThreadId);
        }

        public void Warn(string message, bool withThreadId = true)
        {
            Write("WARN", message, withThreadId);
        }

        public void Error(string message, bool withThreadId = true)
        {
            Write("ERROR", message, withThreadId);
        }

        public void Error(Exception ex, bool withThreadId = true)
        {
            Write("ERROR", ex.ToString(), withThreadId);
        }

        private void Write(string level, string message, bool withThreadId)
        {
            var context = NSingleton<NProcess>.Instance().Provider.ProcessId;
            var entry = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}{3} {4}", DateTime.Now, level,
                withThreadId ? " [" + Thread.CurrentThread.ManagedThreadId + "]" : string.Empty,
                context.Assigned() ? " (" + context + ")" : string.Empty, message);

            lock (_lock)
            {
                Console.WriteLine(entry);

                if (_logFile.Assigned())
                {
                    File.AppendAllText(_logFile, entry + Environment.NewLine);
                }
            }
        }
    }
}
