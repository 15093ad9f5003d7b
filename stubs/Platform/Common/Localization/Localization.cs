// Stand-in for ZENMETRA.Common.Localization (outside platform code, not available here).
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using ZENMETRA.Common.ErrorRepository.Attributes;
using ZENMETRA.Common.Localization.Attributes;
using ZENMETRA.Common.Localization.ResourcePool;

namespace ZENMETRA.Common.Localization
{
    /// <summary>
    /// The languages that the Lang header names.
    /// </summary>
    public enum LanguageTypeEnum
    {
        tr,
        en
    }
}

namespace ZENMETRA.Common.Localization.Extensions
{
    public static class LocalizationExtensions
    {
        public static CultureInfo ToCultureInfo(this LanguageTypeEnum language)
        {
            return CultureInfo.GetCultureInfo(language == LanguageTypeEnum.tr ? "tr-TR" : "en-US");
        }
    }
}

namespace ZENMETRA.Common.Localization.Attributes
{
    /// <summary>
    /// Names the resource that holds an enum's texts, one per member name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class NLanguageResourceAttribute : Attribute
    {
        public NLanguageResourceAttribute(string baseName, Type resourceType)
        {
            ResourceManager = new ResourceManager(baseName, resourceType.Assembly);
        }

        public ResourceManager ResourceManager { get; }
    }
}

namespace ZENMETRA.Common.Localization.ResourcePool
{
    public static class NLanguageResourcePoolManager
    {
        /// <summary>
        /// The member's text in the current UI culture; when asked and the member has an error code,
        /// the enum's project initials and that code come before it, as "SvcHost-1: text".
        /// </summary>
        public static string TranslateWithErrCode(Enum value, bool showErrCodeIfExists)
        {
            var enumType = value.GetType();
            var name = value.ToString();
            var text = enumType.GetCustomAttribute<NLanguageResourceAttribute>().ResourceManager.GetString(name, CultureInfo.CurrentUICulture);
            var errorCode = enumType.GetField(name).GetCustomAttribute<NProjectErrorCodeAttribute>();
            var initials = enumType.GetCustomAttribute<NProjectInitialsAttribute>();

            if (showErrCodeIfExists && errorCode != null && initials != null)
            {
                return string.Format("{0}-{1}: {2}", initials.Initials, errorCode.Code, text);
            }

            return text;
        }
    }
}

namespace ZENMETRA.Common.Localization.Resource
{
    [NLanguageResource("ZENMETRA.Common.Localization.Resource.CommonContent", typeof(ResourceEnum))]
    public enum ResourceEnum
    {
        ServiceEndpointAddressIsNotFound,
        ServiceEndpointIs,
        Exception_Occured_Details,
        ExecApp_GuidAttributeCouldNotBeFound
    }

    /// <summary>
    /// A translated text; converts to string.
    /// </summary>
    public struct NTranslation
    {
        public NTranslation(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator string(NTranslation translation)
        {
            return translation.Value;
        }

        public override string ToString()
        {
            return Value;
        }
    }

    public static class Translator
    {
        public static NTranslation Translate(ResourceEnum value, bool showErrCodeIfExists, params object[] args)
        {
            var text = NLanguageResourcePoolManager.TranslateWithErrCode(value, showErrCodeIfExists);
            return new NTranslation(args.Length > 0 ? string.Format(text, args) : text);
        }
    }
}
