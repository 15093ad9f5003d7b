/*
 * Hosts a duplex service whose executor's lifetime follows the host's. Before the host opens, the
 * executor's callback health timer starts with GetClientValidationTimeout. Before it closes, every
 * connected client is told to close. Besides the default net.tcp endpoint, the same contract is
 * also exposed at a second "NonDuplex" address.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

using ZENMETRA.Common.Types.Settings;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using ZENMETRA.Platform.Services.Hosting.Hosts;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Extensions;


namespace ZENMETRA.Platform.Services.Hosting.Execution
{
    public abstract class NWcfDuplexServiceStarter<TStarterInstance, TWcfDuplexService, TWcfDuplexInterface, TCallbackIntf, TExecutor>
    : NWcfServiceStarter<TStarterInstance, TWcfDuplexService, TWcfDuplexInterface> 
        where TStarterInstance : new()
        where TWcfDuplexService : NDuplexService<TCallbackIntf, TExecutor>, new()
        where TWcfDuplexInterface : INDuplexService
        where TCallbackIntf : INServiceCallback
        where TExecutor : NDuplexServiceExecution<TCallbackIntf>
    {

        
        /// <summary>
        /// Called from both BeforeHostOpen and BeforeHostClose. It must return the same instance
        /// each time, or the close call will not reach the clients subscribed to the running
        /// executor.
        /// </summary>
        protected abstract TExecutor GetExecuterInstance();

        protected override NServiceBindingInfo[] GetBindings()
        {
            return new[] { 
                new NServiceBindingInfo("", NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, true))
            };
        }

        protected override ServiceHost CreateNewHost()
        {
            var host = base.CreateNewHost();

            // Same contract at the relative address "NonDuplex", with a binding that differs from
            // GetBindings only in its last argument.
            host.AddServiceEndpoint(typeof(TWcfDuplexInterface), NWcfUtils.InitNetTCPBinding(SecurityMode.None, true, false), "NonDuplex");
     
             return host;
        }

        protected override void BeforeHostOpen(ServiceHost host) {
            var executer = GetExecuterInstance();
            // The executor ignores this if its timer is already running and raises values below 5
            // to 5.
            executer.Start(clientValidationTimeoutSecs: GetClientValidationTimeout());
        }

        protected override void BeforeHostClose(ServiceHost host) {
            var executer = GetExecuterInstance();
            // Clients are told to close before the base class closes the host.
            executer.CloseService();

            base.BeforeHostClose(host);
        }

        /// <summary>
        /// Seconds between IsAlive rounds.
        /// </summary>
        protected virtual int GetClientValidationTimeout() {
            return 10; //default value
        }
    }
}
