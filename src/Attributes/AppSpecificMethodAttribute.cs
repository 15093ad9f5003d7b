using System;
using System.Linq;
using System.Collections.Generic;
using ZENMETRA.Common.Utils.Extensions;

namespace ZENMETRA.Platform.Services.Hosting.Attributes
{
    /// <summary>
    /// All interface methods that need to be checked for access, if the application enters the SecurityIdList
    /// AppSpecificMethodAttribute should be defined or counted
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
    public class AppSpecificMethodAttribute : Attribute
    {
        /// <summary>
        /// The positions you want to enter and interface methods can be verified
        /// </summary>
        public List<Guid> SecurityIdList { get; set; }

        public AppSpecificMethodAttribute()
        {
           this.SecurityIdList = new List<Guid>();
        }

        /// <summary>
        /// Each string must parse as a Guid, or Guid.Parse throws FormatException. An unassigned
        /// array keeps the empty list that this() set.
        /// </summary>
        public AppSpecificMethodAttribute(params string[] securityIds) : this()
        {
            if (securityIds.Assigned())
            {
                this.SecurityIdList = securityIds.Select(a => Guid.Parse(a)).ToList();
            }
        }
    }
}
