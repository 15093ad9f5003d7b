/*
 * Hosts an example service either as a Windows service or from a console. Main first prepares the
 * singleton initializer in a fixed order (settings, trace, DAL, then the manager). It then passes
 * the arguments and two deferred start actions to NWindowsService.InitializeInstance. One action
 * starts the shared WCF starters in the console; the other runs ExampleWindowsService under the
 * service controller. Errors from either path are traced, not rethrown, and the manager is stopped
 * whichever way the run ends. The settings come from appSettings, and the service registry is
 * switched on only when a registry address is configured.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ServiceProcess;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Types.Settings.ServiceRegistry;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Monitoring.Types.Settings;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings;
using ZENMETRA.Platform.Services.Hosting.Settings;
using ZENMETRA.Platform.Services.Hosting.WinServiceInstaller;
using ZENMETRA.Platform.Services.Hosting.WinServices;

[assembly: Guid("5b0e8f3c-2d7a-4c61-9f4e-8a1d2c3b4e5f")]
[assembly: AssemblyTitle("Example Host")]

namespace ExampleHost
{
    [DataContract]
    public class ExampleSettings : NServiceSettingsBase
    {
    }

    public class ExampleInitializer : NThreadSafeStaticInitializer
    {
        /// <summary>
        /// Null until DoInitializeSettings runs; the Get overrides below dereference it and would
        /// throw if called before InitializeSettings.
        /// </summary>
        private ExampleSettings _settings;

        protected override void DoInitializeSettings()
        {
            // The value is kept as written; GetInstanceInfoForServiceRegistry puts "http:" in
            // front of it, so it has to start with //host:port to form a valid URI.
            _settings = new ExampleSettings { RestServiceAddr = ConfigurationManager.AppSettings["RestServiceAddr"] };
            _settings.HealthSettings.EnableMonitoring = true;
            _settings.ServiceRegistrySettings.ServiceRegistryAddr = ConfigurationManager.AppSettings["ServiceRegistryAddr"];
            // A missing or empty ServiceRegistryAddr leaves registration off rather than failing,
            // so the host still runs without a registry.
            _settings.ServiceRegistrySettings.EnableServiceRegistry = !string.IsNullOrEmpty(_settings.ServiceRegistrySettings.ServiceRegistryAddr);
        }

        protected override void DoInitializeLocalization() { }
        protected override void DoInitializeTrace() { }
        protected override void DoInitializeDAL() { }
        protected override void DoStartManager() { }
        protected override void DoStopManager() { }

        protected override HealthSettings GetServiceHealthSettings()
        {
            return _settings.HealthSettings;
        }

        protected override ServiceRegistrySettings GetServiceRegistrySettings()
        {
            return _settings.ServiceRegistrySettings;
        }

        protected override ServiceRegistryInstanceInfo GetInstanceInfoForServiceRegistry()
        {
            var rest = new Uri("http:" + _settings.RestServiceAddr + "/api");
            return new ServiceRegistryInstanceInfo
            {
                AppName = "EXAMPLE",
                HostName = rest.Host,
                IpAddr = rest.Host,
                Port = rest.Port,
                VipAddress = "example",
                HomePageUrl = rest.ToString(),
                HealthCheckUrl = rest + "/ping"
            };
        }
    }

    public class ExampleWindowsService : NWindowsService
    {
        /// <summary>
        /// Static so that Main's console path and the service's GetWcfServiceStarter both get the
        /// same three starters from their Instance() calls.
        /// </summary>
        public static IEnumerable<INWcfServiceStarter> Starters()
        {
            return new INWcfServiceStarter[] { ExampleRestStarter.Instance(), ExampleServiceStarter.Instance(), ExampleDuplexStarter.Instance() };
        }

        protected override string GetServiceName()
        {
            return "Example Host";
        }

        protected override IEnumerable<INWcfServiceStarter> GetWcfServiceStarter()
        {
            return Starters();
        }
    }

    /// <summary>
    /// Lets installer tools such as InstallUtil find this installer and register
    /// ExampleWindowsService.
    /// </summary>
    [RunInstaller(true)]
    public class ExampleInstaller : NWindowsServiceInstaller<ExampleWindowsService>
    {
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            // Settings must come first, since the health and registry hooks read _settings.
            var initializer = NSingleton<ExampleInitializer>.Instance();
            initializer.InitializeSettings();
            initializer.InitializeTrace();
            initializer.InitializeDAL();
            initializer.StartManager();
            try
            {
                NWindowsService.InitializeInstance(args,
                    () => NWindowsService.StartConsole(ExampleWindowsService.Starters()),
                    () => ServiceBase.Run(new ExampleWindowsService()));
            }
            catch (Exception ex)
            {
                // The exception is only traced, so Main returns normally after a failed start.
                NTrace.Instance().Error(ex);
            }
            finally
            {
                // Runs after success and after a traced failure alike; DoStopManager is empty
                // here, so any work belongs to the base class.
                initializer.StopManager();
            }
        }
    }
}
