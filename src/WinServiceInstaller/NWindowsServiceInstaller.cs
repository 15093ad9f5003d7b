/*
 * Provides installer bases that register a Windows service to run as LocalSystem and start
 * automatically. Both build a ServiceProcessInstaller and a ServiceInstaller in the constructor
 * and add them to Installers. The non-generic form takes its name and display name from abstract
 * methods. The generic form gets the base name from a fresh instance of the service type T and
 * appends the shared version string, so builds with different version strings install under
 * separate names.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Reflection;
using ZENMETRA.Platform.Services.Hosting.WinServices;

namespace ZENMETRA.Platform.Services.Hosting.WinServiceInstaller
{
    [RunInstaller(true)]
    public abstract class NWindowsServiceInstaller : Installer
    {
        protected abstract string GetBaseServiceName();

        protected abstract string GetInstallerDescription();

        /// <summary>
        /// The abstract methods are called from the base constructor, before the derived
        /// constructor body runs, so overrides must not depend on state set there.
        /// </summary>
        public NWindowsServiceInstaller()
        {
            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            processInstaller.Account = ServiceAccount.LocalSystem;
            // The credentials are left null because the LocalSystem account needs none.
            processInstaller.Username = null;
            processInstaller.Password = null;
            serviceInstaller.DisplayName = GetInstallerDescription();
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = GetBaseServiceName();
        

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }

    [RunInstaller(true)]
    public abstract class NWindowsServiceInstaller<T> : Installer where T : NWindowsService, new()
    { 
        /// <summary>
        /// The name is read only once: creating T runs the NWindowsService constructor, which
        /// builds the prefixed ServiceName, and the result is cached in fServiceName.
        /// </summary>
        private string GetServiceName()
        {
            if (fServiceName.NotAssigned())
                fServiceName = new T().ServiceName;

            return fServiceName;
        }

        private string GetAsmDescription()
        {
            var desc = this.GetType().Assembly.GetAppDescription();

            // Without an assembly description this falls back to the service name plus the version
            // suffix; otherwise it yields the fixed prefix, the description and the version string
            // separated by spaces.
            return
                !desc.Assigned()
                    ? GetServiceName() + GetVersionString()
                    : "CONTOSO" + " " + desc + " " + ZENMETRA.Common.Utils.Extensions.CommonExtensions.GetZENMETRAVersionServiceStr();
        }

        protected virtual string GetInstallerDescription()
        {
            return GetAsmDescription();
        }

        protected string GetVersionString()
        {
            return ZENMETRA.Common.Utils.Extensions.CommonExtensions.GetZENMETRAVersionServiceStr().AddPfxIfSrcExists("_");
        }

        /// <summary>
        /// The initializer runs before any constructor, so the field already holds string.Empty
        /// when the constructor calls GetServiceName.
        /// </summary>
        private string fServiceName = string.Empty;

        public NWindowsServiceInstaller()
        {
            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;
            // The display name and the service name get the same value, for example the base name
            // followed by the version suffix.
            serviceInstaller.DisplayName = serviceInstaller.ServiceName = GetServiceName() + GetVersionString();
            // Virtual, so a derived installer can replace the assembly-based description.
            serviceInstaller.Description = GetInstallerDescription();
            serviceInstaller.StartType = ServiceStartMode.Automatic; 
            
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
