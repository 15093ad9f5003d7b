/*
 * Internal contract for a service registry backend: it registers and deregisters an instance,
 * refreshes it with heartbeats, queries registrations, switches an instance on or off and updates
 * its metadata. Every call takes a ServiceRegistryInstanceInfo that identifies the instance
 * concerned.
 */
using ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Settings;

namespace ZENMETRA.Platform.Services.Hosting.ServiceRegistry.Providers
{
    internal interface IServiceRegistryProvider
    {
        void RegisterService(ServiceRegistryInstanceInfo svcInfo);
        void DeregisterService(ServiceRegistryInstanceInfo svcInfo);
        /// <summary>
        /// provider a kaydolmus servisi ilgilendiren service info degerlerine gore tazeliyor.
        /// </summary>
        /// <param name="svcInfo"></param>
        void SendHeartBeatFor(ServiceRegistryInstanceInfo svcInfo);
        /// <summary>
        /// Returns object, so callers must cast the result to whatever the concrete provider
        /// produces for the given query scope.
        /// </summary>
        object GetAllRegisteredServices(ServiceRegistryQueryEnum queryType, ServiceRegistryInstanceInfo filterData);
        void TurnOnServiceInstance(ServiceRegistryInstanceInfo svcInstanceData);
        void TurnOffServiceInstance(ServiceRegistryInstanceInfo svcInstanceData);
        void UpdateMetadata(string key, string value, ServiceRegistryInstanceInfo svcInfo);
        string GetProviderName();
    }
}
