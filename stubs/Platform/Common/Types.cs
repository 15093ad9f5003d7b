// Stand-in for ZENMETRA.Common's shared types and settings (outside platform code, not available here).
using System;
using System.Runtime.Serialization;

namespace ZENMETRA.Common.Types.Interfaces
{
    public interface INServiceCallResult<T>
    {
        T CallStatus { get; }
    }
}

namespace ZENMETRA.Common.Types.Settings
{
    [DataContract]
    public abstract class NSettingsDbBase
    {
    }

    public enum NSettingType
    {
        Text,
        Url
    }

    /// <summary>
    /// Describes a setting for the settings editors.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NSettingAttribute : Attribute
    {
        public NSettingAttribute()
        {
            Visible = true;
        }

        public NSettingAttribute(NSettingType settingType) : this()
        {
        }

        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string SerializeName { get; set; }
        public bool Visible { get; set; }
        public bool Readonly { get; set; }
    }
}

namespace ZENMETRA.Common.Types.Settings.ServiceRegistry
{
    [DataContract]
    public class ServiceRegistrySettings
    {
        [DataMember]
        public bool EnableServiceRegistry { get; set; }

        [DataMember]
        public string ServiceRegistryAddr { get; set; }

        /// <summary>
        /// Seconds between heartbeats.
        /// </summary>
        [DataMember]
        public int HeartBeatInterval { get; set; } = 30;

        [DataMember]
        public int EvictionDurationInSecs { get; set; } = 90;
    }
}

namespace ZENMETRA.Common.ErrorRepository.Attributes
{
    [AttributeUsage(AttributeTargets.Enum)]
    public class NProjectInitialsAttribute : Attribute
    {
        public NProjectInitialsAttribute(string initials, Type type)
        {
            Initials = initials;
        }

        public string Initials { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class NProjectErrorCodeAttribute : Attribute
    {
        public NProjectErrorCodeAttribute(int code)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
