namespace ZENMETRA.Platform.Services.Hosting.Attributes
{
    /// <summary>
    /// It is the Class or Method that turns off checking whether the host is permitted to connect if specified using the OrderingWcfAuth.Full service or the CheckAuthorizedHostCashed method
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class DisableCheckAuthorizedAttribute : System.Attribute
    {
        /// <summary>
        /// Marker with no data. Inherited = false, so subclasses and overrides must repeat it to
        /// turn the check off.
        /// </summary>
        public DisableCheckAuthorizedAttribute()
        {
        }
    }
}
