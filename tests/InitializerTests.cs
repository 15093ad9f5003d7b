/*
 * Checks NThreadSafeStaticInitializer through a subclass that counts each overridden step.
 * Initialization steps run once however many threads call them, and a step that threw runs again
 * on the next call. StartManager and StopManager run the managers on the first start and the
 * matching last stop. The manager test also supplies health and registry settings and checks,
 * through the health monitor and a local registry server, that both start and stop with the
 * manager.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using EurekaServer;
using Xunit;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Types.Settings.ServiceRegistry;
using ZENMETRA.Health;
using ZENMETRA.Monitoring.Types.Settings;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    public class CountingInitializer : NThreadSafeStaticInitializer
    {
        /// <summary>
        /// The initialization counters use Interlocked because the first test calls them from
        /// parallel threads.
        /// </summary>
        public int Settings, Localization, Trace, Dal, Starts, Stops;
        public bool DalFails;
        public HealthSettings Health;
        public ServiceRegistrySettings Registry;
        public ServiceRegistryInstanceInfo Instance;

        protected override void DoInitializeLocalization() { Interlocked.Increment(ref Localization); }
        protected override void DoInitializeSettings() { Interlocked.Increment(ref Settings); }
        protected override void DoInitializeTrace() { Interlocked.Increment(ref Trace); }
        protected override void DoStartManager() { Starts++; }
        protected override void DoStopManager() { Stops++; }
        protected override HealthSettings GetServiceHealthSettings() { return Health; }
        protected override ServiceRegistrySettings GetServiceRegistrySettings() { return Registry; }
        protected override ServiceRegistryInstanceInfo GetInstanceInfoForServiceRegistry() { return Instance; }

        protected override void DoInitializeDAL()
        {
            Interlocked.Increment(ref Dal);
            if (DalFails)
            {
                // Clears the flag before throwing, so only the first DAL call fails and the next
                // call can succeed.
                DalFails = false;
                throw new InvalidOperationException("database is down");
            }
        }
    }

    public class InitializerTests
    {
        [Fact]
        public void EachStepRunsOnceHoweverManyThreadsCallIt()
        {
            var initializer = new CountingInitializer();
            // Eight parallel iterations each call all three steps, and every counter must still
            // end at 1.
            Parallel.For(0, 8, i =>
            {
                initializer.InitializeSettings();
                initializer.InitializeTrace();
                initializer.InitializeDAL();
            });

            // Localization is never called directly, yet it counts 1, so one of the three called
            // steps runs it.
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { initializer.Settings, initializer.Localization, initializer.Trace, initializer.Dal });
        }

        [Fact]
        public void StepThatThrewRunsAgain()
        {
            var initializer = new CountingInitializer { DalFails = true };
            Assert.Throws<InvalidOperationException>(() => initializer.InitializeDAL());
            // Runs again after the throw; the third call is skipped, so Dal ends at 2, not 3.
            initializer.InitializeDAL();
            initializer.InitializeDAL();

            Assert.Equal(2, initializer.Dal);
        }

        [Fact]
        public void ManagersStartWithTheSuppliedSettingsAndStopOnTheLastStop()
        {
            using (var registry = new EurekaRegistryServer(Loopback.FreePort()))
            {
                var initializer = new CountingInitializer
                {
                    Health = new HealthSettings { EnableMonitoring = true },
                    Registry = new ServiceRegistrySettings { EnableServiceRegistry = true, ServiceRegistryAddr = registry.Address },
                    Instance = new ServiceRegistryInstanceInfo { AppName = "ORDERS", HostName = "127.0.0.1", VipAddress = "orders" }
                };
                // The instance URL that the registration is expected to create on the registry.
                var instanceUrl = registry.Address + "apps/ORDERS/127.0.0.1:orders:2023";

                initializer.StartManager();
                // A second start does not run DoStartManager again.
                initializer.StartManager();
                Assert.Equal(1, initializer.Starts);
                Assert.True(NSingleton<NHealthMonitor>.Instance().IsStarted());
                Assert.Equal(HttpStatusCode.OK, Loopback.Send(System.Net.Http.HttpMethod.Get, instanceUrl).StatusCode);

                // This first stop matches the second start, so nothing is stopped yet.
                initializer.StopManager();
                Assert.Equal(0, initializer.Stops);
                Assert.True(NSingleton<NHealthMonitor>.Instance().IsStarted());

                // The last stop runs DoStopManager, stops the monitor and removes the registry
                // instance, which then answers NotFound.
                initializer.StopManager();
                Assert.Equal(1, initializer.Stops);
                Assert.False(NSingleton<NHealthMonitor>.Instance().IsStarted());
                Assert.Equal(HttpStatusCode.NotFound, Loopback.Send(System.Net.Http.HttpMethod.Get, instanceUrl).StatusCode);
            }
        }
    }
}
