// Stand-in for ZENMETRA.Common's singleton pattern (outside platform code, not available here).
using System;
using System.Threading;

namespace ZENMETRA.Common.Types.Patterns
{
    /// <summary>
    /// One lazily made instance per T, created once even when several threads ask at the same time.
    /// </summary>
    public class NSingleton<T> where T : new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static T Instance()
        {
            return instance.Value;
        }
    }
}
