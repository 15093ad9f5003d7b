// Stand-in for ZENMETRA.Health (the platform's health monitor, not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Health.Types;
using ZENMETRA.Monitoring.Interfaces;
using ZENMETRA.Monitoring.Types.Providers;
using ZENMETRA.Monitoring.Types.Settings;

namespace ZENMETRA.Health.Types
{
    public class HealthAsmVersion
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}

namespace ZENMETRA.Health
{
    /// <summary>
    /// Builds a health check: process info from the info provider and the application's assembly
    /// versions.
    /// </summary>
    public class DefaultHealthProvider
    {
        protected HealthDetailSettings settings;

        public DefaultHealthProvider(HealthDetailSettings settings)
        {
            this.settings = settings;
        }

        protected virtual IEnumerable<HealthAsmVersion> getAppAsmVersions()
        {
            return null;
        }

        protected virtual INInfoProvider getInfoProviderInstance()
        {
            return new DefaultProcessInfoProvider(settings.ProcessInfoSettings);
        }

        /// <summary>
        /// The assembly whose versions, with those of its references, a check reports when
        /// getAppAsmVersions gives none.
        /// </summary>
        protected virtual Assembly GetAssemblyInfoLibrary()
        {
            return Assembly.GetEntryAssembly();
        }

        internal int IntervalSecs
        {
            get { return settings.CheckIntervalSecs; }
        }

        internal string Check()
        {
            var versions = getAppAsmVersions();
            if (versions == null)
            {
                var assembly = GetAssemblyInfoLibrary();
                versions = new[] { assembly.GetName() }.Concat(assembly.GetReferencedAssemblies())
                    .Select(n => new HealthAsmVersion { Name = n.Name, Version = n.Version.ToString() });
            }

            return "Health check: " + getInfoProviderInstance().GetProcessInfo() + "; Assemblies: " +
                string.Join(", ", versions.Select(v => v.Name + " " + v.Version));
        }
    }

    /// <summary>
    /// While started, checks health every interval of the provider's settings and writes each
    /// check through NTrace.
    /// </summary>
    public class NHealthMonitor : NSingleton<NHealthMonitor>
    {
        private Timer _timer;

        public Exception StartStopError { get; private set; }

        public bool IsStarted()
        {
            return _timer != null;
        }

        public void Start<TProvider>(TProvider provider) where TProvider : DefaultHealthProvider
        {
            StartStopError = null;
            try
            {
                _timer = new Timer(state => CheckHealth(provider), null, TimeSpan.Zero, TimeSpan.FromSeconds(provider.IntervalSecs));
            }
            catch (Exception ex)
            {
                StartStopError = ex;
            }
        }

        public void Stop()
        {
            StartStopError = null;
            _timer.Dispose();
            _timer = null;
        }

        private static void CheckHealth(DefaultHealthProvider provider)
        {
            try
            {
                NSingleton<NTrace>.Instance().Info(provider.Check());
            }
            catch (Exception ex)
            {
                NSingleton<NTrace>.Instance().Error(ex);
            }
        }
    }
}
