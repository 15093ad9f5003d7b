/*
 * Query scopes for listing registered services, from all apps down to one app instance or Vip
 * entry.
 */
namespace ZENMETRA.Platform.Services.Hosting.ServiceRegistry
{
    public enum ServiceRegistryQueryEnum
    {
        AllApps,
        SpecificApp,
        SpecificAppInstance,
        SpecificVipInstance,
        SpecificSecureVipInstance
    }
}
