using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Types.Settings.ServiceRegistry;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Exceptions;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Providers;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings;
using ZENMETRA.Platform.Services.Hosting.Resource;

namespace ZENMETRA.Platform.Services.Hosting.ServiceRegistry
{
    /// <summary>
    /// Factory class for creation service registery provider object
    /// </summary>
    internal class ServiceRegistryProviderFactory
    {
        /// <summary>
        /// Factory method for creating service registry provider instance
        /// </summary>
        /// <param name="settings">Service registry settings</param>
        /// <returns>new instance of service registry provider depend on what is specified in settings</returns>
        internal static IServiceRegistryProvider CreateServiceProvider(ServiceRegistrySettings settings)
        { 
           // Always returns the Eureka provider, whatever the settings contain. The settings are
           // still passed on because they supply the registry address, the eviction duration and
           // the heartbeat interval.
           return new EurekaServiceRegistryProvider(settings);
        }
    }
}
