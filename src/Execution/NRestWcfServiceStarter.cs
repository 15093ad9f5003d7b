/*
 * Switches the generic WCF starter to REST hosting by overriding its hooks. The host is a
 * WebServiceHost, the single binding is an unsecured WebHttpBinding, addresses use the "http:"
 * protocol and pass through NWcfUtils.ReplaceRestEndpointAddressToApi, and log lines carry a REST
 * prefix. Start, stop and retry are inherited unchanged.
 */
using ZENMETRA.Platform.Services.Client.SharedTypes;
using ZENMETRA.Platform.Services.Client.Utils;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.Hosts;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace ZENMETRA.Platform.Services.Hosting.Execution
{
    public class NRestWcfServiceStarter<TInstance, TWcfService, TWcfInterface> : NWcfServiceStarter<TInstance, TWcfService, TWcfInterface>
        where TInstance : new()
        where TWcfService : NService, new()
        where TWcfInterface : INService
    {
        protected override string GetProtocol()
        {
            return "http:";
        }

        protected override ServiceHost CreateNewHost(Type serviceType, string serviceAddress)
        {
            return new WebServiceHost(serviceType, new Uri(serviceAddress));
        }

        /// <summary>
        /// One binding with an empty relative address, so the endpoint sits at the host's base
        /// address.
        /// </summary>
        protected override NServiceBindingInfo[] GetBindings()
        {
            return new NServiceBindingInfo[]
            {
                new NServiceBindingInfo("", NWcfUtils.InitWebHttpBinding(WebHttpSecurityMode.None))
            };
        }

        protected override string GetDescriptionPrefix()
        {
            return " [Rest Service] ";
        }

        protected override string ReplaceEndpointAddress(string address)
        {
            return NWcfUtils.ReplaceRestEndpointAddressToApi(address);
        }
    }
}
