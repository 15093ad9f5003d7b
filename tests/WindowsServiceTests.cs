/*
 * Tests the Windows service hosting base classes with xUnit, using small test doubles. FakeStarter
 * counts its Start and Stop calls and returns whatever success flag a test gives it.
 * OrderWindowsService hands two of these starters to the service base and exposes its protected
 * OnStart through Run. The two installer subclasses check the installers built from a service type
 * and from an overridden name and description. One test swaps console input and subscribes to a
 * static event, and it restores both in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Xunit;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.WinServiceInstaller;
using ZENMETRA.Platform.Services.Hosting.WinServices;

namespace ZENMETRA.Platform.Services.Hosting.Tests
{
    public class FakeStarter : INWcfServiceStarter
    {
        /// <summary>
        /// Value that Start returns; tests set it to false to act as an endpoint that failed to
        /// come up.
        /// </summary>
        public bool Comes = true;
        public int Starts, Stops;

        /// <summary>
        /// The service base assigns this, and the OnStart test checks that it receives the
        /// versioned service name.
        /// </summary>
        public string ServiceName { get; set; }

        public bool Start()
        {
            Starts++;
            return Comes;
        }

        public void Stop()
        {
            Stops++;
        }
    }

    public class OrderWindowsService : NWindowsService
    {
        /// <summary>
        /// Two starters let one test make a single starter fail while OnStart still succeeds, and
        /// then make both fail so OnStart throws.
        /// </summary>
        public readonly List<FakeStarter> Starters = new List<FakeStarter> { new FakeStarter(), new FakeStarter() };

        protected override string GetServiceName()
        {
            return "Order Service";
        }

        protected override IEnumerable<INWcfServiceStarter> GetWcfServiceStarter()
        {
            return Starters;
        }

        public void Run()
        {
            // Calls the protected OnStart directly with empty arguments, so tests can start the
            // service without the service control manager.
            OnStart(new string[0]);
        }
    }

    public class OrderServiceInstaller : NWindowsServiceInstaller<OrderWindowsService>
    {
    }

    public class NamedServiceInstaller : NWindowsServiceInstaller
    {
        protected override string GetBaseServiceName()
        {
            return "OrderHost";
        }

        protected override string GetInstallerDescription()
        {
            return "Order host";
        }
    }

    public class WindowsServiceTests
    {
        /// <summary>
        /// Version suffix that the expected service and installer names end with.
        /// </summary>
        private static readonly string Version = CommonExtensions.GetZENMETRAVersionServiceStr();

        [Fact]
        public void ConsoleArgumentInAnyCasePicksTheConsoleHandler()
        {
            var picked = new List<string>();
            // The first call passes "/CONSOLE" in upper case alongside another argument and must
            // pick the console callback. The second passes only "-v" and must pick the service
            // callback. The list records the order in which they were picked.
            NWindowsService.InitializeInstance(new[] { "-v", "/CONSOLE" }, () => picked.Add("console"), () => picked.Add("service"));
            NWindowsService.InitializeInstance(new[] { "-v" }, () => picked.Add("console"), () => picked.Add("service"));

            Assert.Equal(new[] { "console", "service" }, picked);
        }

        [Fact]
        public void StartConsoleStartsEveryStarterAndStopsThemOnEnter()
        {
            var starters = new[] { new FakeStarter(), new FakeStarter { Comes = false } };
            var completed = 0;
            NWindowsService.InitializationCompleted handler = () => completed++;
            NWindowsService.OnInitializationCompleted += handler;
            var input = Console.In;
            // Supplies the input that StartConsole waits for before stopping, so the test does not
            // block on the keyboard.
            Console.SetIn(new StringReader(Environment.NewLine + Environment.NewLine));
            try
            {
                using (var trace = new TraceCapture())
                {
                    // A starter with no address comes first: its host was never built, and its Stop
                    // must neither throw nor keep the others from stopping.
                    NWindowsService.StartConsole(new INWcfServiceStarter[] { new OrderStarter { Address = null }, starters[0], starters[1] });
                    Assert.Contains("Press any key to end program", trace.Text);
                }
            }
            finally
            {
                Console.SetIn(input);
                // The event is static, so removing the handler keeps it from counting completions
                // raised by other tests.
                NWindowsService.OnInitializationCompleted -= handler;
            }

            // Completion is raised once, even though one of the starters reports failure.
            Assert.Equal(1, completed);
            Assert.All(starters, s => Assert.Equal(1, s.Starts));
            Assert.All(starters, s => Assert.Equal(1, s.Stops));
        }

        [Fact]
        public void OnStartNamesEachStarterAndFailsWhenNoneCameUp()
        {
            var service = new OrderWindowsService();
            // "Order Service" is turned into a prefixed, underscore-separated service name.
            Assert.Equal("CONTOSO_Order_Service", service.ServiceName);

            service.Starters[0].Comes = false;
            service.Run();
            // Every starter gets a name, including the one that failed, and the name ends with the
            // version suffix.
            Assert.All(service.Starters, s => Assert.Equal("CONTOSO_Order_Service_" + Version, s.ServiceName));

            service.Starters[1].Comes = false;
            // Once neither starter comes up, OnStart throws.
            Assert.Throws<Exception>(() => service.Run());
        }

        [Fact]
        public void SecondSingleInstanceStartIsRefused()
        {
            Exception refused = null;
            NWindowsService.InitializeForSingleInstance(new[] { "/console" }, () =>
            {
                // The second attempt runs on another thread while the first instance is still
                // inside its console callback. Record.Exception captures the refusal instead of
                // letting it fail the test.
                var second = new Thread(() => refused = Record.Exception(() => NWindowsService.InitializeForSingleInstance(new[] { "/console" }, () => { }, () => { })));
                second.Start();
                second.Join();
            }, () => { });

            Assert.NotNull(refused);
            // Only the shape of the message is checked, because its 36-character hex section
            // changes from run to run.
            Assert.Matches("^SvcHost-1: Service Base: [0-9a-f-]{36} called with ZENMETRA.Platform.Services.Hosting$", refused.Message);
        }

        [Fact]
        public void InstallersAddTheProcessAndVersionedServiceInstallers()
        {
            var installers = new OrderServiceInstaller().Installers;
            // Index 0 is the process installer, which runs as LocalSystem; index 1 is the service
            // installer.
            Assert.Equal(ServiceAccount.LocalSystem, ((ServiceProcessInstaller)installers[0]).Account);
            var service = (ServiceInstaller)installers[1];
            Assert.Equal("CONTOSO_Order_Service_" + Version, service.ServiceName);
            Assert.Equal(service.ServiceName, service.DisplayName);
            Assert.Equal("CONTOSO Order hosting tests " + Version, service.Description);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);

            // When the base name is overridden, the service name has no version suffix. Exactly
            // one process installer is still added.
            var named = (ServiceInstaller)new NamedServiceInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("OrderHost", named.ServiceName);
            Assert.Equal("Order host", named.DisplayName);
            Assert.Single(new NamedServiceInstaller().Installers.OfType<ServiceProcessInstaller>());
        }
    }
}
