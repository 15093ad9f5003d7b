namespace ZENMETRA.Platform.Services.Hosting.Attributes
{
    /// <summary>
    /// Sets a sign for operation services to write the method being called in the log.
    /// Including RestService, WcfService, Scheduler.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class EnableProcessInfoForLogAttribute : System.Attribute
    {
        /// <summary>
        /// Marker with no data. Inherited = false, so a derived class must carry it again.
        /// </summary>
        public EnableProcessInfoForLogAttribute()
        {
        }
    }
}
