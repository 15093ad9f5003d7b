/*
 * Declares the three WCF endpoints the example host starts: a REST service at the RestServiceAddr
 * setting, a plain service at the default address, and a duplex service at DuplexServiceAddr. The
 * duplex service and its starter both take their execution object from
 * NSingleton<ExampleDuplexExecution>.Instance(), so they work with whatever single instance that
 * call hands out.
 */
using System.Configuration;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.Hosts;

namespace ExampleHost
{
    public class ExampleRestService : NDependencyEnabledRestService
    {
    }

    public class ExampleRestStarter : NDependencyEnabledRestServiceStarter<ExampleRestStarter, ExampleRestService, INDependencyEnabledRestService>
    {
        /// <summary>
        /// Read on every call; a missing setting gives null.
        /// </summary>
        protected override string GetEndpointAddress()
        {
            return ConfigurationManager.AppSettings["RestServiceAddr"];
        }
    }

    public class ExampleService : NService
    {
    }

    /// <summary>
    /// Listens at the ServiceAddr setting, the starters' default.
    /// </summary>
    public class ExampleServiceStarter : NWcfServiceStarter<ExampleServiceStarter, ExampleService, INService>
    {
    }

    public class ExampleDuplexExecution : NDuplexServiceExecution<INServiceCallback>
    {
    }

    public class ExampleDuplexService : NDuplexService<INServiceCallback, ExampleDuplexExecution>
    {
        protected override ExampleDuplexExecution GetExecutionInstance()
        {
            return NSingleton<ExampleDuplexExecution>.Instance();
        }
    }

    public class ExampleDuplexStarter : NWcfDuplexServiceStarter<ExampleDuplexStarter, ExampleDuplexService, INDuplexService, INServiceCallback, ExampleDuplexExecution>
    {
        protected override ExampleDuplexExecution GetExecuterInstance()
        {
            // Must give the same object the service's GetExecutionInstance returns, so both go
            // through the same NSingleton call.
            return NSingleton<ExampleDuplexExecution>.Instance();
        }

        protected override string GetEndpointAddress()
        {
            return ConfigurationManager.AppSettings["DuplexServiceAddr"];
        }
    }
}
