/*
 * Hosting factory that serves the contract as REST. It creates a WebServiceHost instead of the
 * base host type, then runs the base factory's usual steps: trace and DAL set-up, lifecycle
 * logging, behaviors and endpoints. It replaces the default net.tcp binding with one webHttp
 * binding with no security.
 */
using System;


using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

using ZENMETRA.Platform.Services.Hosting.Hosts;
using ZENMETRA.Platform.Services.Hosting.Extensions;
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;

namespace ZENMETRA.Platform.Services.Hosting.Execution.WAS {
    public abstract class NRestServiceHostFactory<TWcfService, TWcfInterface>
        : NServiceHostFactory<TWcfService, TWcfInterface>
        where TWcfService : NService where TWcfInterface : INService
    {
        protected override ServiceHost CreateServiceHost(Type serviceType, System.Uri[] baseAddresses)
        {
            // Internal_CreateServiceHost runs trace and DAL configuration and adds every endpoint
            // and behavior to the WebServiceHost.
            return (ServiceHost)Internal_CreateServiceHost(new WebServiceHost(serviceType, baseAddresses));
        }

        /// <summary>
        /// An empty relative address puts the endpoint at the host's base address.
        /// </summary>
        protected override NServiceBindingInfo[] GetBindings() {
            return new [] { 
                new NServiceBindingInfo("", NWcfUtils.InitWebHttpBinding(WebHttpSecurityMode.None))
            };
        }
    }
}
