/*
 * Drives ServiceHealthInitializer through monitoring on, off, and on again followed by
 * StopMonitoring, checking the shared NHealthMonitor singleton each time. The captured trace must
 * show the WcfHost process type and the name and version of both the test and hosting assemblies.
 */
using Xunit;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Health;
using ZENMETRA.Monitoring.Types.Settings;
using ZENMETRA.Platform.Services.Hosting.Health;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    public class HealthTests
    {
        [Fact]
        public void MonitoringReportsWcfHostAndAssemblyVersionsUntilTurnedOff()
        {
            var initializer = new ServiceHealthInitializer();
            using (var trace = new TraceCapture())
            {
                initializer.StartMonitoringOrUpdateSettings(GetType().Assembly, new HealthSettings { EnableMonitoring = true });
                Assert.True(NSingleton<NHealthMonitor>.Instance().IsStarted());
                // Waits because the health check line can appear after the start call returns.
                Loopback.WaitFor(() => trace.Text.Contains("Health check"));
                Assert.Contains("ProcessType: WcfHost", trace.Text);
                Assert.Contains("ZENMETRA.Platform.Services.Hosting.Tests 1.0.0.0", trace.Text);
                Assert.Contains("ZENMETRA.Platform.Services.Hosting 1.0.0.0", trace.Text);

                // The same call with monitoring disabled stops the running monitor.
                initializer.StartMonitoringOrUpdateSettings(GetType().Assembly, new HealthSettings { EnableMonitoring = false });
                Assert.False(NSingleton<NHealthMonitor>.Instance().IsStarted());
                Assert.Contains("Stop monitoring", trace.Text);
            }

            initializer.StartMonitoringOrUpdateSettings(GetType().Assembly, new HealthSettings { EnableMonitoring = true });
            // Outside the capture, StopMonitoring stops a monitor that the settings call started.
            initializer.StopMonitoring();
            Assert.False(NSingleton<NHealthMonitor>.Instance().IsStarted());
        }
    }
}
