/*
 * Starts, restarts and stops the health monitor singleton for the service host. Starting first
 * stops a running monitor, so changed settings take effect through a restart, and the monitor is
 * started again only when settings exist and enable monitoring. Both paths throw any error the
 * monitor recorded while starting or stopping.
 */
using System.Reflection;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Health;
using ZENMETRA.Health.Types;
using ZENMETRA.Monitoring.Types.Settings;
using ZENMETRA.Platform.Services.Hosting.Health.Providers;

namespace ZENMETRA.Platform.Services.Hosting.Health
{
    public class ServiceHealthInitializer : NSingleton<ServiceHealthInitializer>
    {
        public void StartMonitoringOrUpdateSettings(Assembly assembly, HealthSettings settings)
        {
            // Stopping first means that calling this with monitoring disabled or with null
            // settings simply leaves the monitor stopped.
            StopMonitoring();

            if (settings.Assigned() && settings.EnableMonitoring)
            {
                NSingleton<NHealthMonitor>.Instance().Start<DefaultHealthProvider>(new ServiceHealthProvider(settings.Details, assembly));

                NSingleton<NTrace>.Instance().Info("Start monitoring", false);

                // The error is checked after the start trace, so "Start monitoring" is logged even
                // when starting failed.
                if (NSingleton<NHealthMonitor>.Instance().StartStopError.Assigned())
                {
                    throw NSingleton<NHealthMonitor>.Instance().StartStopError;
                }
            }
        }

        public void StopMonitoring()
        {
            if (NSingleton<NHealthMonitor>.Instance().IsStarted())
            {
                NSingleton<NHealthMonitor>.Instance().Stop();

                NSingleton<NTrace>.Instance().Info("Stop monitoring", false);

                if (NSingleton<NHealthMonitor>.Instance().StartStopError.Assigned())
                {
                    throw NSingleton<NHealthMonitor>.Instance().StartStopError;
                }
            }
        }
    }
}
