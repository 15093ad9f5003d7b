/*
 * Abstract base for service registry providers that implement IServiceRegistryProvider. It takes
 * the registry settings at construction and keeps them in a protected field. Every operation of
 * the interface stays abstract, so each concrete provider writes its own registration, heartbeat,
 * query and instance-state calls while reading the same settings object.
 */
using ZENMETRA.Common.Types.Settings.ServiceRegistry;
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings;

namespace ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Providers
{
    internal abstract class ServiceRegistryProviderBase : IServiceRegistryProvider
    {
        /// <summary>
        /// Assigned as given with no null check, so subclasses see whatever the caller passed, null
        /// included.
        /// </summary>
        protected ServiceRegistrySettings _settings;

        public ServiceRegistryProviderBase(ServiceRegistrySettings settings)
        {
            _settings = settings;
        }

        public abstract void RegisterService(ServiceRegistryInstanceInfo svcInfo);
        public abstract void DeregisterService(ServiceRegistryInstanceInfo svcInfo);
        public abstract void SendHeartBeatFor(ServiceRegistryInstanceInfo svcInfo);
        /// <summary>
        /// Returns object, so the shape of the result depends on the provider and queryType, and
        /// callers must know what to cast it to.
        /// </summary>
        public abstract object GetAllRegisteredServices(ServiceRegistryQueryEnum queryType, ServiceRegistryInstanceInfo filterData);
        public abstract void TurnOnServiceInstance(ServiceRegistryInstanceInfo svcInstanceData);
        public abstract void TurnOffServiceInstance(ServiceRegistryInstanceInfo svcInstanceData);
        public abstract void UpdateMetadata(string key, string value, ServiceRegistryInstanceInfo svcInfo);
        public abstract string GetProviderName();
    }
}
