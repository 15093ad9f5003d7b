namespace ZENMETRA.Platform.Services.Hosting.Attributes
{
    /// <summary>
    /// It is the Class or Method that disable checking whether the Secure Connect Protocol is enabled or not in the connection protocol.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method | System.AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
    public class DisableCheckSecureAppAttribute : System.Attribute
    {
        /// <summary>
        /// Marker with no data; only its presence matters. Inherited = true lets derived classes
        /// and overriding methods keep it.
        /// </summary>
        public DisableCheckSecureAppAttribute()
        {
        }
    }
}
