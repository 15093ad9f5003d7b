// Stand-in for ZENMETRA.Common's process context (outside platform code, not available here).
using System;

namespace ZENMETRA.Common.Types.Utils.Process
{
    public class NProcess
    {
        public NProcessInfoProvider Provider { get; } = new NProcessInfoProvider();
    }

    /// <summary>
    /// Keeps a context text for the current thread; NTrace writes it with each entry.
    /// </summary>
    public class NProcessInfoProvider
    {
        [ThreadStatic]
        private static string processId;

        public string ProcessId
        {
            get { return processId; }
        }

        public void SetProcessId(string contextInfo)
        {
            processId = contextInfo;
        }
    }
}
