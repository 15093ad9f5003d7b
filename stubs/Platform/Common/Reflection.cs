// Stand-in for ZENMETRA.Common.Utils.Reflection (outside platform code, not available here).
using System.Reflection;

namespace ZENMETRA.Common.Utils.Reflection
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The AssemblyDescription text, empty when the assembly has none.
        /// </summary>
        public static string GetAppDescription(this Assembly assembly)
        {
            var description = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>();
            return description == null ? string.Empty : description.Description;
        }
    }
}
