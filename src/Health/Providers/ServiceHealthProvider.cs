/*
 * Health provider for the service host that supplies process information from a
 * ServiceProcessInfoProvider built from the process info settings, and reports the assembly given
 * at construction as its assembly info library.
 */
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Health;
using ZENMETRA.Health.Types;
using ZENMETRA.Monitoring.Interfaces;
using ZENMETRA.Monitoring.Types;
using ZENMETRA.Monitoring.Types.Providers;
using ZENMETRA.Security.OAuth.Results;
using System.Collections.Generic;
using System.Reflection;
using ZENMETRA.Monitoring.Types.Settings;

namespace ZENMETRA.Platform.Services.Hosting.Health.Providers
{
    public class ServiceHealthProvider : DefaultHealthProvider
    {
        /// <summary>
        /// Kept as given and handed back unchanged by GetAssemblyInfoLibrary.
        /// </summary>
        private Assembly securityInfoAssembly;

        public ServiceHealthProvider(HealthDetailSettings settings, Assembly assembly) : base(settings)
        {
            securityInfoAssembly = assembly;
        }

        protected override IEnumerable<HealthAsmVersion> getAppAsmVersions()
        {
            return null;
        }

        protected override INInfoProvider getInfoProviderInstance()
        {
            return new ServiceProcessInfoProvider(settings.ProcessInfoSettings);
        }

        protected override Assembly GetAssemblyInfoLibrary()
        {
            return securityInfoAssembly;
        }
    }
}
