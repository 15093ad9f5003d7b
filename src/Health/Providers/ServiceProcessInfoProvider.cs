/*
 * Process info provider that reports the process type as Asp when the process name starts with
 * w3wp, and as WcfHost otherwise.
 */
using ZENMETRA.Monitoring.Types;
using ZENMETRA.Monitoring.Types.Providers;
using ZENMETRA.Monitoring.Types.Settings;

namespace ZENMETRA.Platform.Services.Hosting.Health.Providers
{
    using System;
    using System.Diagnostics;

    using ZENMETRA.Common.Utils.Extensions;

    public class ServiceProcessInfoProvider : DefaultProcessInfoProvider
    {
        private NProcessType? processType;

        public override NProcessType ProcessType
        {
            get
            {
                // Computed on the first read and cached in the nullable field, so later reads skip
                // the process lookup; for example, a process named w3wp gives Asp.
                if ( processType.NotAssigned() )
                {
                    processType = Process.GetCurrentProcess().ProcessName.StartsWith("w3wp") ? NProcessType.Asp : NProcessType.WcfHost;
                }

                return processType.Value;
            }
        }

        public ServiceProcessInfoProvider(ProcessInfoSettings settings) : base(settings)
        {
        }
    }
}
