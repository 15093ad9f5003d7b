// Stand-in for ZENMETRA.Monitoring (the platform's process monitoring, not available here).
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using ZENMETRA.Monitoring.Interfaces;
using ZENMETRA.Monitoring.Types;
using ZENMETRA.Monitoring.Types.Settings;

namespace ZENMETRA.Monitoring.Types
{
    public enum NProcessType
    {
        Asp,
        WcfHost
    }
}

namespace ZENMETRA.Monitoring.Types.Settings
{
    [DataContract]
    public class HealthSettings
    {
        [DataMember]
        public bool EnableMonitoring { get; set; }

        [DataMember]
        public HealthDetailSettings Details { get; set; } = new HealthDetailSettings();
    }

    [DataContract]
    public class HealthDetailSettings
    {
        [DataMember]
        public ProcessInfoSettings ProcessInfoSettings { get; set; } = new ProcessInfoSettings();

        /// <summary>
        /// Seconds between health checks.
        /// </summary>
        [DataMember]
        public int CheckIntervalSecs { get; set; } = 60;
    }

    [DataContract]
    public class ProcessInfoSettings
    {
    }
}

namespace ZENMETRA.Monitoring.Interfaces
{
    public interface INInfoProvider
    {
        /// <summary>
        /// One line describing the process now.
        /// </summary>
        string GetProcessInfo();
    }
}

namespace ZENMETRA.Monitoring.Types.Providers
{
    public class DefaultProcessInfoProvider : INInfoProvider
    {
        public DefaultProcessInfoProvider(ProcessInfoSettings settings)
        {
        }

        public virtual NProcessType ProcessType
        {
            get { return NProcessType.WcfHost; }
        }

        public string GetProcessInfo()
        {
            var process = Process.GetCurrentProcess();
            return string.Format("ProcessType: {0}, Id: {1}, Name: {2}, WorkingSet: {3}, Threads: {4}, Started: {5:s}",
                ProcessType, process.Id, process.ProcessName, process.WorkingSet64, process.Threads.Count, process.StartTime);
        }
    }
}
