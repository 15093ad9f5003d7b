/*
 * Contract for a startable WCF service host; the Windows service sets ServiceName before calling
 * Start.
 */
namespace ZENMETRA.Platform.Services.Hosting.Execution
{
    public interface INWcfServiceStarter
    {
        string ServiceName { get; set; }

        bool Start();
        void Stop();
    }
}
