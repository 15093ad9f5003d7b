/*
 * At dispatch time, swaps each endpoint dispatcher's address filter for a MatchAllMessageFilter,
 * across every channel dispatcher of the host. The other two IServiceBehavior members do nothing.
 * It takes effect only when it is in the host's behaviours before the host opens, because WCF
 * calls ApplyDispatchBehavior during opening.
 */
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace ZENMETRA.Platform.Services.Hosting.Extensions
{
    /// <summary>
    /// Lets every endpoint accept messages whatever their To address, as behind a load balancer or
    /// under another host name.
    /// </summary>
    public class NServiceAddressFilterBehaviour : IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        { }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpoint in dispatcher.Endpoints)
                {
                    // Without this, the default address filter rejects any message whose To header
                    // differs from the endpoint address, with an AddressFilter mismatch fault.
                    endpoint.AddressFilter = new MatchAllMessageFilter();
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        { }
    }
}
