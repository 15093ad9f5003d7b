/*
 * Base data contract for service settings built on NSettingsDbBase. Each property pairs a
 * DataMember for WCF serialization with an NSetting attribute that gives its category, display
 * text and, for most, a serialized name for the settings system. Installed is marked not visible.
 * The constructor fills every property except Installed, so a new instance has empty addresses and
 * default health and registry settings instead of nulls.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using ZENMETRA.Common.Types.Settings;
using ZENMETRA.Common.Types.Settings.ServiceRegistry;
using ZENMETRA.Monitoring.Types.Settings;

namespace ZENMETRA.Platform.Services.Hosting.Settings
{
    [DataContract(Namespace = "http://contracts.example/Services/", Name = "NServiceSettingsBase")]
    public abstract class NServiceSettingsBase : NSettingsDbBase
    {
        [NSetting(NSettingType.Text, Category = "Genel", DisplayName = "Servis Adresi", Description = "Servis Adresi", SerializeName = "ServiceAddr")]
        [DataMember]
        public virtual string ServiceAddr { get; set; }

        [NSetting(NSettingType.Url, Category = "Genel", DisplayName = "Rest Servis Adresi", Description = "Rest Servis Adresi", SerializeName = "RestServiceAddr")]
        [DataMember]
        public virtual string RestServiceAddr { get; set; }

        /// <summary>
        /// Virtual like the two address properties, so derived settings can override it, while
        /// Installed and ServiceRegistrySettings cannot be overridden.
        /// </summary>
        [DataMember]
        [NSetting(Category = "Sistem Durumu", DisplayName = "Sistem Durumu Ayarları", Description = "Sistem Durumu İzleme Ayarları")]
        public virtual HealthSettings HealthSettings { get; set; }

        [DataMember]
        [NSetting(Category = "Installed", DisplayName = "Installed", Description = "Installed", Visible = false)]
        public bool Installed { get; set; }

        [DataMember]
        [NSetting(Category = "Genel", DisplayName = "Servis Kayıtçısı Ayarları", Description = "Servis Kayıtçısı Ayarları", SerializeName = "ServiceRegistrySettings", Readonly = false)]
        public ServiceRegistrySettings ServiceRegistrySettings { get; set; }
        
        /// <summary>
        /// Runs only on direct construction, because DataContractSerializer does not call
        /// constructors when it deserializes. After deserialization, a member missing from the data
        /// is left null or false instead of taking these defaults.
        /// </summary>
        public NServiceSettingsBase()
        {
            ServiceAddr = string.Empty;
            RestServiceAddr = string.Empty;            
            HealthSettings = new HealthSettings();
            ServiceRegistrySettings = new ServiceRegistrySettings();
        }
    }
}
