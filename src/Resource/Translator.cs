/*
 * Gives ServicesHostingResources values a Translate extension that forwards to the resource pool
 * manager and shows the error code unless told otherwise.
 */
using ZENMETRA.Common.Localization.ResourcePool;
using ZENMETRA.Platform.Services.Hosting.Resource;

namespace ZENMETRA.Platform.Services.Hosting.Resource
{
    public static class Translator
    {
        public static string Translate(this ServicesHostingResources lang, bool showErrCodeIfExists = true)
        {
            return NLanguageResourcePoolManager.TranslateWithErrCode(lang, showErrCodeIfExists);
        }
    }
}
