// Stand-in for ZENMETRA.Common.Utils.Extensions (outside platform code, not available here).
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZENMETRA.Common.Localization.Resource;

namespace ZENMETRA.Common.Utils.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Not null. A boxed empty Nullable is null, so it counts as not assigned.
        /// </summary>
        public static bool Assigned(this object value)
        {
            return value != null;
        }

        public static bool NotAssigned(this object value)
        {
            return value == null;
        }

        /// <summary>
        /// Not null and not empty.
        /// </summary>
        public static bool Assigned(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool NotAssigned(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static string GetBaseExceptionMessage(this Exception ex)
        {
            var aggregate = ex as AggregateException;
            if (aggregate.Assigned())
            {
                ex = aggregate.Flatten().InnerExceptions.First();
            }

            return ex.GetBaseException().Message;
        }

        /// <summary>
        /// The source with the prefix before it, or the source unchanged when it is empty.
        /// </summary>
        public static string AddPfxIfSrcExists(this string src, string pfx)
        {
            return src.Assigned() ? pfx + src : src;
        }
    }

    public static class CommonExtensions
    {
        /// <summary>
        /// Major.Minor of the platform, carried by service names and the single-instance mutex.
        /// </summary>
        public static string GetZENMETRAVersionServiceStr()
        {
            var version = typeof(CommonExtensions).Assembly.GetName().Version;
            return version.Major + "." + version.Minor;
        }
    }

    public static class ResourceEnumExtensions
    {
        public static NTranslation Translate(this ResourceEnum value, bool showErrCodeIfExists, params object[] args)
        {
            return Translator.Translate(value, showErrCodeIfExists, args);
        }
    }

    public static class TaskLibExtensions
    {
        /// <summary>
        /// Runs the action every interval until the token is cancelled; with runAtStart the first run
        /// comes at once instead of after the first interval.
        /// </summary>
        public static Task PeriodicTask(Action action, TimeSpan interval, CancellationToken token, TaskScheduler scheduler, bool runAtStart)
        {
            return Task.Factory.StartNew(() =>
            {
                if (!runAtStart)
                {
                    token.WaitHandle.WaitOne(interval);
                }

                while (!token.IsCancellationRequested)
                {
                    action();
                    token.WaitHandle.WaitOne(interval);
                }
            }, token, TaskCreationOptions.LongRunning, scheduler);
        }

        /// <summary>
        /// Cancels the source and waits for the tasks to end (all but the one calling, which ends when
        /// it returns). A cancellation of the given token counts as closed; any other error goes to
        /// onError.
        /// </summary>
        public static void HandleTaskCancellation(this Task[] tasks, CancellationTokenSource source, CancellationToken token, Action onClosed, Action<Exception> onError)
        {
            try
            {
                source.Cancel();
                Task.WaitAll(tasks.Where(t => t.Id != Task.CurrentId).ToArray());
                onClosed();
            }
            catch (AggregateException ex)
            {
                if (ex.Flatten().InnerExceptions.All(e => e is OperationCanceledException && ((OperationCanceledException)e).CancellationToken == token))
                {
                    onClosed();
                }
                else
                {
                    onError(ex);
                }
            }
        }
    }
}
